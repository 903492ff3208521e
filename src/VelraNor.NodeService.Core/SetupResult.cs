namespace VelraNor.NodeService.Core;

/// <summary>
/// The outcome of setup, and the exit code it stops with.
/// </summary>
public enum SetupResult
{
    /// <summary>
    /// Each number is the exit code; renumbering changes what the process reports. Ready is zero.
    /// </summary>
    Ready = 0,
    MissingFiles = 20,
    AccessFailed = 21,
    SettingsMissing = 22,
    SettingsElsewhere = 23,
    DatabaseFolderInUse = 24,
    DatabaseInitFailed = 25,
    DatabaseStartFailed = 26,
    ProvisioningFailed = 27,
    NodeSettingsFailed = 28,
    DataUntrusted = 29,
    TemporaryServerRunning = 30,
    DataFolderLocked = 31,
    DataFolderContested = 32,
    OlderInstall = 33,
}
