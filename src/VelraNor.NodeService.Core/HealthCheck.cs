namespace VelraNor.NodeService.Core;

/// <summary>
/// The health verdict of an installed system, built from the observed services, the api port and the node's
/// recorded state.
/// </summary>
public static class HealthCheck
{
    public const string Healthy = "HEALTHY";
    /// <summary>
    /// Must stay the same text as NodeState.MigrationFailed, because Evaluate compares the recorded
    /// word against this constant.
    /// </summary>
    public const string MigrationFailed = "MIGRATION_FAILED";

    /// <summary>
    /// The state of the installed system, determined once for every caller. A running api-port owner wins over a
    /// preserved failure, and a problem with the database service is reported before one with the node service.
    /// </summary>
    public static string Evaluate(
        ServiceObservation database, ServiceObservation node,
        bool apiAnswered, bool apiOwned,
        string databaseCommand, string nodeCommand, string? nodeState = null)
    {
        // An operator's deliberate stop: the services are gone on purpose and nothing should look failed.
        if (NodeState.Word(nodeState) == NodeState.RestoreInProgress) return NodeState.RestoreInProgress;
        // The node service is examined only when the database reports no problem, so a database
        // fault always wins.
        var problem = Service("DATABASE", database, databaseCommand, NodeNames.VirtualAccount(NodeNames.DatabaseService))
            ?? Service("NODE", node, nodeCommand, NodeNames.VirtualAccount(NodeNames.NodeService));
        // Both services fit and something answers: healthy only if the answering process is ours,
        // otherwise another program holds the port.
        if (problem is null && apiAnswered)
            return apiOwned ? Healthy : "API_PORT_TAKEN";
        // The preserved failure names a migration's status, never which service it belongs to; it stays the answer
        // only while nothing is running. A broken database beside a node that is still serving says its own thing.
        if ((problem is null || problem == "NODE_NOT_RUNNING") && NodeState.Word(nodeState) == MigrationFailed)
            return MigrationFailed;
        // Services fine but no answer yet. IsFinal treats API_NOT_READY as transient, so the
        // supervisor keeps polling.
        return problem ?? "API_NOT_READY";
    }

    /// <summary>
    /// A diagnosis that cannot become healthy on its own, so waiting longer would only hide it: a service that is
    /// missing or misconfigured is an install problem, and a preserved verbatim migration failure is a database
    /// answer. The supervisor uses this to stop at once instead of polling through an entire startup timeout.
    /// </summary>
    public static bool IsFinal(string word) =>
        word == Healthy || word == MigrationFailed || word == NodeState.RestoreInProgress ||
        word.EndsWith("_MISSING", StringComparison.Ordinal) || word.EndsWith("_MISCONFIGURED", StringComparison.Ordinal);

    /// <summary>What is wrong with one service, or nothing. Its account is part of the contract: an installed service
    /// under the wrong account must not be mistaken for one BeldeTo owns.</summary>
    private static string? Service(string name, ServiceObservation observed, string command, string account)
    {
        // A missing service's command and account are never compared.
        if (observed.State == ServiceState.Missing) return name + "_MISSING";
        // The observed command is trimmed and compared case-insensitively. A null command or
        // account never matches and counts as misconfigured.
        if (!string.Equals(observed.Command?.Trim(), command, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(observed.Account, account, StringComparison.OrdinalIgnoreCase)) return name + "_MISCONFIGURED";
        // Any installed, correctly configured state other than Running (stopped, pending) is
        // NOT_RUNNING, which IsFinal leaves non-final.
        return observed.State == ServiceState.Running ? null : name + "_NOT_RUNNING";
    }

    /// <summary>
    /// Whether every process holding the port is the service process itself or one of its children. A child whose
    /// recorded start precedes its parent's cannot have been started by it, so launch time is checked alongside the
    /// parent link whenever it can be read.
    /// </summary>
    public static bool ListenersBelongTo(IReadOnlyCollection<int> listenerPids, Func<int, int?> parentOf, int servicePid,
        Func<int, long?>? startedAt = null) =>
        servicePid > 0 && listenerPids.Count > 0 && listenerPids.All(pid =>
            pid == servicePid || parentOf(pid) == servicePid && StartedBefore(servicePid, pid, startedAt));

    /// <summary>Whether the parent began no later than its child. A reading the operating system could not produce is
    /// not negative evidence: it leaves the parent link as decisive as before and loses nothing.</summary>
    private static bool StartedBefore(int parent, int child, Func<int, long?>? startedAt) =>
        startedAt?.Invoke(parent) is not { } before || startedAt(child) is not { } after || before <= after;

    /// <summary>Recognised only with its exact bound, so a phrase containing these words cannot become the probe.</summary>
    public static int? TimeoutSeconds(IReadOnlyList<string> arguments) =>
        arguments is [ "health", "--timeout-seconds", var raw ]
        && int.TryParse(raw, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var seconds)
        && seconds is >= 1 and <= 3600 ? seconds : null;
}
