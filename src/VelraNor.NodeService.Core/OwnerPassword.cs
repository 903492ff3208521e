using System.Text.Json;

namespace VelraNor.NodeService.Core;

/// <summary>
/// The local owner password reset - listing the shop's owners, and setting one
/// owner's password - done by the same admin script as <see cref="ShopPcs"/>. The
/// username and password travel on its input, never on its command line. Its exit
/// codes mean: zero success, three a shop that is not set up, four an owner that
/// does not exist, five a password the server does not take, anything else a failure.
/// </summary>
public static class OwnerPassword
{
    public const string PasswordSet = "PASSWORD_SET";

    public const string OwnerNotFound = "OWNER_NOT_FOUND";

    public const string PasswordInvalid = "PASSWORD_INVALID";

    /// <summary>
    /// The longest the admin script may run for a request.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The shop's owners, each with their username and name. A non-zero exit gives
    /// its word; output that is not the list shape is <c>FAILED</c>.
    /// </summary>
    public static ShopPcsReply List(
        InstallLayout install,
        DataLayout data,
        IReadOnlyDictionary<string, string> environment,
        Runner run)
    {
        var (exitCode, output) = run(
            ShopPcs.Command(install, data, "owners", environment),
            string.Empty,
            Timeout);
        if (exitCode != 0)
        {
            return ShopPcs.Reply(Word(exitCode));
        }

        try
        {
            using var document = JsonDocument.Parse(output);
            // An owner without a username throws, and the catch below turns the whole list into
            // FAILED. A missing name becomes empty.
            var owners = document.RootElement
                .GetProperty("owners")
                .EnumerateArray()
                .Select(owner => new
                {
                    username = ShopPcs.Text(owner, "username")
                        ?? throw new InvalidOperationException("No username."),
                    name = ShopPcs.Text(owner, "name") ?? string.Empty,
                })
                .ToArray();
            return new ShopPcsReply(
                ShopPcs.Ok,
                JsonSerializer.Serialize(new { result = ShopPcs.Ok, owners }));
        }
        catch (Exception ex) when (
            ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return ShopPcs.Reply(ShopPcs.Failed);
        }
    }

    /// <summary>
    /// Sets an owner's password. <paramref name="request"/> is a username line, then
    /// the password line; a request of any other shape is <c>PASSWORD_INVALID</c>
    /// before the script runs, and the server judges the password itself.
    /// </summary>
    public static ShopPcsReply Set(
        InstallLayout install,
        DataLayout data,
        IReadOnlyDictionary<string, string> environment,
        string request,
        Runner run)
    {
        // A byte-order mark and Windows line ends are removed first, so a request written on
        // Windows splits the same way as any other.
        var lines = request.TrimStart('\uFEFF').Replace("\r\n", "\n").Split('\n');
        // The request must end with a newline. For example, "ana\nsecret\n" splits into "ana",
        // "secret" and "" and is taken. A missing last newline, or a third line, gives another
        // shape. The username is trimmed, but the password is passed exactly as given.
        if (lines is not [var username, var password, ""] ||
            username.Trim().Length == 0)
        {
            return ShopPcs.Reply(PasswordInvalid);
        }

        var exitCode = run(
            ShopPcs.Command(install, data, "owner-password", environment),
            username.Trim() + "\n" + password + "\n",
            Timeout).ExitCode;
        return ShopPcs.Reply(exitCode == 0 ? PasswordSet : Word(exitCode));
    }

    /// <summary>
    /// Codes 4 and 5 belong to this script. Every other code gets the shared word.
    /// </summary>
    private static string Word(int exitCode) => exitCode switch
    {
        4 => OwnerNotFound,
        5 => PasswordInvalid,
        _ => ShopPcs.Word(exitCode),
    };
}
