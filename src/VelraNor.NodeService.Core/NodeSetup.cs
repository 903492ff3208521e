using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VelraNor.NodeService.Core;

/// <summary>
/// Prepares this PC's data folder. Run sets up a server PC with its own database; RunCashier sets
/// up a PC that only sells.
/// </summary>
public sealed class NodeSetup
{
    // The cashier client's whole setup for a PC that only sells: schemaVersion,
    // and no address.
    public const string CashierDefaults = """{"schemaVersion":1}""" + "\n";

    /// <summary>
    /// The number of times EnsureRoot inspects the root before giving up with DataFolderContested.
    /// </summary>
    public const int RootAttempts = 3;

    private readonly InstallLayout install;
    private readonly DataLayout data;
    private readonly ISetupPlatform platform;
    private readonly ILog log;
    /// <summary>
    /// Set when EnsureRoot made the root with its access already in place. SecureFolders then
    /// leaves the root alone.
    /// </summary>
    private bool rootCreated;

    public NodeSetup(InstallLayout install, DataLayout data, ISetupPlatform platform, ILog log)
    {
        this.install = install;
        this.data = data;
        this.platform = platform;
        this.log = log;
    }

    // The desktop client's defaults for a server PC: schema version, this PC's
    // server address and the key PIN, which the printer agent's pairing also
    // uses.
    public static string DesktopDefaults(string keyPin)
        => JsonSerializer.Serialize(new
               {
                   schemaVersion = 1,
                   server = NodeNames.Origin,
                   keyPin,
               },
               PrinterPairing.Plain)
           + "\n";

    /// <summary>
    /// LocalSystem or the built-in Administrators group. A null or unreadable owner is never
    /// trusted.
    /// </summary>
    public static bool TrustedOwner(string? sid) => sid == "S-1-5-18" ||
                                                   sid == "S-1-5-32-544";

