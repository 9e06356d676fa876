/*
 * Checks an ECDSA signature over manifest bytes using SHA-256 with a DER-encoded signature, taking
 * both the signature and the SubjectPublicKeyInfo public key as Base64.
 */
using System;
using System.Security.Cryptography;
namespace Jaldaren.Core.Services;
public static class ManifestSignatureVerifier
{
    public static bool Verify(ReadOnlySpan<byte> manifestBytes, string signatureBase64, string publicKeyBase64)
    {
        // Any failure, such as bad Base64, an unreadable key or a null argument, yields false
        // instead of an exception.
        try
        {
            var signature = Convert.FromBase64String(signatureBase64.Trim());
            var publicKey = Convert.FromBase64String(publicKeyBase64);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            return ecdsa.VerifyData(manifestBytes, signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
