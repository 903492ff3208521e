using System.Security.Cryptography;

namespace VelraNor.NodeService.Core;

// net48 only: what Polyfill and System.Text.Json do not bring. The desktop pins certificates and never reads a
// private key, so the key's PEM calls are not there.
internal static class Net48
{
    /// <summary>
    /// Both always throw PlatformNotSupportedException, so any net48 path that reads or exports an
    /// ECDsa key ends here.
    /// </summary>
    public static void ImportFromPem(this ECDsa key, string pem) =>
        throw new PlatformNotSupportedException("Reading a private key needs .NET 5 or later.");

    public static byte[] ExportSubjectPublicKeyInfo(this ECDsa key) =>
        throw new PlatformNotSupportedException("Reading a private key needs .NET 5 or later.");
}