    // An enrolled cashier PC keeps its server's address on disk: the address
    // file and the desktop defaults' server. The hosts entry is put back from
    // them only when both are valid; no enrollment on file leaves the hosts
    // entry as it is.
    private void RestoreHostsEntry()
    {
        try
        {
            // The credential file marks an enrolled PC. Without it, or without the address, the
            // hosts entry is not touched.
            if (!File.Exists(data.PcCredential)
                || !File.Exists(data.PcServerAddress))
            {
                return;
            }
            var address = File.ReadAllText(data.PcServerAddress).Trim();
            // A missing defaults file throws FileNotFoundException, an IOException caught below. A
            // non-string server value makes GetString throw InvalidOperationException, which is
            // also caught.
            using var defaults = JsonDocument.Parse(File.ReadAllText(data.DesktopDefaults));
            // Both parts must hold up (a LAN IP and a shop origin) before the hosts file is
            // written.
            if (!System.Net.IPAddress.TryParse(address, out var ip)
                || !PcJoin.IsLanAddress(ip)
                || defaults.RootElement.TryGetProperty("server", out var server) is false
                   || server.GetString() is not { } origin
                   || !PcJoin.IsShopOrigin(origin))
            {
                log.Write("This PC's enrollment does not say where its server is: the hosts entry was left as it is.");
                return;
            }
            HostsFile.Set(platform.HostsFile, NodeNames.ShopName, address);
            log.Write("Put back this PC's hosts entry for its server.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
            or InvalidOperationException)
        {
            log.Write($"Could not put back this PC's hosts entry ({ex.GetType().Name}: {ex.Message}).");
        }
    }

    public SetupResult RunCashier()
    {
        if (!File.Exists(install.KindFile))
        {
            log.Write($"Missing program file: {install.KindFile}");
            return SetupResult.MissingFiles;
        }
        try
        {
            // The root must be trusted before its folders are secured, and both must be done
            // before anything is written in them.
            if (EnsureRoot() is { } cashierRootFailure)
            {
                return cashierRootFailure;
            }
            if (SecureFolders(DataAccess.CashierFolders(data)) is { } cashierWriteFailure)
            {
                return cashierWriteFailure;
            }
            FoldersSecured?.Invoke();
            // An existing defaults file is kept, because it may hold an enrolled server. Only its
            // ownership is renewed.
            if (!File.Exists(data.DesktopDefaults))
            {
                WriteDesktopDefaults(CashierDefaults);
            }
            platform.OwnByAdministrators(data.DesktopDefaults);
            platform.OwnByAdministrators(install.KindFile);
            RestoreHostsEntry();
            log.Write("This is a cashier PC: nothing else to set up.");
            return SetupResult.Ready;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SystemException)
        {
            log.Write($"Could not prepare the data folders ({ex.GetType().Name}: {ex.Message}).");
            return SetupResult.AccessFailed;
        }
    }

    // Called once the data folders are secured.
    public System.Action? FoldersSecured { get; init; }

    /// <summary>
    /// This clock is used only for the timestamp in the name of a root that is moved aside.
    /// </summary>
    public System.Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.Now;

    public SetupResult Run()
    {
        // Program files before the data folder: every check that can only
        // fail for a broken install folder runs before setup makes anything
        // on this PC.
        foreach (var path in new[] { install.NodeExe, install.NodeInitEntry,
                     install.Tool("initdb"), install.Tool("pg_ctl"), install.Tool("psql"),
                     install.KindFile })
        {
            // The first missing file stops setup, before anything is created on this PC.
            if (!File.Exists(path))
            {
                log.Write($"Missing program file: {path}");
                return SetupResult.MissingFiles;
            }
        }

        try
        {
            if (EnsureRoot() is { } rootFailure)
            {
                return rootFailure;
            }
            if (SecureFolders(DataAccess.Folders(data)) is { } writableFailure)
            {
                return writableFailure;
            }
            FoldersSecured?.Invoke();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SystemException)
        {
            log.Write($"Could not prepare the data folders ({ex.GetType().Name}: {ex.Message}).");
            return SetupResult.AccessFailed;
        }

        // This step is outside the try above, so its IO exceptions are not turned into
        // AccessFailed here.
        var prepared = PrepareNode();
        if (prepared is not SetupResult.Ready)
        {
            return prepared;
        }

        try
        {
            // These files exist only after PrepareNode returned Ready: either a finished database
            // or one just created.
            foreach (var owned in new[] { data.TlsKey, data.TlsCertificate, install.KindFile })
            {
                platform.OwnByAdministrators(owned);
            }
            // Written every time: the desktop defaults carry the key PIN of
            // this PC's TLS key.
            var keyPin = KeyPin.OfPrivateKey(File.ReadAllText(data.TlsKey));
            WriteDesktopDefaults(DesktopDefaults(keyPin));
            // The printer agent's pairing secret, tied to the same key PIN.
            WritePrinterPairing(keyPin);
            // The fixed name that the desktop defaults' server value points
            // at, always this PC's own loopback address. A cashier PC
            // (RunCashier) gets its server's address instead.
            HostsFile.Set(platform.HostsFile, NodeNames.ShopName, NodeNames.Loopback);
            return SetupResult.Ready;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SystemException)
        {
            log.Write($"Could not write this PC's server address ({ex.GetType().Name}: {ex.Message}).");
            return SetupResult.AccessFailed;
        }
    }

    private SetupResult PrepareNode()
    {
        // The outcome depends on two facts. With a database: ready, older install, or missing
        // settings. Without one: create it with a new password, or with node.env's password.
        var settingsExist = File.Exists(data.NodeEnv);
        if (settingsExist)
        {
            // node.env is taken back before any branch reads it.
            platform.OwnByAdministrators(data.NodeEnv);
        }

        // The version file marks a finished database. The database folder on its own does not.
        if (File.Exists(data.DatabaseVersionFile))
        {
            // A database folder exists, so any staging folder is from an
            // earlier setup and stale. A leftover that will not go stops the
            // run.
            if (!RemoveStaging())
            {
                return SetupResult.TemporaryServerRunning;
            }
            // Every current build writes the TLS key with its database, so
            // its absence means a build from before the shop network.
            if (settingsExist && !File.Exists(data.TlsKey))
            {
                // The older-install check comes before the ready check, so an old layout is never
                // reported as ready.
                return OlderInstall();
            }
            if (settingsExist)
            {
                log.Write("The database and node settings exist; nothing to set up.");
                return SetupResult.Ready;
            }
            log.Write("A database exists but node.env is missing, so its password is unknown. Nothing was changed; keep the data folder and contact support.");
            return SetupResult.SettingsMissing;
        }

        if (Directory.Exists(data.Database))
        {
            // Files without the version file mean an unfinished or foreign cluster. It is kept,
            // never deleted.
            if (Directory.EnumerateFileSystemEntries(data.Database).Any())
            {
                log.Write("The database folder holds files but no finished database. Nothing was changed; keep the data folder and contact support.");
                return SetupResult.DatabaseFolderInUse;
            }
            // An empty folder is removed because Directory.Move in CreateDatabase needs the
            // destination to be absent.
            Directory.Delete(data.Database);
        }

        string password;
        if (settingsExist)
        {
            // Only a URL for the bundled role, database, host and port yields a password. Anything
            // else means node.env serves another database.
            var found = NodeSettings.BundledDatabasePassword(NodeSettings.Parse(File.ReadAllText(data.NodeEnv)));
            if (found is null)
            {
                log.Write("node.env points at another database, so no local database was created.");
                return SetupResult.SettingsElsewhere;
            }
            if (!File.Exists(data.TlsKey))
            {
                // The same older-install rule applies when settings exist without a database.
                return OlderInstall();
            }
            log.Write("node.env exists without a database: creating the database with its password.");
            password = found;
        }
        else
        {
            password = DatabaseSetup.NewPassword();
        }
        // settingsExist tells CreateDatabase whether to skip node init and keep the node.env
        // already there.
        return CreateDatabase(password, settingsExist);
    }

    private SetupResult OlderInstall()
    {
        log.Write("This PC has a build from before the shop network: its settings have no key. Nothing was changed. Clear the PC with Clear-BeldeTo.ps1 and install again.");
        return SetupResult.OlderInstall;
    }

    // The data folder must be trusted before anything in it may be used:
    // owned by Administrators or LocalSystem, and not a link. A missing
    // folder is created with its access in place. A found folder that is
    // untrusted and holds no database is moved aside and a new one made; one
    // that holds a database is left untouched and named for the repair.
    // Another account making the folder again while setup makes it is retried
    // up to RootAttempts times.
    private SetupResult? EnsureRoot()
    {
        // The first entry of DataAccess.Folders is the root's access. SecureFolders recognises the
        // root by path.
        var folder = DataAccess.Folders(data)[0];
        for (var attempt = 1; attempt <= RootAttempts; attempt++)
        {
            var facts = platform.Inspect(data.Root);
            if (!facts.Exists)
            {
                // Any result other than Created means something appeared in between, so the loop
                // inspects the root again.
                if (platform.Create(folder) is FolderCreation.Created)
                {
                    rootCreated = true;
                    return null;
                }
                log.Write("The data folder appeared while setup was making it; looking at it again.");
                continue;
            }
            var findings = UntrustedStrictPaths(facts);
            if (findings.Count == 0)
            {
                return null;
            }

            // A folder that is not a link and holds a database is one this
            // PC ran on: it is named with its owners and never moved,
            // replaced or given a new database.
            if (!facts.IsLink && facts.IsDirectory
                && platform.Inspect(data.DatabaseVersionFile).Exists)
            {
                log.Write($"The data folder holds a database, but another account owns or links {string.Join(", ", findings)}. Nothing was used or changed; keep the data folder and contact support.");
                return SetupResult.DataUntrusted;
            }
            // The name takes the form <root>.untrusted-yyyyMMddHHmmss-xxxx. Its four hex digits
            // come from two random bytes, so two moves in the same second seldom collide.
            var aside = $"{data.Root}.untrusted-{Now().ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}-"
                      + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(2));
            try
            {
                platform.Move(data.Root, aside);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log.Write($"The data folder was made by another account ({string.Join(", ", findings)}) and another program holds it open, so it cannot be moved aside ({ex.GetType().Name}). Nothing was used. Restart the PC, then run setup again; if it happens again, contact support.");
                return SetupResult.DataFolderLocked;
            }
            // No return follows, so the next attempt finds the root gone and creates it.
            log.Write($"The data folder was made by another account ({string.Join(", ", findings)}). It held no database and was moved to {aside}; a new one is made.");
        }
        // Reached only when every attempt found the root missing but could not create it, or moved
        // it aside.
        log.Write($"Another account kept making the data folder again while setup was making it ({RootAttempts} times). Nothing was used. Contact support.");
        return SetupResult.DataFolderContested;
    }

