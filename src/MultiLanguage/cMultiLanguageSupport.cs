/*
 * Translates UI item names into the text of a chosen language, using tables that the static
 * constructor loads from a language-definitions XML file the first time the class is touched. That
 * first load is kept as a snapshot, and all work happens on copies of it. Every later LoadFromXml
 * call restores the copies from the snapshot before overlaying its own node, so repeated loads do
 * not pile up. After each load the current language is reset from the OS UI culture, and
 * dicCurrent and dicDefault point into the working tables that GetItem reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace LORDALIX.MultiLanguage
{
    public static class cMultiLanguageSupport
    {
        public const string constMultiLanguageFile1 = @"LanguageDefinitions.xml";
        public const string constMultiLanguageFile2 = @"LanguageStrings.xml";
        public const string constDefaultLanguage = "EN";

        /// <summary>
        /// Maps an uppercase language code to the code whose table should serve it, for example AT
        /// to DE.
        /// </summary>
        private static readonly Dictionary<string, string> LanguageSubstitution = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> LanguageSubstitutionInitial = new Dictionary<string, string>();
        /// <summary>
        /// Table of the current language. It stays null until a load succeeds, and while it is null
        /// GetItem echoes names back.
        /// </summary>
        private static Dictionary<string, string> dicCurrent;

        /// <summary>
        /// Table consulted when the current one lacks a name: EN if present, otherwise the first
        /// table, otherwise an empty one.
        /// </summary>
        private static Dictionary<string, string> dicDefault;

        private static readonly Dictionary<string, Dictionary<string, string>> dicLanguage = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Snapshot of the definitions-file tables, from which CloneFromInitial rebuilds the
        /// working dicLanguage.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> dicLanguageInitial = new Dictionary<string, Dictionary<string, string>>();
        private static string privCurrentLanguage;

        private static readonly Dictionary<string, System.Drawing.Image> Icons = new Dictionary<string, System.Drawing.Image>();

        public static string GetOsDefault()
        {
            return GetSupportedLanguage(System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName);
        }


        public static string CurrentLanguage
        {
            get { return privCurrentLanguage; }
            // The value is normalized, so setting "fr" when there is no FR table reads back as EN.
            set
            {
                SetCurrentLanguage(value);
            }
        }

        public static System.Drawing.Image GetImage(string Lang)
        {
            System.Drawing.Image img;
            // Lang must not be null; any casing matches because the keys are stored uppercase.
            if (Icons.TryGetValue(Lang.ToUpper(), out img))
                return img;
            return null;
        }

        private static string GetSupportedLanguage( string Lang )
        {
            // Null or empty means the OS UI culture's two-letter code. Substitution is applied
            // once and is not chained, and then any code without a table falls back to EN.
            if (String.IsNullOrEmpty(Lang)) Lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToUpper();
            else Lang = Lang.ToUpper();
            if (LanguageSubstitution.ContainsKey(Lang)) Lang = LanguageSubstitution[Lang];
            if (!dicLanguage.ContainsKey(Lang)) Lang = cMultiLanguageSupport.constDefaultLanguage;
            return Lang;
        }

        private static void SetCurrentLanguage(string Lang)
        {
            privCurrentLanguage = GetSupportedLanguage(Lang);
            if (dicLanguage.ContainsKey(privCurrentLanguage)) dicCurrent = dicLanguage[privCurrentLanguage];
            else dicCurrent = new Dictionary<string, string>();

        }

        static cMultiLanguageSupport()
        {
            try
            {
                // Seeds an empty EN table that CloneFromInitial copies into the working tables, so
                // after a successful load the EN fallback always has a table.
                dicLanguageInitial.Add(constDefaultLanguage, new Dictionary<string, string>());

                List<LORDALIX.XML.cXmlFileLocation> src1 = new List<LORDALIX.XML.cXmlFileLocation>
                {
                    new LORDALIX.XML.cXmlFileLocation{ LocationType = LORDALIX.XML.cXmlFileLocation.enumXmlLocationType.LocalAppData, SubFolder = "", Location = constMultiLanguageFile1 },
                    new LORDALIX.XML.cXmlFileLocation{ LocationType = LORDALIX.XML.cXmlFileLocation.enumXmlLocationType.ProgramFolder, SubFolder="Config", Location = constMultiLanguageFile1 },
                    new LORDALIX.XML.cXmlFileLocation{ LocationType = LORDALIX.XML.cXmlFileLocation.enumXmlLocationType.EmbeddedResource, Location = constMultiLanguageFile1 }
                };

                // Hands three candidate locations for the definitions file to the parser and
                // validates the file against the schema. Any exception is swallowed, which leaves
                // the tables empty and dicCurrent null.
                System.Xml.XmlElement xEl = LORDALIX.XML.cXmlParser.OpenXmlDocument(src1, out LORDALIX.XML.cXmlParser XParser, "UILanguage", "LanguageDefinitions.xsd", Logging.LogLevels.Error);
                if ((xEl != null) && (XParser != null) && XParser.IsValid)
                {
                    LoadFromXml(xEl);

                    // The loaded tables become the snapshot, and fresh working dictionaries
                    // replace them so that later overlays cannot alter it.
                    LanguageSubstitutionInitial = LanguageSubstitution;
                    dicLanguageInitial = dicLanguage;

                    LanguageSubstitution = new Dictionary<string, string>();
                    dicLanguage = new Dictionary<string, Dictionary<string, string>>();

                    // The copies are new objects, so SetCurrentLanguage must run again to point
                    // dicCurrent at them instead of at the snapshot.
                    CloneFromInitial();
                    SetCurrentLanguage(null);
                }
            }
            catch { }
        }

        private static void CloneFromInitial()
        {
            // The copy is deep: each inner table is a new dictionary, so Insert never writes into
            // the snapshot.
            LanguageSubstitution.Clear();
            foreach (KeyValuePair<string, string> kvp in LanguageSubstitutionInitial) LanguageSubstitution.Add(kvp.Key, kvp.Value);

            dicLanguage.Clear();
            foreach (KeyValuePair<string,Dictionary<string,string>> kvp in dicLanguageInitial)
            {
                Dictionary<string, string> d = new Dictionary<string, string>();
                dicLanguage.Add(kvp.Key, d);
                foreach (KeyValuePair<string, string> kvp2 in kvp.Value) d.Add(kvp2.Key, kvp2.Value);
            }
        }

        public static void LoadFromXml(System.Xml.XmlNode XNode)
        {
            // Restoring the definitions-file state first means a call replaces earlier overlays
            // instead of adding to them. Icons are rebuilt from this node only.
            CloneFromInitial();
            Icons.Clear();

            System.Xml.XmlNodeList xnl = XNode.SelectNodes("UISubstitution");
            foreach (System.Xml.XmlNode xn in xnl)
            {
                string Lang = xn.Attributes?.GetNamedItem("Lang")?.Value;
                if (string.IsNullOrWhiteSpace(Lang)) continue;
                
                string s = xn.InnerText;
                if (string.IsNullOrWhiteSpace(s)) continue;

                // The text is a comma-separated list of codes, so "AT, CH" with Lang DE maps both
                // AT and CH to DE. A later entry for the same code wins.
                string[] arr = s.Split(',');
                foreach (string substitutor in arr)
                {
                    string sub = substitutor.Trim().ToUpper();
                    LanguageSubstitution[sub] = Lang;
                }
            }
            
            xnl = XNode.SelectNodes("UIItem");
            foreach (System.Xml.XmlNode xn in xnl)
            {
                var name = xn?.Attributes?.GetNamedItem("Name")?.Value;
                if (string.IsNullOrWhiteSpace(name)) continue;
                // Names are trimmed and uppercased so that GetItem matches any casing.
                name =  name.Trim().ToUpper();
                
                System.Xml.XmlNodeList xxnl = xn.SelectNodes("Language");
                foreach (System.Xml.XmlNode xxn in xxnl)
                {
                    var l = xxn?.Attributes?.GetNamedItem("Lang")?.Value;
                    if (string.IsNullOrWhiteSpace(l)) continue;
                    l = l.Trim().ToUpper();
                    var v = xxn.InnerText;
                    Insert(l, name, v);
                }
            }
            // This runs after all items are inserted, so it points at the final working table.
            if (dicLanguage.ContainsKey(constDefaultLanguage)) dicDefault = dicLanguage[constDefaultLanguage];
            else if (dicLanguage.Count > 0) dicDefault = System.Linq.Enumerable.First(dicLanguage.Values);
            else dicDefault = new Dictionary<string, string>();
            // Resets the current language to the OS default, discarding any earlier
            // CurrentLanguage choice.
            SetCurrentLanguage(null);

            // add Icons 
            xnl = XNode.SelectNodes("UIImage");
            foreach (System.Xml.XmlNode xn in xnl)
            {
                string l = xn.Attributes.GetNamedItem("Lang")?.Value?.ToUpper();
                if (!string.IsNullOrEmpty(l))
                {
                    string img = xn.InnerText;
                    if (!string.IsNullOrEmpty(img))
                    {
                        try
                        {
                            byte[] arr = Convert.FromBase64String(img);
                            // the stream must stay open for the lifetime of the image
                            MemoryStream ms = new MemoryStream(arr);
                            {
                                var img1 = System.Drawing.Image.FromStream(ms);
                                // The first decodable image per language is kept; invalid base64
                                // or image data is skipped by the catch.
                                if (!Icons.ContainsKey(l)) Icons.Add(l, img1);
                            }
                        }
                        catch { }
                    }
                }
            }

        }

        private static void Insert(String Lang, String Name, String Value)
        {
            Dictionary<string, string> d;

            // A language table is created the first time any item names that language.
            if (!dicLanguage.TryGetValue(Lang, out d))
            {
                d = new Dictionary<string, string>();
                dicLanguage.Add(Lang, d);
            }
            // A repeated name for the same language overwrites the earlier value.
            d[Name] = Value;
        }

        /// <summary>
        /// Lookup order is the current table, the default table, the Default argument, then Name
        /// itself. For example, with DE current and only EN holding SAVE, GetItem("Save") returns
        /// the EN text.
        /// </summary>
        public static string GetItem(string Name, string Default = null)
        {
            if (Name == null) return null;
            if (dicCurrent == null) return Name;
            var sname = Name.ToUpper();
            if (dicCurrent.ContainsKey(sname)) return dicCurrent[sname];
            if (dicDefault.ContainsKey(sname)) return dicDefault[sname];
            if (Default != null) return Default;
            return Name;
        }

        public static List<String> GetSupportedLanguages()
        {
            // Returns a sorted copy, so callers may change it freely.
            List<string> l = new List<string>(dicLanguage.Keys);
            l.Sort();
            return l;

        }

    }
}
