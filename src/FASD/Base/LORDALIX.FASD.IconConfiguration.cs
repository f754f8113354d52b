/*
 * Loads the icon configuration file through the shared base loader and exposes the icon
 * definitions it contains.
 */
namespace LORDALIX.FASD.Base
{
  using System.Xml;
  //
  using LORDALIX.Logging;
  using LORDALIX.XML;
  using System.Security.Permissions;
  using System.Reflection.Emit;

  public class cFasdIconConfiguration : cFasdBaseConfig
  {
    private const string constFileNameFasdConfig = "F4SD-Icon-Configuration.xml";
    private const string constFileNameFasdConfigSchema = "F4SD-Icon-Configuration.xsd";
    private const string constConfigRootElement = "F4SD-Icon-Configuration";
    public cFasdIconDefinitions IconDefinitions { get; set; }

    public cFasdIconConfiguration() : base(constFileNameFasdConfig, constFileNameFasdConfigSchema, constConfigRootElement) { }

    /// <summary>
    /// IconDefinitions is replaced only when the new definitions are valid; on failure it keeps its
    /// previous value and LoadFromFile returns false.
    /// </summary>
    public override bool InstantiateProperties(XmlElement RootElement, cXmlParser Parser)
    {
      var s = new cFasdIconDefinitions(RootElement, Parser);
      if (!s.IsValid) return false;
      IconDefinitions = s;
      return true;
    }
  }
}