    // Any strict path - the root or one of its listed children - whose entry
    // is a link or not owned by a trusted account. An untrusted root is named
    // alone.
    private List<string> UntrustedStrictPaths(PathFacts root)
    {
        // A root that fails is reported alone; its children are not inspected.
        if (root.IsLink || !root.IsDirectory || !TrustedOwner(root.OwnerSid))
        {
            return [data.Root];
        }
        // Children that do not exist are not findings. Only an existing link or an existing entry
        // with an untrusted owner counts.
        return new[]
        {
            data.Database, data.NodeSettings, data.NodeEnv, data.Tls, data.TlsKey,
            data.TlsCertificate, data.DesktopDefaults, data.Update, data.Printer,
            data.PrinterPairing, data.Pc, data.PcCredential,
        }.Where(path =>
            platform.Inspect(path) is { Exists: true } found &&
            (found.IsLink || !TrustedOwner(found.OwnerSid)))
         .ToList();
    }

    private SetupResult? SecureFolders(IReadOnlyList<FolderAccess> folders)
    {
        foreach (var folder in folders)
        {
            // The root's access was set when EnsureRoot created it, so Secure runs here only for a
            // root that was found.
            if (folder.Path == data.Root)
            {
                if (!rootCreated)
                {
                    platform.Secure(folder);
                }
                continue;
            }
            var facts = platform.Inspect(folder.Path);
            if (!facts.Exists)
            {
                // If the folder could not be created because it appeared in the meantime, its
                // fresh facts go through the same trust checks as a folder that was found.
                if (platform.Create(folder) is not FolderCreation.Created)
                {
                    facts = platform.Inspect(folder.Path);
                }
                else
                {
                    continue;
                }
            }
            if (!facts.IsLink && facts.IsDirectory && TrustedOwner(facts.OwnerSid))
            {
                platform.Secure(folder);
                continue;
            }
            // A folder the service does not write to is never repaired. Setup stops with
            // DataUntrusted.
            if (!folder.ServiceWritable)
            {
                log.Write($"{folder.Path} is {Describe(facts)}. Nothing was used or changed; keep the data folder and contact support.");
                return SetupResult.DataUntrusted;
            }
            // Only a link, a file or an empty folder is replaced; a folder
            // with files is kept and secured over its files. A folder that
            // appears again while it is being replaced ends setup.
            var replace = facts.IsLink
                          || !facts.IsDirectory
                          || !Directory.EnumerateFileSystemEntries(folder.Path).Any();
            if (replace)
            {
                log.Write($"Repairing {folder.Path}: it was {Describe(facts)}{(facts.IsLink || !facts.IsDirectory ? "" : " and empty")}; it is replaced by a new empty folder (what a link pointed to is untouched).");
                if (facts.IsLink)
                {
                    platform.RemoveLink(folder.Path);
                }
                else if (!facts.IsDirectory)
                {
                    File.Delete(folder.Path);
                }
                else
                {
                    // The delete is non-recursive, so a file added since the emptiness check makes
                    // it throw instead of being deleted.
                    Directory.Delete(folder.Path, recursive: false);
                }
                // Create returns Created only for a folder it made itself, so anything else means
                // the path was taken again.
                if (platform.Create(folder) is FolderCreation.Created)
                {
                    continue;
                }
                log.Write($"{folder.Path} appeared again while setup was making it. Contact support.");
                return SetupResult.DataFolderContested;
            }
            log.Write($"Repairing {folder.Path}: it was {Describe(facts)}; setup takes it back and keeps what is in it.");
            platform.Secure(folder);
        }
        return null;
    }

