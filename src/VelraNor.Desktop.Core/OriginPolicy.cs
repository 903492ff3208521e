/*
 * Validates one server address into a canonical origin, then checks every other address against
 * it. Navigation requires the same scheme, host and port, with no user info. Resources also allow
 * same-origin blobs, base64 PNG/JPEG data and the matching ws/wss endpoint. Downloads must come
 * from the origin or its blobs and carry a .csv, .xlsx or .pdf name. The content security policy
 * (CSP) permits that same websocket authority.
 */
using System.Security.Cryptography;
using System.Text;

namespace VelraNor.Desktop.Core;

public sealed class OriginPolicy
{
    public OriginPolicy(string server)
    {
        if (!Uri.TryCreate(server, UriKind.Absolute, out var uri) || (uri.Scheme != "https" &&
            (uri.Scheme != "http" || !uri.IsLoopback)) ||
            uri.AbsolutePath != "/" || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
        {
            throw new ArgumentException(
                "Enter an HTTPS server address without a path. HTTP is allowed only on this PC for development.");
        }
        // Only scheme, host and port are kept, so spellings of the same server give one Origin and
        // one ProfileKey.
        Origin = new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
        // Uppercase hex of SHA-256, always 64 characters for a given origin.
        ProfileKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Origin.AbsoluteUri)));
    }

    public Uri Origin { get; }
    public string ProfileKey { get; }
    /// <summary>
    /// Path and query are not compared, and Uri.Port fills in default ports, so ":443" and no port
    /// match for https.
    /// </summary>
    public bool AllowsNavigation(string address) => Uri.TryCreate(address, UriKind.Absolute, out var uri) &&
        uri.UserInfo.Length == 0 && uri.Scheme == Origin.Scheme && uri.IdnHost == Origin.IdnHost &&
        uri.Port == Origin.Port;

    public bool IsPublicSpaDocument(string address)
    {
        if (!AllowsNavigation(address)) return false;
        // Trailing slashes are trimmed, so the root becomes "" and "/login/" equals "/login".
        var path = new Uri(address).AbsolutePath.TrimEnd('/');
        if (path is "/setup" or "/login" or "/owner" or "/cashier/create-order" or "/cashier/my-orders" or
            "/owner/orders" or "/owner/mobile" or "/owner/menu" or "/owner/purchasing" or "/owner/printers" or
            "/owner/settings" or "/owner/modifiers" or "") return true;
        var parts = path.Split('/');
        // "/login/abc-1" splits into "", "login" and "abc-1", giving exactly three parts.
        if (parts.Length != 3 || parts[1] is not ("login" or "account")) return false;
        return parts[2] is { Length: > 0 and <= 80 } && parts[2].All(c => char.IsAsciiLetterOrDigit(c) || c == '-');
    }

    public bool AllowsResource(string address)
    {
        if (AllowsNavigation(address)) return true;
        if (address.StartsWith("blob:", StringComparison.Ordinal))
        {
            // Strips "blob:" so the blob's inner URL must itself be same-origin.
            return AllowsNavigation(address[5..]);
        }
        if (address.StartsWith("data:image/png;base64,", StringComparison.Ordinal) ||
            address.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal)) return true;
        return Uri.TryCreate(address, UriKind.Absolute, out var uri) &&
            uri.Scheme == (Origin.Scheme == "https" ? "wss" : "ws") && uri.UserInfo.Length == 0 &&
            uri.IdnHost == Origin.IdnHost && uri.Port == Origin.Port;
    }

    public bool AllowsDownload(string address, string suggestedName)
    {
        var internalAddress = AllowsNavigation(address) ||
            (address.StartsWith("blob:", StringComparison.Ordinal) && AllowsNavigation(address[5..]));
        // Lowercased first, so ".PDF" is accepted.
        return internalAddress && Path.GetExtension(suggestedName).ToLowerInvariant() is ".csv" or ".xlsx" or ".pdf";
    }

    public Uri Start(bool createBusiness) => new(Origin, createBusiness ? "setup" : "login");

    public string DocumentCsp
    {
        get
        {
            // This websocket authority matches the one AllowsResource accepts.
            var ws = new UriBuilder(Origin) { Scheme = Origin.Scheme == "https" ? "wss" : "ws", Port = Origin.Port }.Uri
                .GetLeftPart(UriPartial.Authority);
            return "default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data: blob:; font-src 'self'; connect-src 'self' " +
                ws + "; object-src 'none'; base-uri 'none'; frame-src 'none'; frame-ancestors 'none'; form-action 'self'";
        }
    }
}
