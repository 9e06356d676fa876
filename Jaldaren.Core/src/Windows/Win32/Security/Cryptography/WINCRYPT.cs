using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Security.Cryptography
{
    [StructLayout(LayoutKind.Sequential)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal partial struct CRYPT_INTEGER_BLOB
    {
        internal uint cbData;
        internal unsafe byte* pbData;
    }

    [StructLayout(LayoutKind.Sequential)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal partial struct CRYPT_BIT_BLOB
    {
        internal uint cbData;
        internal unsafe byte* pbData;
        internal uint cUnusedBits;
    }

    [StructLayout(LayoutKind.Sequential)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal partial struct CRYPT_ALGORITHM_IDENTIFIER
    {
        internal PSTR pszObjId;
        internal CRYPT_INTEGER_BLOB Parameters;
    }

    [StructLayout(LayoutKind.Sequential)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal partial struct CERT_PUBLIC_KEY_INFO
    {
        internal CRYPT_ALGORITHM_IDENTIFIER Algorithm;
        internal CRYPT_BIT_BLOB PublicKey;
    }

    [StructLayout(LayoutKind.Sequential)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal partial struct CERT_EXTENSION
    {
        internal PSTR pszObjId;
        internal BOOL fCritical;
        internal CRYPT_INTEGER_BLOB Value;
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    [SuppressMessage("Microsoft.Naming", "CA1714:FlagsEnumsShouldHavePluralNames")]
    [Flags]
    internal enum CERT_QUERY_ENCODING_TYPE : uint
    {
        X509_ASN_ENCODING = 0x00000001,
        PKCS_7_ASN_ENCODING = 0x00010000,
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal readonly partial struct HCERTSTORE
    {
        internal readonly unsafe void* Value;
    }

    [StructLayout(LayoutKind.Sequential)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal partial struct CERT_CONTEXT
    {
        internal CERT_QUERY_ENCODING_TYPE dwCertEncodingType;
        internal unsafe byte* pbCertEncoded;
        internal uint cbCertEncoded;
        internal unsafe CERT_INFO* pCertInfo;
        internal HCERTSTORE hCertStore;
    }

    [StructLayout(LayoutKind.Sequential)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal partial struct CTL_CONTEXT
    {
        internal CERT_QUERY_ENCODING_TYPE dwMsgAndCertEncodingType;
        internal unsafe byte* pbCtlEncoded;
        internal uint cbCtlEncoded;
        internal unsafe CTL_INFO* pCtlInfo;
        internal HCERTSTORE hCertStore;
        internal unsafe void* hCryptMsg;
        internal unsafe byte* pbCtlContent;
        internal uint cbCtlContent;
    }

    // The three below are reached only through pointers that nothing here follows, so their
    // fields are left undeclared; a pointer to them has the same size either way.
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal partial struct CTL_INFO
    {
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal partial struct CMSG_SIGNER_INFO
    {
    }

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal partial struct CERT_STRONG_SIGN_PARA
    {
    }
}
