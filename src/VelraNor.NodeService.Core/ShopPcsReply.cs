namespace VelraNor.NodeService.Core;

/// <summary>
/// What the service answers a shop's Advanced settings: the result word, and the
/// whole answer as JSON in <see cref="Json"/>.
/// </summary>
public sealed record ShopPcsReply(
    string Result,
    string Json)
{
    /// <summary>
    /// Whether the answer is a success: a listing or a removal.
    /// </summary>
    public bool Succeeded => Result is ShopPcs.Ok or ShopPcs.Removed;
}
