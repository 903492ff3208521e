namespace VelraNor.NodeService.Core;

/// <summary>
/// Finds the shops that answer on the network.
/// </summary>
public interface IShopFinder
{
    /// <summary>
    /// Callers get a read-only list of ShopAnswer values, possibly empty.
    /// </summary>
    Task<IReadOnlyList<ShopAnswer>> Ask(CancellationToken token);
}
