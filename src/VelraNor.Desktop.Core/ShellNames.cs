namespace VelraNor.Desktop.Core;

/// <summary>
/// Where the shell lives on a PC.
///
/// The display name is the one users and any supervision process can match:
/// "BeldeTo" and "BeldeTo" both mean the shell.
///
/// Where it lives is fixed, and it does not depend on where the shell was running
/// from, so every trace we write — the log, the install helpers — is findable
/// again afterwards.
/// </summary>
public static class ShellNames
{
    /// <summary>
    /// The same folder name is used under both CommonApplicationData and LocalApplicationData, so
    /// renaming it moves both the machine data and the per-user data.
    /// </summary>
    public const string Folder = "BeldeTo";
    /// <summary>
    /// This is the name without the extension; Executable adds ".exe".
    /// </summary>
    public const string Process = "BeldeTo";
    public const string Executable = "BeldeTo.exe";

    /// <summary>The printing bridge. A second application, beside the shell — never part of it (#358).</summary>
    public const string PrinterAgentExecutable = "BeldeToPrinter.exe";

    /// <summary>The two scheduled tasks for checking for and installing updates.</summary>
    public const string CheckTask = "BeldeToUpdate";
    /// <summary>
    /// Both task names begin with "BeldeToUpdate", so a prefix match on CheckTask also catches
    /// InstallTask.
    /// </summary>
    public const string InstallTask = "BeldeToUpdateNow";

    /// <summary>Where this version is installed: the folder above the application's own.</summary>
    public static string InstallRoot => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));

    /// <summary>Data that belongs to the PC: the log, the update status, the service configuration.</summary>
    public static string MachineData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Folder);

    /// <summary>Data that belongs to the signed-in user. Every user who has ever signed in has a copy.</summary>
    public static string AccountData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Folder);
}
