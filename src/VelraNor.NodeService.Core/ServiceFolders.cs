namespace VelraNor.NodeService.Core;

/// <summary>
/// The folders the service writes into, and the check that they are safe.
///
/// A folder is trusted only when it is a real folder, not a link, owned by SYSTEM or
/// the Administrators. A missing folder is left for setup to make again; a link is
/// taken off where the platform can do so, except a link that mounts a whole volume,
/// which is left as it is and not trusted.
/// </summary>
public static class ServiceFolders
{
    /// <summary>
    /// The step that closes a folder problem, wherever it is met.
    /// </summary>
    private const string AskSupport =
        "Contact VelraNor support, who run the installer again.";

    /// <summary>
    /// Every folder the service writes into, logs first.
    /// </summary>
    public static IReadOnlyList<string> Paths(DataLayout data) =>
        [data.Logs, data.Media, data.Backups, data.Cache];

    /// <summary>
    /// Checks every folder. A logs folder that cannot be proven safe refuses the
    /// service; any other such folder is listed as degraded and the service goes on.
    /// </summary>
    public static ServiceFolderCheck Check(
        DataLayout data,
        IServiceFolderPlatform platform,
        Action<string> note)
    {
        var refuse = false;
        var degraded = new List<string>();
        foreach (var path in Paths(data))
        {
            var isLogs = path == data.Logs;
            if (!Look(path, platform, note, isLogs))
            {
                if (isLogs)
                {
                    refuse = true;
                }
                else
                {
                    degraded.Add(path);
                }
            }
        }

        return new ServiceFolderCheck(refuse, degraded);
    }

    /// <summary>
    /// One folder: a missing one is reported and accepted, a link is taken off and
    /// the folder checked again, and a link to a whole volume is left and refused.
    /// </summary>
    private static bool Look(
        string path,
        IServiceFolderPlatform platform,
        Action<string> note,
        bool isLogs)
    {
        var facts = platform.Inspect(path);
        if (!facts.Exists)
        {
            note($"{path} is missing; setup makes it again.");
            return true;
        }

        var apology = isLogs
            ? "The service does not start."
            : path.EndsWith("backups", StringComparison.OrdinalIgnoreCase)
                ? "The shop API starts without its backups until setup repairs the folder."
                : "The shop API starts anyway.";
        apology += $" {AskSupport}";

        if (facts.IsLink)
        {
            switch (platform.RemoveLink(path))
            {
                case LinkRemoval.Volume:
                    note($"{path} mounts a whole volume, which is not supported " +
                         $"inside the data folder. It is left as it is, and it is " +
                         $"not trusted. {apology}");
                    return false;
                case LinkRemoval.Failed:
                    note($"{path} is a link and the service could not take it off. {apology}");
                    return false;
            }

            if (!Plain(platform.Inspect(path)))
            {
                note($"{path} was a link; it is taken off, but the folder is not " +
                     $"owned by SYSTEM or the Administrators. {apology}");
                return false;
            }

            note($"{path} had been turned into a link; the link is removed " +
                 "(what it pointed to is untouched).");
            return true;
        }

        if (Plain(facts))
        {
            return true;
        }

        note($"{path} is " +
             (facts.IsDirectory
                 ? $"owned by {facts.OwnerSid ?? "an owner that cannot be read"}"
                 : "a file, not a folder") +
             $". {apology}");
        return false;
    }

    /// <summary>
    /// A real folder, not a link, owned by SYSTEM or the Administrators.
    /// </summary>
    private static bool Plain(PathFacts? facts) =>
        facts is not null
        && facts.Exists
        && facts.IsDirectory
        && !facts.IsLink
        && NodeSetup.TrustedOwner(facts.OwnerSid);

    /// <summary>
    /// The dashboard warning for each degraded folder: backups off for the backups
    /// folder, an unsafe folder for the rest.
    /// </summary>
    public static IReadOnlyList<string> Warnings(
        DataLayout data,
        ServiceFolderCheck check) =>
        [.. check.Degraded.Select(
            path => path == data.Backups
                ? $"BACKUPS_OFF {path} could not be proven safe; backups are off " +
                  "(local copies and the copies sent to VelraNor). Contact " +
                  "VelraNor support, who run the installer again."
                : $"FOLDER_UNSAFE {path} could not be proven safe; run the installer again.")];
}

/// <summary>
/// The outcome of checking the service's folders.
///
/// <paramref name="Refuse"/> is whether the service should not start, which only the
/// logs folder causes. <paramref name="Degraded"/> are the other folders that could not
/// be proven safe.
/// </summary>
public sealed record ServiceFolderCheck(
    bool Refuse,
    IReadOnlyList<string> Degraded)
{
    /// <summary>
    /// Whether the backups folder is among the degraded ones.
    /// </summary>
    public bool BackupsOff(DataLayout data) => Degraded.Contains(data.Backups);
}
