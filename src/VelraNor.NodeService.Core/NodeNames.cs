namespace VelraNor.NodeService.Core;

/// <summary>
/// The names a normal install gives its services and their accounts. These are the same on every shop and every
/// machine of a factory image; the supervisor's health checks and the node initializer's repairs are both defined
/// against them, so they live in exactly one place.
/// </summary>
public static class NodeNames
{
    public const string Product = "BeldeTo";
    public const string Folder = "BeldeTo";
    /// <summary>
    /// InstallLayout.NodeServiceExe repeats this file name as a literal. Both must change together.
    /// </summary>
    public const string ServerExecutable = "BeldeToServer.exe";
    public const string DatabaseService = "BeldeToDatabase";
    public const string NodeService = "BeldeToServer";
    public const string PrinterService = "BeldeToPrinter";
    public const string FinderService = "BeldeToFinder";
    public const string DatabaseDisplayName = "BeldeTo database";
    public const string NodeDisplayName = "BeldeTo server";
    public const string PrinterDisplayName = "BeldeTo printer agent";
    public const string FinderDisplayName = "BeldeTo finder";
    /// <summary>
    /// The three ports are consecutive. Origin and LoopbackOrigin embed 47800 literally, so
    /// changing ApiPort means changing them too.
    /// </summary>
    public const int ApiPort = 47800;
    public const int DatabasePort = 47801;
    public const int FinderPort = 47802;
    public const string Loopback = "127.0.0.1";
    /// <summary>
    /// The host name inside Origin, which repeats it literally.
    /// </summary>
    public const string ShopName = "pos.internal";
    public const string Origin = "https://pos.internal:47800";
    public const string LoopbackOrigin = "https://127.0.0.1:47800";
    public const string FirewallRule = "BeldeTo server";
    public const string FinderFirewallRule = "BeldeTo finder";
    public const string DatabaseName = "beldeto";
    public const string DatabaseRole = "beldeto";
    public const string Superuser = "postgres";

    /// <summary>
    /// For example, VirtualAccount(DatabaseService) gives NT SERVICE\BeldeToDatabase, the account
    /// HealthCheck requires.
    /// </summary>
    public static string VirtualAccount(string service) => @"NT SERVICE\" + service;
}
