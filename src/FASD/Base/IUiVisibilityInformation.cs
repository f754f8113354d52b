/*
 * Config node contract for UI visibility: a hidden flag, a parameter reference and required role
 * names.
 */
using System.Collections.Generic;

namespace LORDALIX.FASD.Base
{
    public interface IUiVisibilityInformation: IXmlConfigNode
    {
        bool IsHidden { get; }

        string IsVisibleByParameter { get; }

        List<string> RequiredRoles { get; }

    }
}
