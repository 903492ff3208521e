namespace VelraNor.NodeService.Core;

/// <summary>
/// Why the supervisor stopped, and the exit code it stops with.
/// </summary>
public enum SupervisorExit
{
    /// <summary>
    /// The numbers are exit codes, and Stopped is zero, the usual success code.
    /// </summary>
    Stopped = 0,
    DatabaseUnavailable = 3,
    MigrationFailed = 4,
}
