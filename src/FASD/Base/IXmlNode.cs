namespace LORDALIX.FASD.Base
{
    /// <summary>
    /// Interface description for XML Node elements which give access to their ParentNode.
    /// </summary>
    public interface IXmlNode
    {
        /// <summary>
        /// Gets the parent node of this elements XML node.
        /// </summary>
        IXmlNode ParentNode { get; }
    }
}
