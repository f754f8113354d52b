/*
 * Base contract for configuration nodes, each of which links upward to a parent node.
 */
namespace LORDALIX.FASD.Base
{
    public interface IXmlConfigNode
    {
        IXmlConfigNode ParentNode { get; }
    }
}
