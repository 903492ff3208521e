using System.Globalization;
using System.Text.Json;

namespace VelraNor.Desktop.Core;

/// <summary>
/// The helper console's contract with the app and the control panel (#1404).
/// The app launches the console as --remove-pc, and it prints a single JSON line
/// as its last output.
/// </summary>
public static class RemovePc
{
    public const string Argument = "--remove-pc";

    /// <summary>The console prints its answer as JSON as its last output.</summary>
    public static RemovePcReply Parse(string output)
    {
        try
        {
            // Only the last trimmed line that starts with '{' is parsed, so earlier log lines and
            // trailing carriage returns are skipped. With no such line, "" is parsed, which throws
            // JsonException and yields FAILED.
            using var document = JsonDocument.Parse((output ?? "").Split('\n').Select(text => text.Trim()).LastOrDefault(text => text.StartsWith('{')) ?? "");
            var pcs = new List<PcChoice>();
            // "pcs" is optional. A missing, non-string or unparseable lastSeenAt gives null, and a
            // timestamp without an offset is read as UTC.
            if (document.RootElement.TryGetProperty("pcs", out var list))
                foreach (var item in list.EnumerateArray())
                    pcs.Add(new PcChoice(item.GetProperty("id").GetString() ?? "",
                        item.GetProperty("name").GetString() ?? "",
                        item.TryGetProperty("lastSeenAt", out var seen) && seen.ValueKind == JsonValueKind.String
                            && DateTimeOffset.TryParse(seen.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var moment)
                            ? moment : null));
            // A missing "result" throws KeyNotFoundException and yields FAILED. A JSON null result
            // becomes "FAILED".
            var result = document.RootElement.GetProperty("result").GetString() ?? "FAILED";
            return new RemovePcReply(result, pcs);
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return new RemovePcReply("FAILED", []);
        }
    }

    /// <summary>
    /// Any unrecognised result, including FAILED, falls through to the generic failure text.
    /// </summary>
    public static ShellString Problem(string result) => result switch
    {
        "NOT_SET_UP" => ShellString.RemovePcNotSetUp,
        "PC_NOT_FOUND" => ShellString.RemovePcNotFound,
        "ADMINISTRATOR_REQUIRED" => ShellString.RemovePcNeedsAdministrator,
        _ => ShellString.RemovePcFailed,
    };
}
