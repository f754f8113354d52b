/*
 * Config node contract that exposes the health card prerequisites attached to the node.
 */
namespace LORDALIX.FASD.Base
{
    public interface IStateNode: IXmlConfigNode
    {
        cHealthCardPrerequisites Prerequisites
        {
            get;
        }

    }
}
