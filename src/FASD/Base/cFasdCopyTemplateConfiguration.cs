/*
 * Loads the copy-template configuration file through the shared base loader and exposes the parsed
 * templates.
 */
namespace LORDALIX.FASD.Base
{
  using System.Xml;
  //
  using LORDALIX.Logging;
  using LORDALIX.XML;
  using System.Security.Permissions;
  using System.Reflection.Emit;

  public class cFasdCopyTemplateConfiguration : cFasdBaseConfig
  {
    private const string constFileNameFasdConfig = "F4SD-CopyTemplate-Configuration.xml";
    private const string constFileNameFasdSchema = "F4SD-CopyTemplate-Configuration.xsd";
    private const string constConfigRootElement = "F4SD-CopyTemplate-Configuration";
    public cCopyTemplates CopyTemplates { get; set; }

    public cFasdCopyTemplateConfiguration() : base(constFileNameFasdConfig, constFileNameFasdSchema, constConfigRootElement) { }

    /// <summary>
    /// CopyTemplates is assigned only when parsing succeeded, so a failed reload leaves the
    /// previous templates in place while LoadFromFile returns false.
    /// </summary>
    public override bool InstantiateProperties(XmlElement RootElement, cXmlParser Parser)
    {
      var s = new cCopyTemplates(RootElement, Parser);
      if (!s.IsValid) return false;
      CopyTemplates = s;
      return true;
    }
  }
}