    private static string Describe(PathFacts facts)
        => facts.IsLink
            ? "a link"
            : facts.IsDirectory
                ? $"owned by {facts.OwnerSid ?? "an unreadable owner"}"
                : "a file, not a folder";

    private SetupResult CreateDatabase(string password, bool settingsExist)
    {
        if (!RemoveStaging())
        {
            return SetupResult.TemporaryServerRunning;
        }
        // The staging name is the prefix plus 16 hex digits from 8 random bytes. RemoveStaging
        // finds every such folder by that prefix.
        var staging = data.SetupStagingPrefix + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        var stagingData = Path.Combine(staging, "data");
        var passwordFile = Path.Combine(staging, "superuser.pw");
        var superuserPassword = DatabaseSetup.NewPassword();
        var environment = ChildEnvironment.Build(platform.Environment, install.NodeRuntime, install.Windows);
        // A folder with this name already existing is treated as failure, never reused.
        if (platform.Create(DataAccess.Staging(staging, platform.InstallingUser)) is not FolderCreation.Created)
        {
            log.Write("A database setup folder with the same random name already exists. Run setup again.");
            return SetupResult.AccessFailed;
        }

        log.Write("Creating the database (initdb).");
        // The superuser password reaches initdb only through this file, which is deleted straight
        // after initdb, before its result is checked.
        File.WriteAllText(passwordFile, superuserPassword + "\n", new UTF8Encoding(false));
        var result = platform.Run(new ProcessSpec(
            install.Tool("initdb"),
            DatabaseSetup.InitdbArguments(stagingData, passwordFile, data.DatabaseLogs, install.Windows),
            staging, environment), input: null, TimeSpan.FromMinutes(10));
        File.Delete(passwordFile);
        if (!result.Succeeded)
        {
            Failed("initdb", result);
            return SetupResult.DatabaseInitFailed;
        }

        // This overwrites the pg_hba.conf that initdb wrote, before the server is started for the
        // first time.
        File.WriteAllText(Path.Combine(stagingData, "pg_hba.conf"), """
            # BeldeTo: the database listens on 127.0.0.1 only and every login needs a SCRAM password.
            # TYPE  DATABASE  USER  ADDRESS       METHOD
            host    all       all   127.0.0.1/32  scram-sha-256

            """, new UTF8Encoding(false));

        var pgCtl = install.Tool("pg_ctl");
        var serverLog = Path.Combine(staging, "server.log");
        var started = platform.Run(new ProcessSpec(pgCtl,
            DatabaseSetup.TemporaryStartArguments(stagingData, serverLog), staging, environment),
            input: null, TimeSpan.FromMinutes(3));
        if (!started.Succeeded)
        {
            Failed("the temporary database server (is another program using port 47801?)", started);
            CopyServerLog(serverLog);
            // A failed start may leave a server behind; say whether it did.
            var stopped = platform.Run(new ProcessSpec(pgCtl,
                DatabaseSetup.StopArguments(stagingData), staging, environment),
                input: null, TimeSpan.FromMinutes(3));
            if (LeftRunning(stagingData, stopped))
            {
                return SetupResult.TemporaryServerRunning;
            }
            return SetupResult.DatabaseStartFailed;
        }

        // The temporary server is stopped and checked for being left running
        // in every outcome.
        ToolResult provisioned;
        ToolResult stopResult;
        try
        {
            log.Write("Creating the application role and database.");
            var psqlEnvironment = new Dictionary<string, string>(environment, ChildEnvironment.Names(install.Windows))
            {
                ["PGPASSWORD"] = superuserPassword,
                ["PGCONNECT_TIMEOUT"] = "10",
                ["PGCLIENTENCODING"] = "UTF8",
            };
            provisioned = platform.Run(new ProcessSpec(
                install.Tool("psql"), DatabaseSetup.PsqlArguments(), staging, psqlEnvironment),
                DatabaseSetup.ProvisioningSql(DatabaseSetup.ScramVerifier(password)),
                TimeSpan.FromMinutes(2));
        }
        finally
        {
            stopResult = platform.Run(new ProcessSpec(pgCtl,
                DatabaseSetup.StopArguments(stagingData), staging, environment),
                input: null, TimeSpan.FromMinutes(3));
            if (!stopResult.Succeeded)
            {
                Failed("stopping the temporary database server", stopResult);
            }
            CopyServerLog(serverLog);
        }
        // A server still running is reported before the provisioning result, because the staging
        // folder cannot be cleaned while it runs.
        if (LeftRunning(stagingData, stopResult))
        {
            log.Write("The temporary database server is still running. Restart the PC, then run setup again; nothing is lost.");
            return SetupResult.TemporaryServerRunning;
        }
        if (!provisioned.Succeeded)
        {
            Failed("creating the role and database", provisioned);
            return SetupResult.ProvisioningFailed;
        }

        // The new database's files get the database folder's access before
        // they are put in place.
        platform.Secure(DataAccess.Database(stagingData));

        // When node.env existed, the password was read from it, so node init is skipped and the
        // file is left as it is.
        if (!settingsExist)
        {
            log.Write("Writing node.env (shop API node init).");
            var init = platform.Run(NodeCommands.NodeInit(install, data,
                DatabaseSetup.DatabaseUrl(password), environment),
                input: null, TimeSpan.FromMinutes(2));
            if (!init.Succeeded)
            {
                Failed("the shop API's node init", init);
                return SetupResult.NodeSettingsFailed;
            }
        }

        // The database is only put in place once its files and an initialized
        // node.env agree.
        if (!File.Exists(data.NodeEnv)
            || NodeSettings.BundledDatabasePassword(
                NodeSettings.Parse(File.ReadAllText(data.NodeEnv))) != password)
        {
            log.Write("node.env does not hold the new database's password; the database was not put in place.");
            return SetupResult.NodeSettingsFailed;
        }
        platform.OwnByAdministrators(data.NodeEnv);
        // Directory.Move needs data.Database to be absent, which PrepareNode made sure of.
        Directory.Move(stagingData, data.Database);
        // Only the server log and the initdb leftovers remain by now; the password file was
        // deleted earlier.
        Directory.Delete(staging, recursive: true);
        log.Write("The database and node settings are ready.");
        return SetupResult.Ready;
    }

