using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Windows.Win32;
using Windows.Win32.Security.Cryptography;
using Windows.Win32.Security.WinTrust;
using Windows.Win32.Foundation;

namespace Jaldaren.Core.Services;

/// <summary>
/// Verifies the Authenticode embedded-signature state of a file via WinVerifyTrust (WINTRUST_ACTION_GENERIC_VERIFY_V2)
/// + extracts signer/issuer names or thumbprints via X509Certificate2.
/// Never calls SignTool.exe or certutil.exe.
/// X509Certificate.CreateFromSignedFile(string) is Windows-only (documented), but otherwise standard BCL.
/// </summary>
public static class AuthenticodeVerifier
{
    /// <summary>
    /// The WINTRUST_ACTION_GENERIC_VERIFY_V2 GUID: {00AAC56B-CD44-11D0-8CC2-00C04FC295EE}.
    /// </summary>
    private static readonly Guid WintrustActionGenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    /// <summary>
    /// Returns the WinVerifyTrust result; the verification state is closed before returning.
    /// </summary>
    /// <remarks>backed by Security.WinTrust.WinVerifyTrust(HWND, Guid*, void* pWVTData)</remarks>
    public static unsafe int VerifyEmbeddedSignature(string filePath)
    {
        // Pinning keeps the path buffer at a fixed address while WinVerifyTrust reads it through
        // the raw pointer in fileInfo.
        fixed (char* filePathPtr = filePath)
        {
            WINTRUST_FILE_INFO fileInfo = new()
            {
                cbStruct = (uint)sizeof(WINTRUST_FILE_INFO),
                pcwszFilePath = new PCWSTR(filePathPtr),
            };

            // No UI is shown, and every certificate of the chain but the root is checked for
            // revocation, so a revoked signer fails the verification.
            WINTRUST_DATA data = new()
            {
                cbStruct = (uint)sizeof(WINTRUST_DATA),
                dwUIChoice = WINTRUST_DATA_UICHOICE.WTD_UI_NONE,
                fdwRevocationChecks = WINTRUST_DATA_REVOCATION_CHECKS.WTD_REVOKE_WHOLECHAIN,
                dwProvFlags = WINTRUST_DATA_PROVIDER_FLAGS.WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT,
                dwUnionChoice = WINTRUST_DATA_UNION_CHOICE.WTD_CHOICE_FILE,
                dwStateAction = WINTRUST_DATA_STATE_ACTION.WTD_STATEACTION_VERIFY,
            };
            // fileInfo lives on this stack frame, so data must not be used after this method
            // returns.
            data.Anonymous.pFile = &fileInfo;

            var actionId = WintrustActionGenericVerifyV2;
            var result = PInvoke.WinVerifyTrust(HWND.Null, ref actionId, &data);

            // The verify call leaves state open; this second call with the close action releases
            // it, and its result is ignored so the caller sees only the verify outcome.
            data.dwStateAction = WINTRUST_DATA_STATE_ACTION.WTD_STATEACTION_CLOSE;
            PInvoke.WinVerifyTrust(HWND.Null, ref actionId, &data);

            // Zero means the signature verified; any other value is the failure code from
            // WinVerifyTrust.
            return result;
        }
    }

    /// <summary>
    /// Returns the signer certificate's thumbprint, or null when the file is unsigned or cannot be read.
    /// </summary>
    public static string? GetSignerThumbprint(string filePath)
    {
        try
        {
            // CreateFromSignedFile throws for unsigned or unreadable files, which the catch turns
            // into null.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            return cert.Thumbprint;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static string? GetSignerSubjectCommonName(string filePath)
    {
        try
        {
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            var subject = cert.SubjectName;
            // Match the common name by its OID (2.5.4.3) rather than by its text label.
            var commonNames = subject.EnumerateRelativeDistinguishedNames(true)
                .Where(rdn => !rdn.HasMultipleElements && rdn.GetSingleElementType().Value == "2.5.4.3")
                .Select(rdn => rdn.GetSingleElementValue())
                .ToList();
            // Null is returned when the subject has no common name or more than one, as well as on
            // any exception.
            return commonNames.Count == 1 ? commonNames[0] : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static string? GetSignerIssuerOrganization(string filePath)
    {
        try
        {
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            var issuer = cert.IssuerName;
            var organization = issuer.EnumerateRelativeDistinguishedNames(true)
                .Where(rdn => !rdn.HasMultipleElements && rdn.GetSingleElementType().Value == "2.5.4.10")
                .Select(rdn => rdn.GetSingleElementValue())
                .ToList();
            return organization.Count == 1 ? organization[0] : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
