using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using VelraNor.NodeService.Core;

namespace VelraNor.Desktop.Core;

/// <summary>Pinning the public key of your own server's certificate.</summary>
public static class ServerKey
{
    /// <summary>
    /// With no pin or no certificate, nothing matches. Only the subject public key info is
    /// compared, so a reissued certificate keeping the same key pair still matches. Expiry, name
    /// and chain are not checked.
    /// </summary>
    public static bool Matches(string? pin, X509Certificate2? certificate)
        => pin is not null && certificate is not null
           && KeyPin.Of(certificate.PublicKey.ExportSubjectPublicKeyInfo()) == pin;

    /// <summary>
    /// Trusting a key is allowed when you configured it AND the server proves it is
    /// self-signed (#1000). An outside CA-signed server must not be trustable, because
    /// the pin compares a key pair you control rather than the certificate chain.
    /// </summary>
    public static bool Allows(bool selfSigned, string? pin, X509Certificate2? certificate)
        => selfSigned && Matches(pin, certificate);

    /// <summary>A handler that neither follows redirects nor keeps cookies, and that trusts exactly the configured key when there is one.</summary>
    public static HttpClientHandler Handler(string? pin) => new()
    {
        // Redirects are not followed; cookies are carried explicitly (#415).
        AllowAutoRedirect = false,
        UseCookies = false,
        ServerCertificateCustomValidationCallback = pin is null
            ? null
            : (_, certificate, _, _) => Matches(pin, certificate),
    };
}
