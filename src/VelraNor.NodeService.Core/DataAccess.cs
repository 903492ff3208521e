namespace VelraNor.NodeService.Core;

/// <summary>
/// The folders setup makes in the data folder and the access each grants. SYSTEM and the Administrators have full
/// control everywhere; each service account gets what it needs and no more, and the signed-in users read only what
/// the desktop reads.
/// </summary>
public static class DataAccess
{
    /// <summary>
    /// Well-known SIDs rather than account names, so the grants hold whatever language Windows is
    /// in.
    /// </summary>
    private const string LocalSystem = "S-1-5-18";
    private const string Administrators = "S-1-5-32-544";
    private const string Users = "S-1-5-32-545";

    private static readonly string NodeAccount = NodeNames.VirtualAccount(NodeNames.NodeService);
    private static readonly string DatabaseAccount = NodeNames.VirtualAccount(NodeNames.DatabaseService);
    private static readonly string PrinterAccount = NodeNames.VirtualAccount(NodeNames.PrinterService);
    private static readonly string FinderAccount = NodeNames.VirtualAccount(NodeNames.FinderService);

    /// <summary>Every folder of a server PC, the root first.</summary>
    public static IReadOnlyList<FolderAccess> Folders(DataLayout data) =>
    [
        Root(data),
        Strict(data.NodeSettings, Read(NodeAccount)),
        Strict(data.Tls, Read(NodeAccount)),
        Writable(data.Logs, NodeAccount),
        Writable(data.Media, NodeAccount),
        Writable(data.Backups, NodeAccount),
        Writable(data.Cache, NodeAccount),
        Writable(data.DatabaseLogs, DatabaseAccount),
        .. Shared(data),
    ];

    /// <summary>The folders of a PC that only sells, the root first.</summary>
    public static IReadOnlyList<FolderAccess> CashierFolders(DataLayout data) =>
        [Root(data), Writable(data.Logs, FinderAccount), .. Shared(data)];

    /// <summary>A database setup folder: the tools run with the installing user's access.</summary>
    public static FolderAccess Staging(string path, string installingUser) =>
        Strict(path, new FolderGrant(installingUser, Rights.FullControl, Scope.ThisFolderSubfoldersAndFiles));

    /// <summary>The cluster's files: the database service owns what is in them.</summary>
    public static FolderAccess Database(string path) =>
        Strict(path, new FolderGrant(DatabaseAccount, Rights.FullControl, Scope.ThisFolderSubfoldersAndFiles));

    /// <summary>
    /// Users may read the root and its files, but this grant does not reach the subfolders. The
    /// service accounts get the root folder alone and take their own access from each subfolder's
    /// grants.
    /// </summary>
    private static FolderAccess Root(DataLayout data) =>
        Strict(data.Root,
            new FolderGrant(Users, Rights.ReadAndExecute, Scope.ThisFolderAndFiles),
            new FolderGrant(NodeAccount, Rights.ReadAndExecute, Scope.ThisFolderOnly),
            new FolderGrant(DatabaseAccount, Rights.ReadAndExecute, Scope.ThisFolderOnly),
            new FolderGrant(PrinterAccount, Rights.ReadAndExecute, Scope.ThisFolderOnly),
            new FolderGrant(FinderAccount, Rights.ReadAndExecute, Scope.ThisFolderOnly));

    // The update status, the printer pairing and this PC's enrollment: written by setup, the updater and the
    // finder, which run as SYSTEM.
    private static IEnumerable<FolderAccess> Shared(DataLayout data) =>
    [
        Strict(data.Update, Read(Users)),
        Strict(data.Printer, Read(PrinterAccount)),
        Strict(data.Pc, Read(Users)),
    ];

    /// <summary>
    /// Unlike the root's grants, a read grant reaches every subfolder and file.
    /// </summary>
    private static FolderGrant Read(string account) =>
        new(account, Rights.ReadAndExecute, Scope.ThisFolderSubfoldersAndFiles);

    /// <summary>
    /// Only folders built here are flagged ServiceWritable; Strict ones never are.
    /// </summary>
    private static FolderAccess Writable(string path, string account) =>
        new(path, true, [.. Full(), new FolderGrant(account, Rights.Modify, Scope.ThisFolderSubfoldersAndFiles)]);

    private static FolderAccess Strict(string path, params FolderGrant[] grants) =>
        new(path, false, [.. Full(), .. grants]);

    /// <summary>
    /// Every folder's grants start with these two, so SYSTEM and the Administrators keep full
    /// control even where a service account may only read.
    /// </summary>
    private static FolderGrant[] Full() =>
    [
        new(LocalSystem, Rights.FullControl, Scope.ThisFolderSubfoldersAndFiles),
        new(Administrators, Rights.FullControl, Scope.ThisFolderSubfoldersAndFiles),
    ];
}
