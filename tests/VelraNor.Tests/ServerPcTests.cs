using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Mono.Unix.Native;
using VelraNor.NodeService.Core;

namespace VelraNor.Tests;

// Setup of a server PC and the service's run as BeldeToServer does them, as root, with Debian's PostgreSQL tools (run
// as the postgres account) and the server stand-in. The cluster listens on the fixed database port, so these run one
// at a time; the cluster is stopped at the end.
[Collection(nameof(Console))]
public sealed class ServerPcTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder, which Dispose removes after the cluster is stopped.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("beldeto-pc-").FullName;
    private readonly InstallLayout install;
    private readonly DataLayout data;
    private readonly LocalPlatform platform;
    private readonly TestLog log = new();

    public ServerPcTests()
    {
        // The postgres account reaches the cluster through these folders.
        Syscall.chmod(root, (FilePermissions)Convert.ToInt32("755", 8));
        install = new InstallLayout(root, Windows: false);
        data = new DataLayout(Path.Combine(root, "data"));
        platform = new LocalPlatform(install, data) { HostsFile = Path.Combine(root, "hosts") };
        var repository = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repository, "BeldeTo.slnx"))) repository = Path.GetDirectoryName(repository)!;
        // Uses the first node executable on PATH. First throws if there is none, so the fixture
        // fails before any test runs.
        var node = Environment.GetEnvironmentVariable("PATH")!.Split(':').Select(folder => Path.Combine(folder, "node")).First(File.Exists);
        Directory.CreateDirectory(install.NodeRuntime);
        Directory.CreateDirectory(Path.GetDirectoryName(install.PostgresBin)!);
        File.CreateSymbolicLink(install.NodeExe, node);
        // Links the PostgreSQL binaries of the greatest folder name under /usr/lib/postgresql.
        Directory.CreateSymbolicLink(install.PostgresBin, Directory.GetDirectories("/usr/lib/postgresql").Max() + "/bin");
        Directory.CreateSymbolicLink(install.Server, Path.Combine(repository, "stubs", "server"));
        File.WriteAllText(install.KindFile, "server\n");
        File.WriteAllText(platform.HostsFile, "127.0.0.1 localhost\n");
    }

    public void Dispose()
    {
        // postmaster.pid exists only while a server runs on the cluster, so tests that never
        // started one skip pg_ctl. Stopping comes before the delete so the server is not writing
        // into the folder being removed.
        if (File.Exists(Path.Combine(data.Database, "postmaster.pid")))
        {
            platform.Run(new ProcessSpec(install.Tool("pg_ctl"), DatabaseSetup.StopArguments(data.Database), root, LocalPlatform.Variables),
                null, TimeSpan.FromMinutes(1));
        }

        Directory.Delete(root, recursive: true);
    }

    private async Task<int> Command(params string[] args) => await Program.Command(args, install, data, platform, log);

    /// <summary>
    /// The one-second timeout keeps a failed probe short. Only the printed reply is compared.
    /// </summary>
    private async Task<string> HealthVerdict() =>
        (await NodeServiceProgramTests.Printed(() => Command("health", "--timeout-seconds", "1"))).Reply;

    /// <summary>
    /// Tests call this only after setup, when node.env holds the bundled password.
    /// </summary>
    private string Password() => NodeSettings.BundledDatabasePassword(NodeSettings.Parse(File.ReadAllText(data.NodeEnv)))!;

    // The node's API process, started by the supervisor.
    private int? Api()
    {
        foreach (var process in Process.GetProcessesByName("node"))
        {
            try
            {
                // Matching on the entry script in the command line skips unrelated node processes
                // on the machine.
                if (File.ReadAllText($"/proc/{process.Id}/cmdline").Contains(install.ServerEntry)) return process.Id;
            }
            catch (IOException)
            {
                // It ended meanwhile.
            }
        }

        return null;
    }

    private async Task<bool> Answers()
    {
        try
        {
            // The handler accepts only the certificate pinned to this node's key. Until that key
            // is served, the request fails and counts as not answering.
            using var client = new HttpClient(PinnedServerLink.Handler(KeyPin.OfPrivateKey(File.ReadAllText(data.TlsKey))));
            return (await client.GetFromJsonAsync<JsonElement>(NodeNames.LoopbackOrigin + "/health")).GetProperty("status").GetString() == "ok";
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    private static async Task Until(Func<Task<bool>> condition)
    {
        // Polls every 100 ms. After 600 tries, one minute, the assertion fails the test.
        for (var waited = 0; !await condition(); waited++)
        {
            Assert.True(waited < 600, "waited a minute");
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task Setup_makes_a_server_pc_with_its_database_and_a_second_run_changes_nothing()
    {
        Assert.Equal((int)SetupResult.Ready, await Command("setup"));

        Assert.True(File.Exists(data.DatabaseVersionFile));
        Assert.NotNull(Password());
        Assert.Equal(NodeSetup.DesktopDefaults(KeyPin.OfPrivateKey(File.ReadAllText(data.TlsKey))), File.ReadAllText(data.DesktopDefaults));
        Assert.NotNull(PrinterPairing.Secret(File.ReadAllText(data.PrinterPairing)));
        Assert.Contains("127.0.0.1 pos.internal", File.ReadAllText(platform.HostsFile));
        // Setup removes its temporary database-setup folders.
        Assert.Empty(Directory.GetDirectories(data.Root, "database-setup-*"));

        string[] files = [data.NodeEnv, data.TlsKey, data.DesktopDefaults, data.PrinterPairing, platform.HostsFile];
        // Contents and write times are both kept, so a second run that rewrites a file with
        // identical text still fails the comparison.
        var before = files.Select(file => (File.ReadAllText(file), File.GetLastWriteTimeUtc(file))).ToList();
        Assert.Equal((int)SetupResult.Ready, await Command("setup"));
        Assert.Equal(before, files.Select(file => (File.ReadAllText(file), File.GetLastWriteTimeUtc(file))));
    }

    [Fact]
    public async Task The_service_starts_the_database_migrates_keeps_the_api_up_and_stops_on_request()
    {
        Assert.Equal((int)SetupResult.Ready, await Command("setup"));
        using var stop = new CancellationTokenSource();
        // The task is awaited only after cancellation, once the supervised processes have been
        // checked.
        var running = Program.Supervisor(install, data, platform, log).RunAsync(stop.Token);

        await Until(Answers);
        Assert.Equal(NodeState.Running, File.ReadAllText(data.NodeStateFile).Trim());
        Assert.Contains(log.Lines, line => line == "The database service is stopped; starting it.");
        Assert.Contains(log.Lines, line => line.Contains("Applied migration 20261201000000_shop_store"));
        // The API process must be the only listener on its port.
        Assert.Equal([Api()!.Value], Health.Listeners(NodeNames.ApiPort));

        // Health finds the cluster's server running as the database service, and the node service installed but not
        // running, since the supervisor runs in this process.
        Directory.CreateDirectory(Path.GetDirectoryName(install.NodeServiceExe)!);
        // An empty file is enough for the node service to count as installed.
        File.WriteAllText(install.NodeServiceExe, "");
        Assert.Equal("""{"result":"NODE_NOT_RUNNING"}""", await HealthVerdict());

        // An API that exits is started again after the backoff.
        var first = Api()!.Value;
        Process.GetProcessById(first).Kill();
        // Waits for a different pid that also answers, so the killed process is not mistaken for
        // the restart.
        await Until(async () => Api() is { } again && again != first && await Answers());
        Assert.Contains(log.Lines, line => line.StartsWith("The shop API exited") && line.EndsWith("Restarting in 1 s."));

        var api = Api()!.Value;
        stop.Cancel();
        Assert.Equal(SupervisorExit.Stopped, await running);
        Assert.Contains(log.Lines, line => line == "api stopped (exit code 0).");
        // GetProcessById throws ArgumentException once the process is gone, which shows that
        // stopping also ended the API.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(api));

        // The database lost the migration's record, so applying it again fails against the table it made.
        var psql = new ProcessSpec(install.Tool("psql"), ["-X", DatabaseSetup.DatabaseUrl(Password()), "-c", "DELETE FROM _migrations"], root,
            LocalPlatform.Variables);
        Assert.True(platform.Run(psql, null, TimeSpan.FromMinutes(1)).Succeeded);
        // No cancellation is needed because a failed migration ends the run by itself.
        Assert.Equal(SupervisorExit.MigrationFailed, await Program.Supervisor(install, data, platform, log).RunAsync(CancellationToken.None));
        Assert.Equal("MIGRATION_FAILED 20261201000000_shop_store", File.ReadAllText(data.NodeStateFile).Trim());
        Assert.Equal("""{"result":"MIGRATION_FAILED"}""", await HealthVerdict());
    }

    [Fact]
    public async Task A_data_folder_another_account_made_is_moved_aside_when_empty_and_refused_with_a_database()
    {
        File.WriteAllText(install.KindFile, "cashier\n");
        Directory.CreateDirectory(data.Root);
        File.WriteAllText(Path.Combine(data.Root, "planted.txt"), "");
        // lchown gives the folder to another account without following links. The kind file is set
        // to cashier so no database is involved.
        Syscall.lchown(data.Root, 65534, 65534);

        Assert.Equal((int)SetupResult.Ready, await Command("setup"));
        Assert.Equal(NodeSetup.CashierDefaults, File.ReadAllText(data.DesktopDefaults));
        Assert.False(File.Exists(Path.Combine(data.Root, "planted.txt")));
        var aside = Assert.Single(Directory.GetDirectories(root, "data.untrusted-*"));
        Assert.True(File.Exists(Path.Combine(aside, "planted.txt")));

        Directory.CreateDirectory(data.Database);
        File.WriteAllText(data.DatabaseVersionFile, "15\n");
        // Setup recreated the root under its own owner, so it is handed away again, this time with
        // a database version present.
        Syscall.lchown(data.Root, 65534, 65534);
        Assert.Equal((int)SetupResult.DataUntrusted, await Command("setup"));
        Assert.True(File.Exists(data.DatabaseVersionFile));
        // Refusing leaves the folder in place, so the only aside folder is still the one from the
        // first run.
        Assert.Single(Directory.GetDirectories(root, "data.untrusted-*"));
    }

    [Fact]
    public async Task The_service_refuses_to_start_when_its_logs_folder_is_not_safe_or_it_is_not_set_up()
    {
        Directory.CreateDirectory(data.Logs);
        // The owner check runs before anything is written, so no node state file appears.
        Syscall.lchown(data.Logs, 65534, 65534);

        Assert.Equal(ServiceFailure.ExitCode, await Command("run"));
        Assert.Contains(log.Lines, line => line.StartsWith($"{data.Logs} is owned by uid 65534"));
        Assert.False(File.Exists(data.NodeStateFile));

        Syscall.lchown(data.Logs, 0, 0);
        var file = Path.Combine(data.Logs, "node-service.log");
        // Once the folder is safe, the file log is usable and receives the missing node.env error.
        Assert.Equal(ServiceFailure.ExitCode, await Program.Command(["run"], install, data, platform, new FileLog(file)));
        Assert.Contains("node.env is missing", File.ReadAllText(file));
    }
}
