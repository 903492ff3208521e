/*
 * Pins a server by the Base64 SHA-256 hash of its certificate's public key. Given a pin, Handler
 * accepts a TLS certificate only when its hash matches, ignoring normal chain checks. It also
 * turns off redirects, cookies and proxies and caps connect time.
 */
using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace VelraNor.PrinterAgent.Core;

public static class ServerPin
{
    public static readonly TimeSpan ConnectLimit = TimeSpan.FromSeconds(3);

    public static bool IsPin(string? value)
    {
        // Only 44 Base64 characters that decode to exactly 32 bytes, the size of a SHA-256 hash,
        // count as a pin.
        return value is { Length: 44 } && Convert.TryFromBase64String(value, stackalloc byte[32], out var length) && length == 32;
    }

    public static string Of(X509Certificate2 certificate)
    {
        return Convert.ToBase64String(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));
    }

    public static bool Accepts(string pin, X509Certificate2? certificate)
    {
        return certificate is not null && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Of(certificate)), Encoding.ASCII.GetBytes(pin));
    }

    public static HttpMessageHandler Handler(string? pin)
    {
        var result = new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false, ConnectTimeout = ConnectLimit };
        if (pin is not null) result.SslOptions.RemoteCertificateValidationCallback = (_, certificate, _, _) => Accepts(pin, certificate as X509Certificate2);
        return result;
    }
}
