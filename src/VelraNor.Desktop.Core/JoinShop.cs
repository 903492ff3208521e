/*
 * Turns the join finder's status into what the join screen shows, and pulls the final result word
 * out of a process's output.
 */
using System.Text.Json;
using VelraNor.NodeService.Core;

namespace VelraNor.Desktop.Core;

public sealed record JoinView(
    ShellString Message, bool ShowShops = false,
    bool CanAskAgain = false, bool CanDecline = false, bool Joined = false);
public static class JoinShop
{
    public const string Argument = "--join-shop-again";
    public const string AskArgument = "--ask-to-join-again";
    /// <summary>
    /// A null status means the service could not be reached, and any state not listed here shows
    /// the looking message.
    /// </summary>
    public static JoinView View(FinderStatus? status) => status?.State switch
    {
        "JOINED" => new(ShellString.JoinWaiting, Joined: true),
        "CHOOSE" => new(ShellString.JoinChoose, ShowShops: true),
        "NOTHING_FOUND" => new(ShellString.JoinNothingFound),
        "WAITING" => new(ShellString.JoinWaiting, CanDecline: true),
        "REFUSED" => new(ShellString.JoinRefused, CanAskAgain: true, CanDecline: true),
        "TOO_OLD" => new(ShellString.JoinTooOld),
        "BUSY" => new(ShellString.JoinBusy, CanDecline: true),
        "SERVER_PC" => new(ShellString.JoinServerPc),
        null => new(ShellString.JoinServiceDown),
        _ => new(ShellString.JoinLooking),
    };

    public static string Result(string output)
    {
        try
        {
            // Only the last trimmed line that starts with '{' is parsed, so earlier log lines are
            // ignored, and a log line followed by {"result":"OK"} gives OK. With no such line, an
            // empty string is parsed, which throws and yields FAILED.
            using var document = JsonDocument.Parse(
                (output ?? "").Split('\n').Select(text => text.Trim()).LastOrDefault(text => text.StartsWith('{'))
                ?? "");
            // A missing result property or a non-string value also throws, and a JSON null becomes
            // FAILED.
            return document.RootElement.GetProperty("result").GetString() ?? "FAILED";
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return "FAILED";
        }
    }
}
