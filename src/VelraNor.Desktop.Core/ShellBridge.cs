namespace VelraNor.Desktop.Core;

/// <summary>The shells' side of the messages their page sends: which messages a shell
/// accepts, and only from a source its origin policy allows.</summary>
public static class ShellBridge
{
    /// <summary>The messages the page may send a shell.</summary>
    public const string InstallUpdate = "install-update";
    /// <summary>
    /// Both request checks compare messages with ordinal, case-sensitive equality, so only these
    /// exact strings count. A null source is refused before the origin policy is consulted.
    /// </summary>
    public const string JoinAgain = "join-again";

    /// <summary>The page asked to install an update: only this exact message, and only
    /// from a source the origin policy allows.</summary>
    public static bool IsInstallRequest(OriginPolicy policy, string? source, string? message) =>
        message == ShellBridge.InstallUpdate && source is not null && policy.AllowsNavigation(source);

    /// <summary>The page asked to join again: still only our page, still only this exact
    /// message. Whether to obey is the window's decision, not this bridge's.</summary>
    public static bool IsJoinRequest(OriginPolicy policy, string? source, string? message) =>
        message == ShellBridge.JoinAgain && source is not null && policy.AllowsNavigation(source);

    /// <summary>Whether an install click may be honoured right now.</summary>
    public static bool AskNow(UpdateStatus? status) => UpdateView.CanInstall(status);
}
