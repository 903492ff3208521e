namespace VelraNor.NodeService.Core;

/// <summary>
/// What taking a link off did.
/// </summary>
public enum LinkRemoval
{
    /// <summary>
    /// Callers should handle all three outcomes, not only Removed and Failed.
    /// </summary>
    Removed,
    Volume,
    Failed,
}
