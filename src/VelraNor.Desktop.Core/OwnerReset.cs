using System.Text;
using System.Text.Json;
using VelraNor.NodeService.Core;

namespace VelraNor.Desktop.Core;

/// <summary>The local owner password reset: the service's reset mode does the work. This only carries
/// two lines into its stdin, reads its reply back, and turns the result into the label the screen shows.</summary>
public static class OwnerReset
{
    public const string Argument = "--reset-owner-password";

    public static string NodeServicePath(string appDirectory) =>
        InstallLayout.FromExecutable(appDirectory).NodeServiceExe;

    /// <summary>Checks the new password before it is sent: at least four characters, at most 72 UTF-8
    /// bytes on a single line, and the same as its confirmation.</summary>
    public static ShellString? Check(string password, string confirm)
    {
        // Counts Unicode scalar values, not UTF-16 chars, so four emoji pass even though they take
        // eight chars.
        if (password.EnumerateRunes().Count() < 4) return ShellString.PasswordTooShort;
        // A line break would split the password across the line-based request, so it is refused
        // under the too-long label.
        if (Encoding.UTF8.GetByteCount(password) > 72 || password.Contains('\n') ||
            password.Contains('\r')) return ShellString.PasswordTooLong;
        if (password != confirm) return ShellString.PasswordsDiffer;
        return null;
    }

    /// <summary>Exactly what the service reads: a username line, then the password — nothing more.</summary>
    public static string Request(string username, string password) => username + "\n" + password + "\n";

    public static OwnerResetReply Parse(string output)
    {
        try
        {
            // Only the last line starting with '{' is the reply, and other output is skipped. With
            // no such line, the empty string fails to parse and gives FAILED.
            var reply = (output ?? "").Split('\n').Select(text => text.Trim())
                .LastOrDefault(text => text.StartsWith('{')) ?? "";
            using var document = JsonDocument.Parse(reply);
            var root = document.RootElement;
            // A missing property or a value of the wrong kind throws and is caught below as
            // FAILED. A null result also reads as FAILED, and missing owners as an empty list.
            return new OwnerResetReply(
                root.GetProperty("result").GetString() ?? "FAILED",
                root.TryGetProperty("owners", out var owners)
                    ? owners.EnumerateArray().Select(owner => new OwnerChoice(
                        owner.GetProperty("username").GetString() ?? "",
                        owner.GetProperty("name").GetString() ?? "")).ToList()
                    : []);
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException)
        { return new OwnerResetReply("FAILED", Array.Empty<OwnerChoice>()); }
    }

    /// <summary>A listing that could not run: not being set up and needing an administrator are said as
    /// themselves; anything else is said as the list having failed.</summary>
    public static ShellString ListProblem(string result) => result is "NOT_SET_UP" or "ADMINISTRATOR_REQUIRED"
        ? Problem(result) : ShellString.ResetOwnerListFailed;

    /// <summary>The label for a reset result; any result not known here reads as the reset having failed.</summary>
    public static ShellString Problem(string result) => result switch
    {
        "NOT_SET_UP" => ShellString.ResetOwnerNotSetUp,
        "OWNER_NOT_FOUND" => ShellString.ResetOwnerNotFound,
        "PASSWORD_INVALID" => ShellString.PasswordTooShort,
        "ADMINISTRATOR_REQUIRED" => ShellString.ResetOwnerNeedsAdministrator,
        _ => ShellString.ResetOwnerFailed,
    };
}
