namespace VelraNor.NodeService.Core;

/// <summary>
/// The warnings file the dashboard reads, and its fixed warnings.
/// </summary>
public static class NodeWarnings
{
    public const string FileName = "node-warnings.txt";

    /// <summary>
    /// Starts with the code word FIREWALL_CLOSED, followed by the readable text.
    /// </summary>
    public const string FirewallClosed =
        "FIREWALL_CLOSED Windows would not take the rules that let cashier PCs find and reach this PC; run the installer again.";
}
