using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace VelraNor.NodeService.Core;

/// <summary>
/// The pin of the node's key: the base64 SHA-256 of its SubjectPublicKeyInfo. The .NET stack owns the key parsing;
/// this type only turns its answer into the value the backend compares.
/// </summary>
public static class KeyPin
{
    /// <summary>From the key the node persists, never from a certificate: the pin stays the same for every
    /// certificate the key signs, so it outlives renewals without changing an exported value.</summary>
    public static string OfPrivateKey(string pem)
    {
        // Only an EC key can be imported. A PEM holding no EC key makes ImportFromPem throw rather
        // than yield a pin.
        using var key = ECDsa.Create();
        key.ImportFromPem(pem);
        return Of(key.ExportSubjectPublicKeyInfo());
    }

    /// <summary>
    /// The hash covers the whole DER encoding, algorithm identifier included. A 32-byte digest
    /// always encodes to 44 characters.
    /// </summary>
    public static string Of(ReadOnlySpan<byte> subjectPublicKeyInfo) =>
        Convert.ToBase64String(SHA256.HashData(subjectPublicKeyInfo));

    /// <summary>Whether an environment value could be such a pin: base64 of 32 bytes, which is always 44 characters.</summary>
    public static bool IsPin(string? value) =>
        value is { Length: 44 } && Convert.TryFromBase64String(value, new byte[32], out var length) && length == 32;
}
