/*
 * Maps fields and properties of a configuration object, found by reflection through RegConfig
 * attributes, onto Windows registry values, and fills them from several sources. Load builds a
 * member map keyed by FullName, then applies application settings, central parameters, the 32-bit
 * machine hive and, in user mode, the current-user hive, in that order. A central policy other
 * than Default makes both registry passes skip that member. Save changes values only under the
 * current-user hive, and it removes a user value when the machine hive already holds an equal one.
 * The static ConfigRegPath and ConfigObject give the parameterless Load and Save a shared target.
 */
using LORDALIX.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;


namespace LORDALIX.Configuration
{
    /// <summary>
    /// Holds no state apart from the two static fields. Load, Save, IsPropertySetByUser and
    /// GetPropertyPolicy each rebuild the member map by reflection on every call, so their cost
    /// grows with the size of the configuration object graph.
    /// </summary>
    public static class cConfigRegistryHelper
    {
        /// <summary>
        /// Registry path below the hive roots that the parameterless Load and Save use. Both
        /// overloads return without doing anything while this is null.
        /// </summary>
        public static string ConfigRegPath;
        /// <summary>
        /// Object whose attributed members are read and written. It must be set together with
        /// ConfigRegPath, or the parameterless overloads do nothing.
        /// </summary>
        public static object ConfigObject;

