// cConfigNodeNamed: base of the named configuration nodes (reads the Name and Description
// attributes of an element; a node without a name stays invalid).
using System.Xml;

namespace LORDALIX.XML
{
    public abstract class cConfigNodeNamed : IConfigNodeNamed
    {
        public string Name { get; protected set; } = null;

        public string Description { get; protected set; } = null;

        public bool IsValid { get; protected set; } = false;

        protected cConfigNodeNamed(string Name)
        {
            this.Name = Name;
            IsValid = !string.IsNullOrEmpty(Name);
        }

        protected cConfigNodeNamed(XmlElement XNode, cXmlParser Parser)
        {
            if (XNode == null) return;
            Name = cXmlParser.GetStringFromXmlAttribute(XNode, "Name", null);
            Description = cXmlParser.GetStringFromXmlAttribute(XNode, "Description", null);
            if (string.IsNullOrEmpty(Name))
            {
                Parser?.AddInvalidName(XNode);
                return;
            }
            IsValid = true;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
