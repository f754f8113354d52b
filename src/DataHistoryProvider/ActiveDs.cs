// ADSI name translation (Windows activeds.dll, COM class NameTranslate), reached through
// IDispatch: only the members that cDataHistoryCollectorActiveDirectory.GetNT4DomainName calls.
// Elsewhere than on Windows the COM class cannot be created; the caller catches that.
using System.Runtime.InteropServices;

namespace ActiveDs
{
    [ComImport, Guid("B1B272A3-3625-11D1-A3A4-00C04FB950DC"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IADsNameTranslate
    {
        void InitEx(int lnSetType, string bstrADsPath, string bstrUserID, string bstrDomain, string bstrPassword);
        void Set(int lnSetType, string bstrADsPath);
        string Get(int lnFormatType);
    }
}
