using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Windows.Win32.Security.Cryptography
{
    [StructLayout(LayoutKind.Sequential)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    [SuppressMessage("Microsoft.Naming", "CA1712:DoNotPrefixEnumValuesWithTypeName")]
    [SuppressMessage("Microsoft.Design", "CA1049:TypesThatOwnNativeResourcesShouldBeDisposable")]
    internal partial struct CERT_INFO
    {
        internal uint dwVersion;
        internal CRYPT_INTEGER_BLOB SerialNumber;
        internal CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
        internal CRYPT_INTEGER_BLOB Issuer;
        internal System.Runtime.InteropServices.ComTypes.FILETIME NotBefore;
        internal System.Runtime.InteropServices.ComTypes.FILETIME NotAfter;
        internal CRYPT_INTEGER_BLOB Subject;
        internal CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
        internal CRYPT_BIT_BLOB IssuerUniqueId;
        internal CRYPT_BIT_BLOB SubjectUniqueId;
        internal uint cExtension;
        internal unsafe CERT_EXTENSION* rgExtension;
    }
}
