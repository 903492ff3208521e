namespace VelraNor.NodeService.Core;

/// <summary>
/// The machine data folder: every file and folder of this PC's node, its database, its settings and its shop
/// enrollment resolve through this type, relative to one root. The desktop reads desktop.json,
/// pc/credential.protected and update/status.json under the same root.
/// </summary>
public sealed record DataLayout(string Root)
{
    /// <summary>
    /// Besides the logs, this folder holds node-state.txt, which the node service writes.
    /// </summary>
    public string Logs => Path.Combine(Root, "logs");

    /// <summary>The state the service last recorded (NodeState), which <c>health</c> reads; in the logs folder, which
    /// the service writes.</summary>
    public string NodeStateFile => Path.Combine(Logs, "node-state.txt");

    public string Media => Path.Combine(Root, "media");

    public string Backups => Path.Combine(Root, "backups");

    public string Cache => Path.Combine(Root, "cache");

    /// <summary>The PostgreSQL cluster; it exists only once setup has finished it.</summary>
    public string Database => Path.Combine(Root, "database");

    public string DatabaseLogs => Path.Combine(Root, "database-logs");

    /// <summary>The file every finished cluster holds.</summary>
    public string DatabaseVersionFile => Path.Combine(Database, "PG_VERSION");

    /// <summary>The node's settings folder.</summary>
    public string NodeSettings => Path.Combine(Root, "node");

    public string NodeEnv => Path.Combine(NodeSettings, "node.env");


    /// <summary>
    /// Tls sits inside NodeSettings yet is listed as a folder of its own, and the node account may
    /// only read it.
    /// </summary>
    public string Tls => Path.Combine(NodeSettings, "tls");

    /// <summary>
    /// The key and certificate are setup's; the node account reads them but cannot change them.
    /// </summary>
    public string TlsKey => Path.Combine(Tls, "node-key.pem");

    public string TlsCertificate => Path.Combine(Tls, "node-cert.pem");

    public string DesktopDefaults => Path.Combine(Root, "desktop.json");

    /// <summary>
    /// The desktop reads status.json here; users get read access only.
    /// </summary>
    public string Update => Path.Combine(Root, "update");

    public string Printer => Path.Combine(Root, "printer");

    /// <summary>The printer agent's pairing with this PC's server.</summary>
    public string PrinterPairing => Path.Combine(Printer, "pairing.json");

    /// <summary>This PC's enrollment in its shop.</summary>
    public string Pc => Path.Combine(Root, "pc");

    /// <summary>
    /// The desktop reads this file, and the pc folder is read-only to users.
    /// </summary>
    public string PcCredential => Path.Combine(Pc, "credential.protected");

    public string PcServerAddress => Path.Combine(Pc, "server-address.txt");

    public string PcShopName => Path.Combine(Pc, "shop-name.txt");

    public string PcDeclined => Path.Combine(Pc, "declined.json");

    public string PcJoinPending => Path.Combine(Pc, "join-pending.protected");

    /// <summary>The start of each database setup folder's name, beside the cluster so that a finished one moves
    /// into place.</summary>
    public string SetupStagingPrefix => Path.Combine(Root, "database-setup-");
}
