namespace VelraNor.NodeService.Core;

/// <summary>
/// What bringing the database up at service start decided.
/// </summary>
public enum DatabaseStart
{
    /// <summary>
    /// The four outcomes; a caller acting on the decision should cover each.
    /// </summary>
    NotNeeded,
    Started,
    Refused,
    Failed,
}
