/*
 * Keeps one text per uppercase language code, read from an XML node's attributes and child
 * elements, and returns the best text for a requested or current language.
 * LoadFromXmlAttributeList clears the dictionary and then calls LoadFromXmlElementList without
 * clearing. Because only the first value stored for a code is kept, attribute values win over
 * element values.
 */
using System.Collections.Generic;

namespace LORDALIX.MultiLanguage
{
    public class cMultiLanguageDictionary : Dictionary<string, string>
    {
        public void LoadFromXmlAttributeList(System.Xml.XmlNode XNode, string AttributeName = "Name")
        {
            Clear();

            for (int i = 0; i < XNode.Attributes.Count; i++)
            {
                System.Xml.XmlNode n = XNode.Attributes.Item(i);
                if (n.Name.StartsWith(AttributeName))
                {
                    // The attribute name minus the prefix picks the code: "Name" gives EN,
                    // "Name_de" gives DE, and "NameX" is skipped.
                    string l = n.Name.Remove(0, AttributeName.Length).ToUpper();
                    if (l.StartsWith("_")) l = l.Remove(0, 1);
                    else if (l == "") l = "EN";
                    else l = null;
                    if (l != null) if (!ContainsKey(l)) Add(l, n.Value);
                }
            }
            LoadFromXmlElementList(XNode, AttributeName, false, false);
        }


        public void LoadFromXmlElementList(System.Xml.XmlNode XNode, string ElementName, bool InnerText = false, bool Clear = true)
        {
            if (Clear) this.Clear();
            string s = XNode.Attributes.GetNamedItem(ElementName)?.Value;
            if (s != null) if (!ContainsKey("EN")) Add("EN", s);

            System.Xml.XmlNodeList xnl = XNode.SelectNodes(ElementName);
            if (xnl.Count == 0)
            {
                if (InnerText)
                {
                    if (!string.IsNullOrEmpty(XNode.InnerText))
                        if (!ContainsKey("EN")) Add("EN", XNode.InnerText);
                }
            }
            else
            {
                foreach (System.Xml.XmlNode xn in xnl)
                {
                    // An element without a Lang attribute counts as EN, and a later element for a
                    // code already present is ignored.
                    string l = xn.Attributes.GetNamedItem("Lang")?.Value.ToUpper() ?? "EN";
                    if (!ContainsKey(l)) Add(l, xn.InnerText);
                }
            }
        }



        public string GetValue(string Lang = null, string Default = "")
        {
            if (Lang == null) Lang = cMultiLanguageSupport.CurrentLanguage;
            // Keys are uppercase, so Lang must be too. The fallback order is EN, then whichever
            // stored value enumeration yields first, then Default.
            if (Lang != null && ContainsKey(Lang)) return this[Lang];
            if (ContainsKey("EN")) return this["EN"];
            foreach (string b in Values) return b;
            return Default;
        }
    }
}
