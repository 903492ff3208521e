namespace VelraNor.NodeService.Core;

/// <summary>
/// The state word the node records, and that the supervisor's independent health check shares with it. A migration
/// that failed is a reportable state the supervisor can distinguish from a network that was merely not ready yet,
/// and one shared helper owns the state's public format.
/// </summary>
public static class NodeState
{
    public const string Starting = "STARTING";
    public const string Running = "RUNNING";
    /// <summary>
    /// Must equal HealthCheck.MigrationFailed, which Evaluate matches against the recorded word.
    /// </summary>
    public const string MigrationFailed = "MIGRATION_FAILED";
    /// <summary>
    /// Word reduces a qualified text such as "DATABASE_UNAVAILABLE 42704" to this bare constant.
    /// </summary>
    public const string DatabaseUnavailable = "DATABASE_UNAVAILABLE";
    /// <summary>
    /// Evaluate returns this before inspecting any service, and IsFinal counts it as final.
    /// </summary>
    public const string RestoreInProgress = "RESTORE_IN_PROGRESS";

    // The status text is exactly `STATE detail`, with no trailing space when there is no detail.
    public static string Format(string word, string? detail = null) =>
        detail is null ? word : word + " " + detail;

    /// <summary>
    /// The state - its first word, whatever detail rides after it. Observations match on the word, so a qualified
    /// word such as `DATABASE_UNAVAILABLE 42704` is the same state as the bare one.
    /// </summary>
    public static string Word(string? text) =>
        text?.Split(' ', 2)[0].Trim() ?? "";

    /// <summary>
    /// The stored state with the restore claim set or released. Releasing clears only the restore word itself: any
    /// other state that replaced it, such as a migration failure, is kept as it stands.
    /// </summary>
    public static string? WithRestore(string? text, bool marker) =>
        marker ? RestoreInProgress : Word(text) == RestoreInProgress ? null : text;
}
