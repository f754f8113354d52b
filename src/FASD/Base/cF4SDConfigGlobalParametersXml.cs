/*
 * Configuration class for a global parameters XML file, built on cFasdBaseConfig with the file
 * name, schema name and root element name passed through. It holds two dictionaries keyed by name,
 * one of subnodes and one of values, and each entry carries a name, a description and a validity
 * flag.
 */
using System.Collections.Generic;
using LORDALIX.Configuration;
using LORDALIX.XML;
using LORDALIX.Logging;
using System.Xml;
using System.Xml.Schema;

namespace LORDALIX.FASD.Base
{
    public class cF4SDConfigGlobalParametersXml : cFasdBaseConfig
    {
        public const string constFileNameFasdConfig = "F4SD-Global-Configuration.xml";
        private const string constFileNameFasdConfigSchema = "F4SD-Global-Configuration.xsd";
        private const string constConfigRootElement = "F4SD-Global-Configuration";

        /// <summary>
        /// Keys use the default string comparer, so names that differ only in case are separate
        /// entries.
        /// </summary>
        private Dictionary<string, cConfigurationSubnode> Nodes = new Dictionary<string, cConfigurationSubnode>();
        private Dictionary<string, cConfigurationValue> Values = new Dictionary<string, cConfigurationValue>();

        /// <summary>
        /// Hands the caller's three names to the base constructor together with a fixed false as
        /// the fourth argument.
        /// </summary>
        public cF4SDConfigGlobalParametersXml(string fileNameConfig, string fileNameConfigSchema, string configRootElement) :
            base(fileNameConfig, fileNameConfigSchema, configRootElement, false)
        {

        }

        /// <summary>
        /// Override that returns false without reading RootElement or Parser.
        /// </summary>
        public override bool InstantiateProperties(XmlElement RootElement, cXmlParser Parser)
        {


            return false;
        }

        private class cConfigurationSubnode: IConfigNodeNamed
        {
            public string Name
            {
                get;
                set;
            }

            public string Description
            {
                get;
                set;
            }

            /// <summary>
            /// Starts false and can be changed only from inside this nested class.
            /// </summary>
            public bool IsValid { get; private set; } = false;
        }

        private class cConfigurationValue: IConfigNodeNamed
        {
            public string Name
            {
                get;
                set;
            }

            public string Description
            {
                get;
                set;
            }

            /// <summary>
            /// Starts false and can be changed only from inside this nested class, as with the
            /// subnode entry.
            /// </summary>
            public bool IsValid { get; private set; } = false;
        }
    }
}
