/*
 * Checks a detached RSA signature over the exact manifest bytes, using a PEM public key embedded
 * as an application resource, with SHA-256 and PKCS#1 v1.5 padding.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;

namespace DraveLix.Wpf;

/// <summary>Validates the detached RSA-SHA256 signature for manifest.json.</summary>
internal static class ManifestSignatureVerifier
{
    public static bool Verify(byte[] manifest, byte[] signature)
    {
        var key = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/Security/manifest-public.pem", UriKind.Absolute))
            ?? throw new InvalidDataException("Chave pública do manifesto não encontrada.");

        using var reader = new StreamReader(key.Stream);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(reader.ReadToEnd());
        // Returns false rather than throwing when the signature does not match, so a change to any
        // single byte of the manifest makes the check fail.
        return rsa.VerifyData(manifest, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
}