        /// <summary>
        /// Forwards AppSettingProperties, but this overload cannot pass central parameters.
        /// </summary>
        public static void Load(bool UserMode = true, SettingsPropertyValueCollection AppSettingProperties = null)
        {
            if (ConfigRegPath == null) return;
            if (ConfigObject == null) return;
            Load(ConfigRegPath, ConfigObject, UserMode, AppSettingProperties);
        }
        /// <summary>
        /// Fills Config in a fixed order: application settings, then central parameters, then
        /// HKEY_LOCAL_MACHINE, then HKEY_CURRENT_USER when UserMode is true. Registry reads pass
        /// isUserConfig false for the machine hive and true for the user hive. An exception is
        /// logged and ends the load, so members keep whatever was applied up to that point.
        /// </summary>
        public static void Load(string RegPath, object Config, bool UserMode = true, SettingsPropertyValueCollection AppSettingProperties = null, cConfigHelperParameterList CentralParameters = null)
        {
            System.Reflection.MethodBase methodBase = System.Reflection.MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(methodBase);
            try
            {
                // Builds a fresh member map on every call. Its metadata object comes from Config
                // itself only when Config has a member marked RegConfigMetaInformation.
                var AllProperties = getProperties(Config);
                if (AllProperties == null) return;
                if (AllProperties.Count == 0) return;

                // FieldInfoEx laden falls noch nicht vorhanden
                CreateFieldInfoEx(AllProperties);

                // Application settings are applied first, so central parameters and registry
                // values applied afterwards can replace them.
                if (AppSettingProperties != null) LoadFromAppSettings(AppSettingProperties, AllProperties);
                // Central parameters can set a non-default policy on a member, and
                // LoadFromRegistry then skips that member in both hives.
                if (CentralParameters != null) LoadFromCentralParameters(CentralParameters, AllProperties);

                // An empty RegPath skips both registry passes, leaving only application settings
                // and central parameters.
                if (!string.IsNullOrEmpty(RegPath))
                {
                    // The machine hive is opened through the 32-bit view, so on 64-bit Windows a
                    // 64-bit process reads the WOW6432Node branch here; Save uses the same view
                    // for its comparisons.
                    using (RegistryKey RegKeyMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    {
                        LoadFromRegistry(RegKeyMachine, RegPath, AllProperties, false);
                    }

                    if (UserMode)
                    {
                        // The user hive is opened through the default view and read after the
                        // machine hive, so a user value is applied last for the same member.
                        using (RegistryKey RegKeyUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
                        {
                            LoadFromRegistry(RegKeyUser, RegPath, AllProperties, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }
            finally { cLogManager.LogMethodEnd(methodBase); }
        }

        /// <summary>
        /// Adds an empty metadata item, keyed by FullName, for each collected member that has none
        /// yet, so Policy and IsSetByUser can be read and set per member later. Existing items are
        /// kept, which lets metadata stored in Config survive repeated loads. A null map or a null
        /// FieldInfosEx returns at once.
        /// </summary>
        private static void CreateFieldInfoEx(cConfigHelperPropertyInfos FieldProperties)
        {
            if (FieldProperties?.FieldInfosEx == null) return;
            foreach (var prop in FieldProperties.Values)
                if (!FieldProperties.FieldInfosEx.ContainsKey(prop.FullName))
                    FieldProperties.FieldInfosEx[prop.FullName] = new cConfigHelperFieldInfoExItem();
        }


        /// <summary>
        /// Turns each member marked RegConfigAttribute into a cPropertyInfo. A List&lt;T&gt; is
        /// recorded by its element type with IsList set. A Dictionary&lt;K,V&gt; is recorded with K
        /// in TypeName, V in TypeName2 and IsDictionary set. Type names are the runtime Name, such
        /// as String, Int32 or Boolean, and loaders and savers handle only these and enums.
        /// </summary>
        private static void processClassMembers(List<MemberInfo> props, cConfigHelperPropertyInfos result, string Path, string RegPath, object Config)
        {
            if (props != null)
            {
                foreach (MemberInfo prop in props)
                {
                    string SubRegItemName = prop.Name; 
                    var cra = Attribute.GetCustomAttribute(prop, typeof(RegConfigAttribute), false) as RegConfigAttribute;
                    // The registry value name defaults to the member name, and a non-empty RegName
                    // on the attribute replaces it. Name still keeps the member name for FullName
                    // lookups.
                    if (!string.IsNullOrEmpty(cra?.RegName)) SubRegItemName = cra.RegName;

                    Type propType = cPropertyInfo.GetPropertyType(prop);
                    // Skips members whose type cPropertyInfo.GetPropertyType cannot give.
                    if (propType == null) continue;

                    Type valType2 = null;

                    bool isList = false;
                    if (propType.IsGenericType && propType.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var genType = propType.GetGenericArguments().FirstOrDefault();
                        isList = true;
                        propType = genType;
                        if (propType == null) continue;
                    }

                    bool isDictionary = false;
                    if (propType.IsGenericType && propType.GetGenericTypeDefinition() == typeof(Dictionary<,>))
                    {
                        var gendictTypes = propType.GetGenericArguments();

                        isDictionary = true;
                        propType = gendictTypes.FirstOrDefault();
                        valType2 = gendictTypes.Skip(1).FirstOrDefault();
                        if (propType == null || valType2 == null)
                            continue;
                    }


                    // data holds the object that owns the member, so members of nested sub-objects
                    // read and write that sub-object rather than the root.
                    var newProp = new cPropertyInfo(result)
                    {
                        Name = prop.Name,
                        RegName = SubRegItemName,
                        Path = Path,
                        RegPath = RegPath,

                        IsList = isList,
                        IsDictionary = isDictionary,

                        TypeName = propType.Name,
                        TypeName2 = valType2?.Name,
                        data = Config,

                        fieldInfo = prop,

                        ReadOnly = cra?.ReadOnly ?? false,
                        Attribute = cra
                    };
                    // Every enum type collapses to the marker enum. The concrete enum type is
                    // recovered later from the member through GetValueType or GetEnumValueType.
                    if (propType.IsEnum) newProp.TypeName = "enum";
                    if (valType2?.IsEnum ?? false) newProp.TypeName2 = "enum";


                    // Entries are keyed by FullName, so a later member with the same FullName
                    // replaces an earlier one. Properties are processed after fields, so a
                    // property wins over a field with the same FullName.
                    if (!string.IsNullOrWhiteSpace(newProp.Name)) result[newProp.FullName] = newProp;
                }
            }
        }

        /// <summary>
        /// Descends into members marked RegConfigSubItemAttribute, growing two paths side by side.
        /// Path is built from member names and feeds FullName keys; RegPath uses the attribute's
        /// RegName when set and names registry subkeys. For a member Net renamed Network holding a
        /// member Proxy, Proxy's children get Path Net\Proxy and RegPath Network\Proxy.
        /// </summary>
        private static void processSubClasses(List<MemberInfo> props, cConfigHelperPropertyInfos result, string Path, string RegPath, object Config)
        {
            if (props != null)
            {
                foreach (MemberInfo prop in props)
                {
                    string SubItemName = prop.Name;
                    if (string.IsNullOrWhiteSpace(SubItemName)) continue;

                    // The backslash is added only when the parent path is non-empty, so the root
                    // level yields Net with no leading separator.
                    string SubPath = Path; if (SubPath != "") SubPath += "\\"; SubPath += SubItemName;

                    string SubRegItemName = prop.Name;
                    var cra = Attribute.GetCustomAttribute(prop, typeof(RegConfigSubItemAttribute), false) as RegConfigSubItemAttribute;
                    if (!string.IsNullOrEmpty(cra?.RegName)) SubRegItemName = cra.RegName;

                    string SubRegPath = RegPath; if (SubRegPath != "") SubRegPath += "\\"; SubRegPath += SubRegItemName;

                    // Reads the current value of the sub-object. If it is null, the nested
                    // getProperties throws on GetType and logs the exception, so that branch adds
                    // no members.
                    object SubConfig = null;
                    if (prop is FieldInfo pi)
                        SubConfig = pi.GetValue(Config);
                    else if (prop is PropertyInfo fi)
                        SubConfig = fi.GetValue(Config);
                    else continue;

                    getProperties(result, SubPath, SubRegPath, SubConfig);
                }
            }
        }


        // Properties offiziell einsammeln
        private static void getProperties(cConfigHelperPropertyInfos result, string Path, string RegPath, object Config)
        {
            try
            {
                // Makes four passes over the runtime type. Fields and then properties marked
                // RegConfigAttribute become leaf entries; fields and then properties marked
                // RegConfigSubItemAttribute are descended into. GetRuntimeFields and
                // GetRuntimeProperties include non-public members, so private members that carry
                // the attributes are mapped too.
                List<MemberInfo> props = Config.GetType().GetRuntimeFields().Where<FieldInfo>((FieldInfo prop) => Attribute.IsDefined(prop, typeof(RegConfigAttribute))).ToList<MemberInfo>();
                if (props != null) processClassMembers(props, result, Path, RegPath, Config);

                props = Config.GetType().GetRuntimeProperties().Where<PropertyInfo>((PropertyInfo prop) => Attribute.IsDefined(prop, typeof(RegConfigAttribute))).ToList<MemberInfo>();
                if (props != null) processClassMembers(props, result, Path, RegPath, Config);

                props = Config.GetType().GetRuntimeFields().Where<FieldInfo>((FieldInfo prop) => Attribute.IsDefined(prop, typeof(RegConfigSubItemAttribute))).ToList<MemberInfo>();
                if (props != null) processSubClasses(props, result, Path, RegPath, Config);

                props = Config.GetType().GetRuntimeProperties().Where<PropertyInfo>((PropertyInfo prop) => Attribute.IsDefined(prop, typeof(RegConfigSubItemAttribute))).ToList<MemberInfo>();
                if (props != null) processSubClasses(props, result, Path, RegPath, Config);

            }
            catch (Exception ex)
            {
                // A failure, such as a null Config, is logged, and result keeps whatever was added
                // before it.
                cLogManager.LogException(ex);
            }
        }


        /// <summary>
        /// Looks for the metadata object on Config in the first field marked
        /// RegConfigMetaInformation, or else the first such property. If that member holds no
        /// cConfigHelperFieldInfoEx, a new one is created and stored back into Config, so later
        /// calls see the same metadata. With no such member, or on any error, it returns a new
        /// unattached object whose policies and flags last only for the current call.
        /// </summary>
        private static cConfigHelperFieldInfoEx getFieldInfoEx(object Config)
        {
            try
            {
                var FieldInfoEx = Config.GetType().GetRuntimeFields().Where<FieldInfo>((FieldInfo prop) => Attribute.IsDefined(prop, typeof(RegConfigMetaInformation))).FirstOrDefault();
                if (FieldInfoEx != null)
                {
                    var Val = FieldInfoEx.GetValue(Config);
                    var FieldInfo = Val as cConfigHelperFieldInfoEx;
                    if (FieldInfo == null)
                    {
                        FieldInfo = new cConfigHelperFieldInfoEx();
                        FieldInfoEx.SetValue(Config, FieldInfo);
                    }
                    return FieldInfo;
                }

                var PropertyInfoEx = Config.GetType().GetRuntimeProperties().Where<PropertyInfo>((PropertyInfo prop) => Attribute.IsDefined(prop, typeof(RegConfigMetaInformation))).FirstOrDefault();
                if (PropertyInfoEx != null)
                {
                    var Val = PropertyInfoEx.GetValue(Config);
                    var FieldInfo = Val as cConfigHelperFieldInfoEx;
                    if (FieldInfo == null)
                    {
                        FieldInfo = new cConfigHelperFieldInfoEx();
                        PropertyInfoEx.SetValue(Config, FieldInfo);
                    }
                    return FieldInfo;
                }
            }
            catch
            {
            }
            return new cConfigHelperFieldInfoEx();
        }

        // Properties offiziell einsammeln
        private static cConfigHelperPropertyInfos getProperties(object Config)
        {
            // Starts from the root with empty Path and RegPath, so top-level members get an empty
            // RegPath and a FullName with no prefix.
            var result = new cConfigHelperPropertyInfos();
            result.FieldInfosEx = getFieldInfoEx(Config);

            getProperties(result, "", "", Config);

            return result;
        }

        // Einfache Helper Funktionen zum speichern und laden

        private static RegistryKey createRegKey(RegistryKey BaseKey, string RegPath)
        {
            // Opens the subkey for writing and creates it when it is absent. A null BaseKey or any
            // failure, such as missing write access to the machine hive, returns null instead of
            // throwing.
            try
            {
                if (BaseKey != null)
                    return BaseKey.CreateSubKey(RegPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Gives the text form used for list entries, dictionary entries and value-typed members.
        /// Null becomes an empty string, Boolean becomes 1 or 0, which ReadFromStringBoolean
        /// accepts, and an enum becomes its name, which ReadFromStringEnum matches. Anything else
        /// uses ToString, so true gives 1 and 42 gives 42.
        /// </summary>
        private static string ConvertValueToString(string TypeName, object Value)
        {
            if (Value == null) return string.Empty;

            switch (TypeName)
            {
                case "Boolean":
                    if (Value is bool b) return b ? "1" : "0";
                    break;
                case "enum":
                    if (Value is Enum e)
                        return e.ToString();
                    break;
            }

            return Value?.ToString();
        }


        // List<sting> vorbereiten
        private static List<string> ConvertListToStringList(cPropertyInfo prop, object val)
        {
            // Returns an empty list, never null, when the member is not a list or its value is not
            // an IList. Each element is formatted with the element TypeName, so a List<bool>
            // holding true and false becomes 1 and 0.
            List<string> strListVals = new List<string>();
            try
            {
                if (!prop.IsList) return strListVals;

                if (val is System.Collections.IList list)
                {
                    foreach (var item in list)
                    {
                        string str = ConvertValueToString(prop.TypeName, item);
                        strListVals.Add(str);
                    }
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }
            return strListVals;
        }

        // List<sting> vorbereiten
        private static List<string> ConvertDictionaryToStringList(cPropertyInfo prop, object val)
        {
            // Formats each entry as key=value, with keys formatted by TypeName and values by
            // TypeName2; a Dictionary<string,int> holding a mapped to 3 yields a=3. The loader
            // splits at the first '=' only, so the value part may itself contain '='.
            List<string> strListVals = new List<string>();

            try
            {
                if (!prop.IsDictionary) return strListVals;

                if (!(val is System.Collections.IDictionary dict))
                    return strListVals;


                foreach (var entry in dict)
                {
                    // Enumerating through the non-generic IDictionary yields boxed DictionaryEntry
                    // items, which this pattern unpacks.
                    if (entry is System.Collections.DictionaryEntry kv)
                    {
                        string key = ConvertValueToString(prop.TypeName, kv.Key);
                        string value = ConvertValueToString(prop.TypeName2, kv.Value);
                        string combined = $"{key}={value}";
                        strListVals.Add(combined);
                    }
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }
            return strListVals;
        }
        // Property sichern
        public static void Save(string RegPath, object Config, string Property = null)
        {
            try
            {
                // Writes each non-read-only member, or only the members Property selects, under
                // RegPath in the current-user hive. The machine key is reached through
                // CreateSubKey, so without write access to the machine hive RegKey and RegKey3 are
                // null and values are written without comparison. Without a user key nothing is
                // written, and any exception ends the save silently.
                var Config2 = getProperties(Config);
                if (Config2 == null) return;
                if (Config2.Count == 0) return;

                using (RegistryKey RegKeyMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey RegKey = createRegKey(RegKeyMachine, RegPath))
                    {
                        using (RegistryKey RegKeyUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
                        {
                            using (RegistryKey RegKey2 = createRegKey(RegKeyUser, RegPath))
                            {
                                if (RegKey2 != null)
                                {
                                    foreach (cPropertyInfo prop in Config2.Values)
                                    {
                                        if (prop.ReadOnly) continue;

                                        // The subkeys for each member are created under both roots
                                        // before the Property filter runs, so keys may appear even
                                        // for members that are not written.
                                        using (RegistryKey RegKey3 = createRegKey(RegKey, prop.RegPath))
                                        {
                                            using (RegistryKey RegKey4 = createRegKey(RegKey2, prop.RegPath))
                                            {
                                                if (RegKey4 == null) continue;

                                                // wenn nur ein einzelnenr Wert gespeichert werden soll...
                                                bool doContinue = (Property == null);
                                                // Compares case-insensitively. A null Property
                                                // selects every member, and an exact FullName
                                                // selects one. A value ending in \* selects each
                                                // member whose FullName starts with the text before
                                                // the star, so Net\* keeps the prefix Net\ and
                                                // matches Net\Proxy\Host.
                                                if (!doContinue) doContinue = Property.ToLowerInvariant() == prop.FullName.ToLowerInvariant();
                                                if (!doContinue && Property.EndsWith("\\*")) doContinue = prop.FullName.ToLowerInvariant().StartsWith(Property.Substring(0, Property.Length - 1).ToLowerInvariant());

                                                if (!doContinue) continue;

                                                // Reads the value from the member on its owning
                                                // object, so members of nested sub-objects are read
                                                // in place.
                                                object val = prop.GetValue();
                                                if (prop.IsList)
                                                {
                                                    List<string> strListVals = ConvertListToStringList(prop, val);

                                                    // Lists are written under prop.RegName, the same
                                                    // name that loading reads.
                                                    SaveToRegStringList(RegKey3, RegKey4, prop.RegName, strListVals.ToArray());
                                                }
                                                else if (prop.IsDictionary)
                                                {
                                                    List<string> strListVals = ConvertDictionaryToStringList(prop, val);
                                                    SaveToRegStringList(RegKey3, RegKey4, prop.RegName, strListVals.ToArray());
                                                }
                                                // serialised values are stored in their string form, the readers take both forms
                                                else if (prop.Attribute?.ValueType == true)
                                                    SaveToRegString(RegKey3, RegKey4, prop.RegName, ConvertValueToString(prop.TypeName, val));
                                                else
                                                {
                                                    // Remaining members are stored by TypeName: strings
                                                    // as REG_SZ, with null written as empty, Int32 and
                                                    // Boolean as REG_DWORD, and enums as their name in
                                                    // REG_SZ. Members of any other type are not written.
                                                    switch (prop.TypeName)
                                                    {
                                                        case "String":
                                                            string strVal = (string)val;
                                                            if (strVal == null) strVal = "";

                                                            SaveToRegString(RegKey3, RegKey4, prop.RegName, strVal);
                                                            break;
                                                        case "Int32":
                                                            // The unboxing cast needs val to be a boxed int; any
                                                            // other value throws, and the outer catch then ends
                                                            // the whole save.
                                                            SaveToRegInt32(RegKey3, RegKey4, prop.RegName, (int)val);
                                                            break;
                                                        case "Boolean":
                                                            SaveToRegBoolean(RegKey3, RegKey4, prop.RegName, (bool)val);
                                                            break;
                                                        case "enum":

                                                            // Writes an enum only when GetEnumValueType reports
                                                            // Int32; other enums fall through unwritten.
                                                            // ToString on an enum value gives its name, which
                                                            // ReadFromRegEnum later matches ignoring case.
                                                            var enumValueType = prop.GetEnumValueType();
                                                            string enumValueName = enumValueType?.Name;
                                                            switch (enumValueName)
                                                            {
                                                                case "Int32":
                                                                    string valStr = val.ToString();

                                                                    SaveToRegString(RegKey3, RegKey4, prop.RegName, valStr);
                                                                    break;
                                                            }
                                                            break;
                                                    }
                                                }
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses the static target, with the same Property selection rules as the full overload.
        /// </summary>
        public static void Save(string Property = null)
        {
            if (ConfigRegPath == null) return;
            if (ConfigObject == null) return;
            Save(ConfigRegPath, ConfigObject, Property);
        }

        /// <summary>
        /// Builds a fresh member map and returns the IsSetByUser flag reached through the member's
        /// metadata. getFieldInfoEx creates new metadata when Config keeps none, so earlier loads
        /// show here only when Config has a RegConfigMetaInformation member. An unknown name or an
        /// empty map gives false.
        /// </summary>
        public static bool IsPropertySetByUser(string Property, object Config)
        {
            var Props = getProperties(Config);
            if (Props == null) return false;
            if (Props.Count == 0) return false;
            if (Props.TryGetValue(Property, out var prop))
                return prop.FieldInfoEx.IsSetByUser;


            return false;
        }

        /// <summary>
        /// Uses the same lookup as IsPropertySetByUser and returns the stored policy, or Default
        /// for an unknown name or an empty map.
        /// </summary>
        public static enumConfigPolicy GetPropertyPolicy(string Property, object Config)
        {
            var Props = getProperties(Config);
            if (Props == null) return enumConfigPolicy.Default;
            if (Props.Count == 0) return enumConfigPolicy.Default;
            if (Props.TryGetValue(Property, out var prop))
                return prop.FieldInfoEx.Policy;

            return enumConfigPolicy.Default;
        }

        /// <summary>
        /// Maps the recorded type name back to a runtime type, reading TypeName2 when second is
        /// true. Enums are resolved through GetValueType, and any other name yields null, which
        /// stops list and dictionary creation.
        /// </summary>
        private static Type GetTypeFromProperty(cPropertyInfo prop, bool second = false)
        {
            string type = second ? prop.TypeName2 : prop.TypeName;
            switch (type)
            {
                case "String": return typeof(string);
                case "Int32": return typeof(int);
                case "Boolean": return typeof(bool);
                case "enum":
                    {
                        var type2 = prop.GetValueType(second);
                        return type2;
                    }
            }
            return null;
        }

        /// <summary>
        /// Creates an empty List&lt;T&gt; through MakeGenericType, for example List&lt;int&gt; for
        /// TypeName Int32. It returns null for a member that is not a list or for an unsupported
        /// element type such as Double.
        /// </summary>
        private static System.Collections.IList CreateList(cPropertyInfo prop)
        {
            if (!prop.IsList) return null;

            var itemType = GetTypeFromProperty(prop);
            if (itemType == null) return null;

            var listType = typeof(List<>).MakeGenericType(itemType);
            var list = Activator.CreateInstance(listType);

            return list as System.Collections.IList;
        }

        /// <summary>
        /// Works like CreateList for Dictionary&lt;K,V&gt;, and returns null unless both the key
        /// type and the value type are supported.
        /// </summary>
        private static System.Collections.IDictionary CreateDictionary(cPropertyInfo prop)
        {
            if (!prop.IsDictionary) return null;

            var keyType = GetTypeFromProperty(prop);
            var valueType = GetTypeFromProperty(prop,true);
            if (keyType == null || valueType == null) return null;

            var dictType = typeof(Dictionary<,>).MakeGenericType(keyType, valueType);
            var dict = Activator.CreateInstance(dictType);

            return dict as System.Collections.IDictionary;
        }

        /// <summary>
        /// Rebuilds the whole list from the strings and hands it to the member, replacing the old
        /// list rather than merging into it. An entry that ReadFromString cannot convert becomes
        /// null, and the reflective Add rejects null for value-type lists, so that entry is
        /// dropped. For List&lt;int&gt; and the strings 1, x, 3, the member receives 1 and 3.
        /// </summary>
        private static void SetListFromStringList(cPropertyInfo prop, List<string> strListVals, bool isUserConfig)
        {
            var list = CreateList(prop);
            var addMethod = typeof(System.Collections.IList).GetMethod("Add");
            foreach (var strVal in strListVals)
            {
                var enumType = prop.GetValueType(false);
                var convertedVal = ReadFromString(strVal, prop.TypeName, enumType);
                try
                {
                    addMethod.Invoke(list, new[] { convertedVal });
                }
                catch
                {
                    // falscher Wert → ignorieren
                }
            }
            prop.SetValue(list, isUserConfig);
        }

        /// <summary>
        /// Splits each string at the first '=' only, so a=b=c gives key a and value b=c, and
        /// strings with no '=' are skipped. Add throws for a duplicate or null key, so the first
        /// occurrence of a key wins and bad entries are dropped. The rebuilt dictionary then
        /// replaces the member's value.
        /// </summary>
        private static void SetDictionaryFromStringList(cPropertyInfo prop, List<string> strListVals, bool isUserConfig)
        {
            var dict = CreateDictionary(prop);
            var addMethod = typeof(System.Collections.IDictionary).GetMethod("Add");
            foreach (var strVal in strListVals)
            {
                var parts = strVal.Split(new[] { '=' }, 2);
                if (parts.Length != 2) continue;

                var keyStr = parts[0];
                var valueStr = parts[1];

                var keyEnumType = prop.GetValueType(false);
                var valueEnumType = prop.GetValueType(true);

                var keyVal = ReadFromString(keyStr, prop.TypeName, keyEnumType);
                var valVal = ReadFromString(valueStr, prop.TypeName2, valueEnumType);

                try
                {
                    addMethod.Invoke(dict, new[] { keyVal, valVal });
                }
                catch
                {
                    // falsches Format ignorieren
                }
            }
            prop.SetValue(dict, isUserConfig);
        }



        // Properties aus CentralParameters füllen
        private static void LoadFromCentralParameters(cConfigHelperParameterList CentralParameters, cConfigHelperPropertyInfos Config, string path = null)
        {
            // Entry and exit are logged only when the default logger is in debug mode. Otherwise
            // methodBase stays null, and the finally block writes no end entry.
            System.Reflection.MethodBase methodBase = null;
            if (cLogManager.DefaultLogger.IsDebug) { methodBase = System.Reflection.MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(methodBase); }
            try
            {
                foreach (var Param in CentralParameters.Items.Values)
                {
                    try
                    {
                        // The parameter name is joined to the current path, so path Net with name
                        // Host looks up the key Net\Host. A name that matches no FullName in the
                        // map is ignored.
                        string strPath = path ?? string.Empty; 
                        if (!string.IsNullOrEmpty(strPath)) strPath += "\\";
                        strPath+= Param.Name;

                        if (!Config.TryGetValue(strPath, out var prop))
                            continue;

                        // A recognised policy name is stored before the value is applied. Any
                        // non-default policy then makes both registry passes skip this member.
                        if (ReadFromStringEnum(Param?.Policy, typeof(enumConfigPolicy), out int policyVal)) prop.FieldInfoEx.Policy = (enumConfigPolicy)policyVal;
                        
                        // Lists and dictionaries take ValueList. For a list, the scalar branch
                        // below is excluded by its !IsList test.
                        if (prop.IsList && Param.ValueList != null)
                        {
                            SetListFromStringList(prop, Param.ValueList, false);
                        }
                        
                        if (prop.IsDictionary && Param.ValueList != null)
                        {
                            SetDictionaryFromStringList(prop, Param.ValueList, false);
                        }
                        else if (!prop.IsList && Param.Value != null)
                        {
                            object Val = null;
                            switch (prop.TypeName)
                            {
                                case "String":
                                    Val = Param.Value;
                                    break;
                                case "Int32":
                                    if (ReadFromStringInt32(Param.Value, out int intVal)) Val = intVal;
                                    break;
                                case "Boolean":
                                    if (ReadFromStringBoolean(Param.Value, out bool BoolVal)) Val = BoolVal;
                                    break;
                                case "enum":
                                    if (ReadFromStringEnum(Param.Value, prop.GetValueType(), out int EnumVal)) Val = EnumVal;
                                    break;
                                default:
                                    break;
                            }
                            // Val stays null when parsing fails or the type is unsupported, which
                            // leaves the member unchanged. The second argument is true whenever a
                            // non-default policy is in force, and the enum case passes the integer
                            // position that ReadFromStringEnum found.
                            if (Val != null) prop.SetValue(Val, prop.FieldInfoEx.Policy != enumConfigPolicy.Default);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures are logged per parameter, so the remaining parameters are still
                        // applied.
                        cLogManager.LogException(ex);
                    }
                }
                // Each sub-item list recurses with its key appended to the path, matching the Path
                // that processSubClasses builds from member names rather than registry names.
                if (CentralParameters.SubItems != null)
                {
                    foreach (var item in CentralParameters.SubItems)
                    {
                        try
                        {
                            string strPath = path ?? string.Empty;
                            if (!string.IsNullOrEmpty(strPath)) strPath += "\\";
                            strPath += item.Key;

                            LoadFromCentralParameters(item.Value, Config, strPath);
                        }
                        catch (Exception ex)
                        {
                            cLogManager.LogException(ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }
            finally { if (methodBase != null) cLogManager.LogMethodEnd(methodBase); }
        }

        // Properties aus AppSettings laden
        private static void LoadFromAppSettings(SettingsPropertyValueCollection AppSettingProperties, Dictionary<string, cPropertyInfo> Config)
        {
            // Builds a lookup table keyed by the lowered setting names, leaving out settings with
            // a null value so they never clear a member. Dictionary.Add throws if two names differ
            // only in case, and Load's catch then ends the whole load.
            var dict = new Dictionary<string, string>(AppSettingProperties.Count);
            foreach (SettingsPropertyValue Entry in AppSettingProperties)
            {
                if (Entry.PropertyValue != null)
                    dict.Add(Entry.Name.ToLowerInvariant(), Entry.PropertyValue.ToString());
            }

            foreach (var prop in Config.Values)
            {
                // Matches a member by its FullName with backslashes turned into underscores and
                // then lowered, so Net\Proxy\Host looks for a setting named net_proxy_host in any
                // case.
                string key = prop.FullName.Replace('\\', '_').ToLowerInvariant();
                if (dict.TryGetValue(key, out string strVal))
                {
                    if (prop.IsList)
                    {
                        // A list or dictionary setting is one string split at '|'. Blank parts are
                        // dropped and the rest trimmed, so "a| b ||c" gives a, b and c, and
                        // dictionary parts use key=value.
                        var strListVals = strVal?.Split('|')?.Where(s => !string.IsNullOrWhiteSpace(s))?.Select(s => s.Trim())?.ToList();
                        if (strListVals != null)
                            SetListFromStringList(prop, strListVals, false);
                    }
                    else if (prop.IsDictionary)
                    {
                        var strListVals = strVal?.Split('|')?.Where(s => !string.IsNullOrWhiteSpace(s))?.Select(s => s.Trim())?.ToList();
                        if (strListVals != null)
                            SetDictionaryFromStringList(prop, strListVals, false);
                    }
                    else
                    {
                        switch (prop.TypeName)
                        {
                            case "String":
                                // String settings are applied as given, even when empty.
                                prop.SetValue(strVal);
                                break;
                            case "Int32":
                                if (ReadFromStringInt32(strVal, out int intVal)) prop.SetValue(intVal);
                                break;
                            case "Boolean":
                                if (ReadFromStringBoolean(strVal, out bool BoolVal)) prop.SetValue(BoolVal);
                                break;
                            case "enum":
                                // Applies an enum only when GetEnumValueType reports Int32, and
                                // the value passed on is the position that ReadFromStringEnum
                                // found.
                                var enumValueType = prop.GetEnumValueType(false);
                                string enumValueName = enumValueType?.Name;
                                switch (enumValueName)
                                {
                                    case "Int32":
                                        {
                                            if (ReadFromStringEnum(strVal, prop.GetValueType(), out int EnumVal))
                                            {
                                                prop.SetValue(EnumVal);
                                            }
                                            break;
                                        }
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
        }

        // Properties aus Reg laden
        private static void LoadFromRegistry(RegistryKey RegKey, string RegPath, cConfigHelperPropertyInfos Config, bool isUserConfig)
        {
            // Reads each member from its subkey below RegPath in the given hive; a value that is
            // absent or fails to parse leaves the member unchanged. The whole pass sits in one
            // try, so the first exception silently ends it for all remaining members.
            try
            {
                using (RegistryKey RegKey3 = RegKey.OpenSubKey(RegPath, false))
                {
                    if (RegKey3 != null)
                    {
                        foreach (var Prop in Config.Values)
                        {
                            // Unnamed members are skipped. The policy check that follows keeps
                            // registry values from overriding members that central parameters
                            // fixed.
                            if (Prop.Name == null) continue;
                            if (Prop.Name == "") continue;

                            // falls MachineConfig verwendet werden muss
                            if (Prop.FieldInfoEx.Policy != enumConfigPolicy.Default) continue;

                            // The subkey name comes from the member's RegPath, which carries the
                            // RegName chain of its enclosing sub-items.
                            using (RegistryKey RegKey4 = RegKey3.OpenSubKey(Prop.RegPath, false))
                            {
                                if (RegKey4 == null) continue;

                                // Lists and dictionaries must be stored as REG_MULTI_SZ, the only
                                // kind that ReadFromRegStringList accepts.
                                if (Prop.IsList)
                                {
                                    if (true == ReadFromRegStringList(RegKey4, Prop.RegName, out var values))
                                        SetListFromStringList(Prop, values, isUserConfig);
                                }
                                else if (Prop.IsDictionary)
                                {
                                    if (true == ReadFromRegStringList(RegKey4, Prop.RegName, out var values))
                                        SetDictionaryFromStringList(Prop, values, isUserConfig);
                                }
                                else
                                {
                                    // Scalars are read in text form, so a REG_DWORD and a REG_SZ
                                    // holding the same digits both load. This matches the string
                                    // form that Save uses for value-typed members.
                                    switch (Prop.TypeName)
                                    {
                                        case "String":
                                            if (ReadFromRegString(RegKey4, Prop.RegName, out var val)) Prop.SetValue(val, isUserConfig);
                                            break;
                                        case "Int32":
                                            if (ReadFromRegInt32(RegKey4, Prop.RegName, out int intVal)) Prop.SetValue(intVal, isUserConfig);
                                            break;
                                        case "Boolean":
                                            if (ReadFromRegBoolean(RegKey4, Prop.RegName, out bool BoolVal)) Prop.SetValue(BoolVal, isUserConfig);
                                            break;
                                        case "enum":
                                            var enumValueType = Prop.GetEnumValueType(false);
                                            string enumValueName = enumValueType?.Name;

                                            switch (enumValueName)
                                            {
                                                case "Int32":
                                                    if (ReadFromRegEnum(RegKey4, Prop.RegName, Prop.GetValueType(), out int EnumVal)) Prop.SetValue(EnumVal, isUserConfig);
                                                    break;
                                                default:
                                                    break;
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }


        // einfache Helper Funktionen, wenn nur einzelne Properties gelesen werden sollen...

        public static object ReadFromString(string strVal, string TypeName, Type EnumType = null)
        {
            // Converts one text value for the given type name. It returns null for unparsable
            // text, an unknown type name, or an enum without EnumType. An enum comes back as an
            // int position rather than an enum value, so b for an enum declared A, B gives 1.
            try
            {
                switch (TypeName)
                {
                    case "String":
                        return strVal;
                    case "Int32":
                        if (ReadFromStringInt32(strVal, out int i)) return i;
                        break;
                    case "Boolean":
                        if (ReadFromStringBoolean(strVal, out bool b)) return b;
                        break;
                    case "enum":
                        if (EnumType != null && ReadFromStringEnum(strVal, EnumType, out int e)) return e;
                        break;
                }
            }
            catch { }
            return null;
        }


        /// <summary>
        /// Accepts only a REG_MULTI_SZ value, which the registry API returns as string[]; any other
        /// kind, or a missing value, gives false. Blank entries are removed and the rest trimmed,
        /// so " a ", "", "b" gives a and b.
        /// </summary>
        public static bool ReadFromRegStringList(RegistryKey RegKey, string Name, out List<string> Value)
        {
            Value = null;
            try
            {
                var val = RegKey.GetValue(Name);

                if (val is string[] strVal)
                {
                    var newVal = strVal?.Where(s => !string.IsNullOrWhiteSpace(s))?.Select(s => s.Trim()).ToList();
                    Value = newVal;
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns the value in text form whatever its kind, so a REG_DWORD of 5 gives "5". It
        /// returns false only for a null key, a missing value or an exception.
        /// </summary>
        public static bool ReadFromRegString(RegistryKey RegKey, string Name, out string Value)
        {
            Value = null;
            try
            {
                if (RegKey == null) return false;

                string strVal = RegKey.GetValue(Name)?.ToString();

                if (strVal != null)
                {
                    Value = strVal;
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Matches the text against the enum's names, ignoring case. It returns the zero-based
        /// position of the match in the order Enum.GetValues yields, not the member's numeric
        /// value. Null text or no match gives false with Value 0.
        /// </summary>
        public static bool ReadFromStringEnum(string strVal, Type objType, out int Value)
        {
            Value = 0;
            if (strVal == null) return false;

            var values = Enum.GetValues(objType);
            int ic = 0;
            foreach (object item in values)
            {
                if (item.ToString().ToUpperInvariant() == strVal.ToUpperInvariant())
                {
                    Value = ic;
                    return true;
                }
                ic++;
            }
            return false;
        }

        /// <summary>
        /// Chains ReadFromRegString and ReadFromStringEnum, so the registry value must hold a name,
        /// not a number.
        /// </summary>
        public static bool ReadFromRegEnum(RegistryKey RegKey, string Name, Type objType, out int Value)
        {
            Value = 0;
            if (!ReadFromRegString(RegKey, Name, out string strVal)) return false;

            bool bRet = ReadFromStringEnum(strVal, objType, out Value);
            return bRet;
        }

        /// <summary>
        /// Uses int.TryParse with the current culture. Null, or text such as 0x10, fails and leaves
        /// Value at 0.
        /// </summary>
        public static bool ReadFromStringInt32(string strVal, out int Value)
        {
            Value = 0;
            try
            {
                if (int.TryParse(strVal, out int val))
                {
                    Value = val;
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Converts any value kind to text first, so both a REG_DWORD of 42 and a REG_SZ of "42"
        /// yield 42.
        /// </summary>
        public static bool ReadFromRegInt32(RegistryKey RegKey, string Name, out int Value)
        {
            Value = 0;
            try
            {
                if (RegKey == null) return false;
                string strVal = RegKey.GetValue(Name)?.ToString();
                return ReadFromStringInt32(strVal, out Value);
            }
            catch
            {
            }
            return false;

        }

        /// <summary>
        /// Accepts 0 or 1, true or false and yes or no, in any case. A null string throws inside
        /// the try, and the method returns false.
        /// </summary>
        public static bool ReadFromStringBoolean(string strVal, out bool Value)
        {
            Value = false;
            try
            {
                strVal = strVal.ToUpperInvariant();
                switch (strVal)
                {
                    case "0":
                    case "FALSE":
                    case "NO":
                        Value = false;
                        return true;
                    case "1":
                    case "TRUE":
                    case "YES":
                        Value = true;
                        return true;
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Goes through the text form, so a REG_DWORD of 1 and a REG_SZ of yes both read as true.
        /// </summary>
        public static bool ReadFromRegBoolean(RegistryKey RegKey, string Name, out bool Value)
        {
            Value = false;
            try
            {
                if (RegKey == null) return false;
                if (ReadFromRegString(RegKey, Name, out var strVal)) return ReadFromStringBoolean(strVal, out Value);
            }
            catch { }
            return false;
        }


        /// <summary>
        /// Writes to the user key unless the machine key already holds the same text. In that case
        /// the user value is deleted so the machine value shows through on the next load; if no
        /// user value exists, DeleteValue throws and the outer catch ends the call. An existing
        /// user value of another kind is deleted before the REG_SZ is written.
        /// </summary>
        private static void SaveToRegString(RegistryKey RegKeyMachine, RegistryKey RegKeyUser, string Name, string Value)
        {
            try
            {
                if (Value == null) Value = "";

                bool bDeleted = false;

                if (RegKeyMachine != null)
                {
                    if (ReadFromRegString(RegKeyMachine, Name, out string valMachine))
                    {
                        if (Value == valMachine) bDeleted = true;
                    }
                }

                if (bDeleted)
                {
                    RegKeyUser.DeleteValue(Name);
                }
                else
                {
                    try
                    {
                        if (RegKeyUser.GetValue(Name, null) != null)
                            if (RegKeyUser.GetValueKind(Name) != RegistryValueKind.String)
                            {
                                RegKeyUser.DeleteValue(Name);
                            }
                    }
                    catch { }
                    RegKeyUser.SetValue(Name, Value, RegistryValueKind.String);
                }
            }
            catch { }
        }

        /// <summary>
        /// Follows the same pattern as SaveToRegString for REG_DWORD. The machine value is compared
        /// after ReadFromRegInt32, so a machine REG_SZ of "7" also counts as equal to 7.
        /// </summary>
        private static void SaveToRegInt32(RegistryKey RegKeyMachine, RegistryKey RegKeyUser, string Name, int Value)
        {
            try
            {
                bool bDeleted = false;
                if (RegKeyMachine != null)
                {
                    if (ReadFromRegInt32(RegKeyMachine, Name, out int valMachine))
                    {
                        if (Value == valMachine) bDeleted = true;
                    }
                }

                if (bDeleted)
                {
                    RegKeyUser.DeleteValue(Name);
                }
                else
                {
                    try
                    {
                        if (RegKeyUser.GetValue(Name, null) != null)
                            if (RegKeyUser.GetValueKind(Name) != RegistryValueKind.DWord)
                            {
                                RegKeyUser.DeleteValue(Name);
                            }
                    }
                    catch { }
                    RegKeyUser.SetValue(Name, Value, RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        /// <summary>
        /// Follows the same pattern, writing REG_DWORD 1 or 0. The machine value is compared after
        /// ReadFromRegBoolean, so a machine REG_SZ of yes counts as equal to true.
        /// </summary>
        private static void SaveToRegBoolean(RegistryKey RegKeyMachine, RegistryKey RegKeyUser, string Name, bool Value)
        {
            try
            {
                bool bDeleted = false;
                if (RegKeyMachine != null)
                {
                    if (ReadFromRegBoolean(RegKeyMachine, Name, out bool valMachine))
                    {
                        if (Value == valMachine) bDeleted = true;
                    }
                }

                if (bDeleted)
                {
                    RegKeyUser.DeleteValue(Name);
                }
                else
                {
                    try
                    {
                        if (RegKeyUser.GetValue(Name, null) != null)
                            if (RegKeyUser.GetValueKind(Name) != RegistryValueKind.DWord)
                            {
                                RegKeyUser.DeleteValue(Name);
                            }
                    }
                    catch { }
                    ushort val = 0;
                    if (Value) val = 1;
                    RegKeyUser.SetValue(Name, val, RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        /// <summary>
        /// Compares the new entries, in order, with the machine list as ReadFromRegStringList
        /// returns it, trimmed and without blanks. Only an identical sequence removes the user
        /// value; otherwise the entries are written as REG_MULTI_SZ, after deleting a user value of
        /// another kind.
        /// </summary>
        private static void SaveToRegStringList(RegistryKey RegKeyMachine, RegistryKey RegKeyUser, string Name, String[] Value)
        {
            try
            {
                bool bDeleted = false;
                if (RegKeyMachine != null)
                {
                    if (ReadFromRegStringList(RegKeyMachine, Name, out var valMachine))
                    {
                        if (Value.SequenceEqual(valMachine)) bDeleted = true;
                    }
                }

                if (bDeleted)
                {
                    RegKeyUser.DeleteValue(Name);
                }
                else
                {
                    try
                    {
                        if (RegKeyUser.GetValue(Name, null) != null)
                            if (RegKeyUser.GetValueKind(Name) != RegistryValueKind.MultiString)
                            {
                                RegKeyUser.DeleteValue(Name);
                            }
                    }
                    catch { }

                    RegKeyUser.SetValue(Name, Value, RegistryValueKind.MultiString);
                }
            }
            catch { }
        }


    }
}