    /// <summary>
    /// Both conditions are needed. A successful stop, or a failed stop with no pid file, both count
    /// as not running.
    /// </summary>
    private static bool LeftRunning(string cluster, ToolResult stop)
    {
        // pg_ctl stop that fails but leaves the cluster's pid file behind left
        // the server running: removing such a staging folder would strand it
        // on its port for the next install to fail against.
        return !stop.Succeeded
            && File.Exists(Path.Combine(cluster, "postmaster.pid"));
    }

    private void WriteDesktopDefaults(string content)
    {
        var path = data.DesktopDefaults;
        // Unchanged content is not rewritten. A new file is written beside the old one and moved
        // over it, so a reader never sees a half-written file.
        if (!File.Exists(path) || File.ReadAllText(path) != content)
        {
            File.WriteAllText(path + ".new", content, new UTF8Encoding(false));
            File.Move(path + ".new", path, overwrite: true);
        }
        platform.OwnByAdministrators(path);
    }

    // Keeps an existing pairing secret and rewrites the file only when its
    // content differs from what the secret and this key PIN give.
    private void WritePrinterPairing(string keyPin)
    {
        var path = data.PrinterPairing;
        // A file with no readable secret gets a new one. An existing secret is kept, so a paired
        // agent stays paired across runs.
        var existing = File.Exists(path) ? PrinterPairing.Secret(File.ReadAllText(path)) : null;
        var desired = PrinterPairing.Content(
            existing ?? PrinterPairing.NewSecret(), keyPin, pcId: null);
        // The file is read a second time only when a secret was found, to compare it with the
        // desired content.
        if (existing is null || File.ReadAllText(path) != desired)
        {
            if (existing is null)
            {
                log.Write("Writing the printer agent's pairing secret.");
            }
            File.WriteAllText(path + ".new", desired, new UTF8Encoding(false));
            File.Move(path + ".new", path, overwrite: true);
        }
        platform.OwnByAdministrators(path);
    }

