namespace VelraNor.NodeService.Core;

/// <summary>
/// The shop API's node init, run by setup: it writes node.env with the database URL it is given, and the node's
/// TLS key and certificate, where the data layout puts them.
/// </summary>
public static class NodeCommands
{
    public static ProcessSpec NodeInit(
        InstallLayout install,
        DataLayout data,
        string databaseUrl,
        IReadOnlyDictionary<string, string> environment)
    {
        // Keys are compared with ChildEnvironment.Names for this platform, so the five settings
        // below replace any entry of the same name inherited from the environment.
        var settings = new Dictionary<string, string>(environment, ChildEnvironment.Names(install.Windows))
        {
            ["NODE_ACTION"] = "init",
            ["DATABASE_URL"] = databaseUrl,
            ["NODE_ENV_FILE"] = data.NodeEnv,
            ["TLS_KEY_FILE"] = data.TlsKey,
            ["TLS_CERT_FILE"] = data.TlsCertificate,
        };
        return new ProcessSpec(install.NodeExe, [install.NodeInitEntry], install.Server, settings);
    }
}
