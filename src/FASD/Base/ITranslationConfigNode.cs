/*
 * Config node contract exposing translator objects through a dictionary keyed by string.
 */
using System.Collections.Generic;

namespace LORDALIX.FASD.Base
{
    public interface ITranslationConfigNode: IXmlConfigNode
    {
        Dictionary<string, ITranslatorObject> Translations 
        { 
            get;
        }
    }
}
