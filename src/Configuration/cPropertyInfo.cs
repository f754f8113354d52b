/*
 * Wraps one field or property of an object so it can be read and written through reflection.
 * GetValue and SetValue apply the stored MemberInfo to the instance held in data. SetValue also
 * records, in the parent collection's shared extra state, whether a user made the change. For list
 * and dictionary members, the element types are taken from the member type's generic arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace LORDALIX.Configuration
  {
  internal class cPropertyInfo
    {
    internal cPropertyInfo(cConfigHelperPropertyInfos Parent)
      {
      this.Parent = Parent;
      }

    public string Path;
    public string Name;
    public string RegName;

    public string RegPath = null;
    public string TypeName;
    public string TypeName2;
    public object data;
    public bool ReadOnly;

    internal RegConfigAttribute Attribute = null;

    private cConfigHelperPropertyInfos Parent;

    public bool IsList = false;
    public bool IsDictionary = false;

    public String FullName
      {
      get
        {
        // Joins Path and Name with a backslash, so "Net" and "Port" give "Net\Port" and an empty
        // Path gives just "Port"; this string is the key into FieldInfosEx.
        string Result = Path;
        if (Path != "") Result += "\\";
        Result += Name;
        return Result;
        }
      }

    internal cConfigHelperFieldInfoExItem FieldInfoEx
      {
      get
        {
        // With no parent, a new detached item is returned each time, so anything written to it is
        // lost.
        if (Parent?.FieldInfosEx == null) return new cConfigHelperFieldInfoExItem();
        cConfigHelperFieldInfoExItem Result;
        // A missing entry is created and stored here, so a later SetPolicy for this name finds it.
        if (Parent.FieldInfosEx.TryGetValue(FullName, out Result)) return Result;
        Result = new cConfigHelperFieldInfoExItem();
        Parent.FieldInfosEx[FullName] = Result;
        return Result;
        }
      }
    internal MemberInfo fieldInfo = null;

    public static object GetPropertyValue(MemberInfo member, object data)
      {
      if (member is FieldInfo Field)
        {
        return Field.GetValue(data);
        }
      if (member is PropertyInfo Property)
        {
        return Property.GetValue(data);
        }
      return null;
      }

    public object GetValue()
      {
      return GetPropertyValue(fieldInfo, data);
      }
    public void SetValue(Object value, bool IsSetByUser = false)
      {
      if ((fieldInfo) is FieldInfo Field)
        {
        Field.SetValue(data, value);
        }
      else if (fieldInfo is PropertyInfo Property)
        {
        Property.SetValue(data, value);
        }
      // The flag is written even when the member is neither a field nor a property; calling
      // without the argument resets it to false.
      FieldInfoEx.IsSetByUser = IsSetByUser;
      }

    public static Type GetPropertyType(MemberInfo member)
      {
      if (member is FieldInfo fi)
        {
        return fi.FieldType;
        }
      if (member is PropertyInfo pi)
        {
        return pi.PropertyType;
        }
      return null;
      }
    public Type GetValueType(bool second = false)
      {
      Type Result = GetPropertyType(fieldInfo);
      // For Dictionary<string,int>, second=false gives string and second=true gives int; a type
      // without generic arguments gives null.
      if (IsList || IsDictionary)
        {
        IEnumerable<Type> GAT = Result.GetGenericArguments();
        if (second) GAT = GAT.Skip(1);
        Result = GAT.FirstOrDefault();
        }
      return Result;
      }
    public Type GetEnumValueType(bool second = false)
      {
      Type ty = GetValueType(second);
      // An enum declared on byte gives System.Byte; any non-enum type gives null.
      if (ty != null && ty.IsEnum)
        return Enum.GetUnderlyingType(ty);
      return null;
      }
    }
  }
