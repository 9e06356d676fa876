using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Security.Cryptography;

namespace Windows.Win32.Security.WinTrust
{
    [StructLayout(LayoutKind.Sequential)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal partial struct WINTRUST_FILE_INFO
    {
        internal uint cbStruct;
        internal PCWSTR pcwszFilePath;
        internal HANDLE hFile;
        internal unsafe Guid* pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal partial struct WINTRUST_BLOB_INFO
    {
        internal uint cbStruct;
        internal Guid gSubject;
        internal PCWSTR pcwszDisplayName;
        internal uint cbMemObject;
        internal unsafe byte* pbMemObject;
        internal uint cbMemSignedMsg;
        internal unsafe byte* pbMemSignedMsg;
    }

    [StructLayout(LayoutKind.Sequential)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal partial struct WINTRUST_SGNR_INFO
    {
        internal uint cbStruct;
        internal PCWSTR pcwszDisplayName;
        internal unsafe CMSG_SIGNER_INFO* psSignerInfo;
        internal uint chStores;
        internal unsafe HCERTSTORE* pahStores;
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    [SuppressMessage("Microsoft.Naming", "CA1714:FlagsEnumsShouldHavePluralNames")]
    [Flags]
    internal enum WINTRUST_SIGNATURE_SETTINGS_FLAGS : uint
    {
        WSS_VERIFY_SPECIFIC = 0x00000001,
        WSS_GET_SECONDARY_SIG_COUNT = 0x00000002,
    }

    [StructLayout(LayoutKind.Sequential)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal partial struct WINTRUST_SIGNATURE_SETTINGS
    {
        internal uint cbStruct;
        internal uint dwIndex;
        internal WINTRUST_SIGNATURE_SETTINGS_FLAGS dwFlags;
        internal uint cSecondarySigs;
        internal uint dwVerifiedSigIndex;
        internal unsafe CERT_STRONG_SIGN_PARA* pCryptoPolicy;
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum WINTRUST_DATA_UICHOICE : uint
    {
        WTD_UI_NONE = 2,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum WINTRUST_DATA_REVOCATION_CHECKS : uint
    {
        WTD_REVOKE_NONE = 0,
        WTD_REVOKE_WHOLECHAIN = 1,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum WINTRUST_DATA_UNION_CHOICE : uint
    {
        WTD_CHOICE_FILE = 1,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum WINTRUST_DATA_STATE_ACTION : uint
    {
        WTD_STATEACTION_VERIFY = 1,
        WTD_STATEACTION_CLOSE = 2,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum WINTRUST_DATA_UICONTEXT : uint
    {
        WTD_UICONTEXT_EXECUTE = 0,
    }
}
