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
    [SuppressMessage("Microsoft.Naming", "CA1712:DoNotPrefixEnumValuesWithTypeName")]
    [SuppressMessage("Microsoft.Design", "CA1049:TypesThatOwnNativeResourcesShouldBeDisposable")]
    internal partial struct WINTRUST_CATALOG_INFO
    {
        internal uint cbStruct;
        internal uint dwCatalogVersion;
        internal PCWSTR pcwszCatalogFilePath;
        internal PCWSTR pcwszMemberTag;
        internal PCWSTR pcwszMemberFilePath;
        internal HANDLE hMemberFile;
        internal unsafe byte* pbCalculatedFileHash;
        internal uint cbCalculatedFileHash;
        internal unsafe CTL_CONTEXT* pcCatalogContext;
        internal nint hCatAdmin;
    }

    [StructLayout(LayoutKind.Sequential)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    [SuppressMessage("Microsoft.Naming", "CA1712:DoNotPrefixEnumValuesWithTypeName")]
    [SuppressMessage("Microsoft.Design", "CA1049:TypesThatOwnNativeResourcesShouldBeDisposable")]
    internal partial struct WINTRUST_CERT_INFO
    {
        internal uint cbStruct;
        internal PCWSTR pcwszDisplayName;
        internal unsafe CERT_CONTEXT* psCertContext;
        internal uint chStores;
        internal unsafe HCERTSTORE* pahStores;
        internal uint dwFlags;
        internal unsafe System.Runtime.InteropServices.ComTypes.FILETIME* psftVerifyAsOf;
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    [SuppressMessage("Microsoft.Naming", "CA1714:FlagsEnumsShouldHavePluralNames")]
    [SuppressMessage("Microsoft.Naming", "CA1712:DoNotPrefixEnumValuesWithTypeName")]
    [Flags]
    internal enum WINTRUST_DATA_PROVIDER_FLAGS : uint
    {
        WTD_USE_IE4_TRUST_FLAG = 0x00000001,
        WTD_NO_IE4_CHAIN_FLAG = 0x00000002,
        WTD_NO_POLICY_USAGE_FLAG = 0x00000004,
        WTD_REVOCATION_CHECK_NONE = 0x00000010,
        WTD_REVOCATION_CHECK_END_CERT = 0x00000020,
        WTD_REVOCATION_CHECK_CHAIN = 0x00000040,
        WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x00000080,
        WTD_SAFER_FLAG = 0x00000100,
        WTD_HASH_ONLY_FLAG = 0x00000200,
        WTD_USE_DEFAULT_OSVER_CHECK = 0x00000400,
        WTD_LIFETIME_SIGNING_FLAG = 0x00000800,
        WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000,
        WTD_DISABLE_MD2_MD4 = 0x00002000,
        WTD_MOTW = 0x00004000,
    }

    [StructLayout(LayoutKind.Sequential)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    [SuppressMessage("Microsoft.Naming", "CA1712:DoNotPrefixEnumValuesWithTypeName")]
    [SuppressMessage("Microsoft.Design", "CA1049:TypesThatOwnNativeResourcesShouldBeDisposable")]
    internal partial struct WINTRUST_DATA
    {
        internal uint cbStruct;
        internal unsafe void* pPolicyCallbackData;
        internal unsafe void* pSIPClientData;
        internal WINTRUST_DATA_UICHOICE dwUIChoice;
        internal WINTRUST_DATA_REVOCATION_CHECKS fdwRevocationChecks;
        internal WINTRUST_DATA_UNION_CHOICE dwUnionChoice;
        internal _Anonymous_e__Union Anonymous;
        internal WINTRUST_DATA_STATE_ACTION dwStateAction;
        internal HANDLE hWVTStateData;
        internal PWSTR pwszURLReference;
        internal WINTRUST_DATA_PROVIDER_FLAGS dwProvFlags;
        internal WINTRUST_DATA_UICONTEXT dwUIContext;
        internal unsafe WINTRUST_SIGNATURE_SETTINGS* pSignatureSettings;

        [StructLayout(LayoutKind.Explicit)]
        [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
        [SuppressMessage("Microsoft.Naming", "CA1712:DoNotPrefixEnumValuesWithTypeName")]
        [SuppressMessage("Microsoft.Design", "CA1049:TypesThatOwnNativeResourcesShouldBeDisposable")]
        internal partial struct _Anonymous_e__Union
        {
            [FieldOffset(0)]
            internal unsafe WINTRUST_FILE_INFO* pFile;
            [FieldOffset(0)]
            internal unsafe WINTRUST_CATALOG_INFO* pCatalog;
            [FieldOffset(0)]
            internal unsafe WINTRUST_BLOB_INFO* pBlob;
            [FieldOffset(0)]
            internal unsafe WINTRUST_SGNR_INFO* pSgnr;
            [FieldOffset(0)]
            internal unsafe WINTRUST_CERT_INFO* pCert;
        }
    }
}
