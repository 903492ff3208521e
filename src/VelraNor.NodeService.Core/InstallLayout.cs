namespace VelraNor.NodeService.Core;

/// <summary>
/// The installed layout: the runtimes, the server and its Prisma files all resolve through this type, relative to
/// one installation root.
/// </summary>
public sealed record InstallLayout(string Root, bool Windows = true)
{
    /// <summary>The node service's executable.</summary>
    public string NodeServiceExe => Path.Combine(Root, "node", "BeldeToServer.exe");

    /// <summary>
    /// Resolved under Root itself, beside the node, runtime and server directories.
    /// </summary>
    public string KindFile => Path.Combine(Root, "kind.txt");

    /// <summary>
    /// Windows only picks the executable suffix here and in Tool. NodeServiceExe, SchemaEngine and
    /// QueryEngine keep Windows file names either way.
    /// </summary>
    public string NodeExe => Path.Combine(Root, "runtime", "node", Windows ? "node.exe" : "node");

    /// <summary>The packaged Node directory.</summary>
    public string NodeRuntime => Path.Combine(Root, "runtime", "node");

    public string PostgresBin => Path.Combine(Root, "runtime", "pgsql", "bin");

    /// <summary>The server's directory.</summary>
    public string Server => Path.Combine(Root, "server");

    public string ServerEntry => Path.Combine(Server, "dist", "index.js");

    /// <summary>The node initializer's entry, which runs the migrations.</summary>
    public string NodeInitEntry => Path.Combine(Server, "dist", "nodeInit.js");

    /// <summary>The protected administration entry: diagnostic migrate-status and migrate-resolve only.</summary>
    public string NodeAdminEntry => Path.Combine(Server, "dist", "nodeAdmin.js");

    public string PrismaCli => Path.Combine(Server, "node_modules", "prisma", "build", "index.js");

    public string PrismaSchema => Path.Combine(Server, "prisma", "schema.prisma");

    /// <summary>Prisma's schema engine.</summary>
    public string SchemaEngine => Path.Combine(Server, "node_modules", "@prisma", "engines", "schema-engine-windows.exe");

    /// <summary>The query engine Prisma's client binding loads.</summary>
    public string QueryEngine => Path.Combine(Server, "node_modules", ".prisma", "client", "query_engine-windows.dll.node");

    /// <summary>The POS web application served beside this node's API.</summary>
    public string WebApp => Path.Combine(Server, "web");

    /// <summary>
    /// On Windows, Tool("psql") gives Root\runtime\pgsql\bin\psql.exe.
    /// </summary>
    public string Tool(string name) => Path.Combine(PostgresBin, Windows ? name + ".exe" : name);

    /// <summary>
    /// Windows is left at its default of true.
    /// </summary>
    public static InstallLayout FromExecutable(string baseDirectory)
    {
        // The executable's directory lives directly under Root.
        return new InstallLayout(Path.GetFullPath(Path.Combine(baseDirectory, "..")));
    }
}
