/*
 * Lets any XmlNode read its attributes as string, integer, bool or enum by passing each call
 * unchanged, defaults included, to the matching static reader of cXmlParser. A missing or
 * malformed attribute is handled by that reader.
 */
using System;
using System.Xml;

namespace LORDALIX.XML
{
    /// <summary>
    /// Extension forms of the cXmlParser attribute readers, so a node can be asked directly
    /// (XNode.GetStringFromXmlAttribute("Name")).
    /// </summary>
    public static class cXmlExtensions
    {
        public static string GetStringFromXmlAttribute(this XmlNode XNode, string AttribName, string Default = null) => cXmlParser.GetStringFromXmlAttribute(XNode, AttribName, Default);

        public static int GetIntegerFromXmlAttribute(this XmlNode XNode, string AttribName, int Default = 0) => cXmlParser.GetIntegerFromXmlAttribute(XNode, AttribName, Default);

        /// <summary>
        /// The bool reader takes no default, so this form has none either.
        /// </summary>
        public static bool GetBoolFromXmlAttribute(this XmlNode XNode, string AttribName) => cXmlParser.GetBoolFromXmlAttribute(XNode, AttribName);

        public static TEnum GetEnumFromAttribute<TEnum>(this XmlNode XNode, string AttribName, TEnum Default) where TEnum : Enum => cXmlParser.GetEnumFromAttribute(XNode, AttribName, Default);
    }
}
