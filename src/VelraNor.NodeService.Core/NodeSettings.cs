namespace VelraNor.NodeService.Core;

/// <summary>
/// node.env, as the shop API's node init writes it: one NAME=value a line, a value optionally in quotes.
/// </summary>
public static class NodeSettings
{
    public static IReadOnlyDictionary<string, string> Parse(string text)
    {
        var settings = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each line is trimmed, so the '\r' of CRLF line ends is removed too.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            var equals = line.IndexOf('=');
            // Comments, and lines with no name before '=' (no '=', or '=' first), are skipped. A
            // name given twice keeps its last value.
            if (line.StartsWith('#') || equals < 1)
            {
                continue;
            }

            var value = line[(equals + 1)..].Trim();
            // Quotes are removed only when both ends hold the same quote: "a b" gives a b, while a
            // lone or mismatched quote stays. Escapes are not interpreted.
            if (value.Length >= 2 && value[0] == value[^1] && value[0] is '"' or '\'')
            {
                value = value[1..^1];
            }

            settings[line[..equals].Trim()] = value;
        }

        return settings;
    }

    /// <summary>
    /// The password of DATABASE_URL when it names the bundled database - its role, its database, on 127.0.0.1 at
    /// the database port - or nothing when it names any other.
    /// </summary>
    public static string? BundledDatabasePassword(IReadOnlyDictionary<string, string> settings)
    {
        // Any one mismatch gives null. An empty password also gives null, so setup never reuses an
        // empty one.
        if (!settings.TryGetValue("DATABASE_URL", out var url)
            || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("postgresql" or "postgres")
            || uri.Host != NodeNames.Loopback || uri.Port != NodeNames.DatabasePort
            || uri.AbsolutePath != "/" + NodeNames.DatabaseName
            || uri.UserInfo.Split(':', 2) is not [var role, var password]
            || role != NodeNames.DatabaseRole || password.Length == 0)
        {
            return null;
        }

        // Only the part after the first ':' is the password, so a raw ':' inside it is kept.
        // UserInfo is still percent-encoded, so the password is unescaped here.
        return Uri.UnescapeDataString(password);
    }
}