    // True when setup may carry on; false (after saying why) when a staging
    // folder could not be removed.
    private bool RemoveStaging()
    {
        // Staging folders are siblings named by the prefix file name, and the pattern prefix*
        // matches every one of them.
        var parent = Path.GetDirectoryName(data.SetupStagingPrefix)!;
        var prefix = Path.GetFileName(data.SetupStagingPrefix);
        foreach (var folder in Directory.EnumerateDirectories(parent, prefix + "*"))
        {
            log.Write($"Removing an unfinished database setup folder: {Path.GetFileName(folder)}");
            try
            {
                // The first folder that will not go stops the loop, so later folders are left for
                // the next run.
                Directory.Delete(folder, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The common cause: a temporary server from an earlier setup is
                // still running.
                log.Write($"It could not be removed ({ex.GetType().Name}): the temporary database server of an earlier setup may still be running. Restart the PC, then run setup again; nothing is lost.");
                return false;
            }
        }
        return true;
    }

    private void CopyServerLog(string serverLog)
    {
        if (!File.Exists(serverLog))
        {
            return;
        }
        // Only the last 200 lines of the server log are copied into the setup log.
        foreach (var line in File.ReadAllLines(serverLog).TakeLast(200))
        {
            log.Write($"database: {line}");
        }
    }

    private void Failed(string step, ToolResult result)
    {
        log.Write($"Failed: {step} (exit code {result.ExitCode}).");
        // Only the last 40 non-empty lines are logged. The '\r' of CRLF output is trimmed.
        foreach (var line in result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries).TakeLast(40))
        {
            log.Write($"  {line.TrimEnd('\r')}");
        }
    }
}
