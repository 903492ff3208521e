namespace VelraNor.NodeService.Core;

/// <summary>
/// What the service does when it cannot start cleanly: it first lets Windows see it
/// running, then exits with the failure code.
/// </summary>
public static class ServiceFailure
{
    /// <summary>
    /// The system error code the service exits with when it refuses to start.
    /// </summary>
    public const int ExitCode = 1067;

    /// <summary>
    /// The longest the service waits to be reported as running before it exits.
    /// </summary>
    public static readonly TimeSpan RunningLimit = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Waits for the running state, then exits with <see cref="ExitCode"/>. The exit
    /// happens even when the wait fails.
    /// </summary>
    public static void End(Action<TimeSpan> waitUntilRunning, Action<int> exit)
    {
        // A failed wait, other than running out of memory, is swallowed so the exit still runs.
        try
        {
            waitUntilRunning(RunningLimit);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The failure still has to be reported.
        }

        // Runs after a completed or failed wait; an OutOfMemoryException skips it.
        exit(ExitCode);
    }
}
