/*
 * Unit-tests the node service's helpers without starting processes or real services. Covered are
 * admin-script calls, hosts file edits, health evaluation, port ownership and TCP table parsing,
 * migration command filtering, reparse buffers, service folder checks and node settings. Script
 * returns a Runner that records each ProcessSpec with its stdin and replies with a fixed exit code
 * and output. Tests can therefore check both what would be run and how the reply is read. Byte
 * buffers for the table and reparse parsers are built by hand in little-endian order, and each
 * test's temp folder is deleted by Dispose.
 */
using System.Buffers.Binary;
using System.Text;
using VelraNor.Desktop.Core;
using VelraNor.NodeService.Core;

namespace VelraNor.Tests;

public sealed class NodeServiceTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("node-").FullName;
    /// <summary>
    /// The install root is fixed and never created; the admin-script tests only compare paths built
    /// from it.
    /// </summary>
    private readonly InstallLayout install = new("/opt/beldeto", Windows: false);
    private readonly DataLayout data;
    /// <summary>
    /// The environment handed to the admin script; the test below checks that PATH is passed
    /// through.
    /// </summary>
    private readonly Dictionary<string, string> environment = new() { ["PATH"] = "/usr/bin", ["http_proxy"] = "", ["HTTP_PROXY"] = "" };
    private readonly List<(ProcessSpec Spec, string Input)> runs = [];

    public NodeServiceTests() => data = new DataLayout(folder);

    public void Dispose() => Directory.Delete(folder, recursive: true);

    /// <summary>
    /// The Runner's third argument is ignored; every call is appended to runs before the fixed
    /// reply is returned.
    /// </summary>
    private Runner Script(int exitCode, string output = "") => (spec, input, _) =>
    {
        runs.Add((spec, input));
        return (exitCode, output);
    };

    [Fact]
    public void The_shop_pcs_are_listed_and_removed_through_the_admin_script()
    {
        var listed = ShopPcs.List(install, data, environment, Script(0,
            """{"pcs":[{"id":"pc-1","name":"Till 1","lastSeenAt":"2026-12-10T09:00:00Z"},{"id":"pc-2","name":"Till 2"}]}"""));
        var (spec, _) = Assert.Single(runs);
        // The script runs node from the install's runtime with the server folder as working
        // directory. It loads the node env file and the admin entry, and NODE_ACTION chooses the
        // action.
        Assert.Equal(("/opt/beldeto/runtime/node/node", "/opt/beldeto/server"), (spec.File, spec.WorkingDirectory));
        Assert.Equal(["--env-file=" + data.NodeEnv, install.NodeAdminEntry], spec.Arguments);
        Assert.Equal(("pcs", "/usr/bin"), (spec.Environment["NODE_ACTION"], spec.Environment["PATH"]));

        var reply = RemovePc.Parse(listed.Json);
        Assert.True(listed.Succeeded);
        Assert.Equal(["pc-1", "pc-2"], reply.Pcs.Select(pc => pc.Id));
        // An entry without lastSeenAt still parses; only the first PC's time is checked.
        Assert.Equal(new DateTimeOffset(2026, 12, 10, 9, 0, 0, TimeSpan.Zero), reply.Pcs[0].LastSeen);

        // A leading BOM and a trailing newline are stripped from the id before it goes into PC_ID.
        var removed = ShopPcs.Remove(install, data, environment, "\uFEFFpc-2\n", Script(0));
        Assert.Equal((ShopPcs.Removed, "pc-2"), (removed.Result, runs[^1].Spec.Environment["PC_ID"]));
        // Exit code 4 reads as PC_NOT_FOUND and exit code 3 as not set up, while a pcs entry
        // without fields fails the listing even with exit code 0.
        Assert.Equal("PC_NOT_FOUND", RemovePc.Parse(ShopPcs.Remove(install, data, environment, "pc-9", Script(4)).Json).Result);
        Assert.Equal(ShellString.RemovePcNotSetUp,
            RemovePc.Problem(ShopPcs.List(install, data, environment, Script(3)).Result));
        Assert.Equal(ShopPcs.Failed, ShopPcs.List(install, data, environment, Script(0, "{\"pcs\":[{}]}")).Result);

        var count = runs.Count;
        // An id holding a space and a semicolon is refused before any run, which the unchanged
        // count of runs proves.
        Assert.Equal(ShopPcs.Failed, ShopPcs.Remove(install, data, environment, "pc 2; rm", Script(0)).Result);
        Assert.Equal(count, runs.Count);
    }

    [Fact]
    public void An_owner_password_is_set_through_the_admin_script_input()
    {
        var owners = OwnerReset.Parse(OwnerPassword.List(install, data, environment,
            Script(0, """{"owners":[{"username":"amina","name":"Amina"}]}""")).Json);
        Assert.Equal(("OK", "owners"), (owners.Result, runs[^1].Spec.Environment["NODE_ACTION"]));
        Assert.Equal([new OwnerChoice("amina", "Amina")], owners.Owners);

        var set = OwnerPassword.Set(install, data, environment, OwnerReset.Request("amina", "new pass"), Script(0));
        Assert.Equal("PASSWORD_SET", OwnerReset.Parse(set.Json).Result);
        // The owner and password reach the script as stdin, one per line, and never through an
        // environment variable.
        Assert.Equal(("owner-password", "amina\nnew pass\n"), (runs[^1].Spec.Environment["NODE_ACTION"], runs[^1].Input));
        Assert.DoesNotContain(runs[^1].Spec.Environment.Values, value => value.Contains("new pass"));

        // Exit code 5 maps to a too-short password and exit code 4 to an unknown owner.
        Assert.Equal(ShellString.PasswordTooShort, OwnerReset.Problem(
            OwnerPassword.Set(install, data, environment, "amina\nabc\n", Script(5)).Result));
        Assert.Equal(ShellString.ResetOwnerNotFound, OwnerReset.Problem(
            OwnerPassword.Set(install, data, environment, "nobody\nsecret\n", Script(4)).Result));
        var count = runs.Count;
        // Input without a password line is refused as PASSWORD_INVALID without running the script.
        Assert.Equal("PASSWORD_INVALID", OwnerPassword.Set(install, data, environment, "amina\n", Script(0)).Result);
        Assert.Equal(count, runs.Count);
    }

    [Fact]
    public void The_hosts_entry_is_bound_and_removed_without_touching_other_names()
    {
        var hosts = Path.Combine(folder, "hosts");
        // The existing line binds pos.internal together with another name and carries a trailing
        // comment.
        File.WriteAllText(hosts, "127.0.0.1 localhost\r\n10.0.0.5 pos.internal files # office\r\n");

        Assert.True(HostsFile.Set(hosts, "pos.internal", "192.168.1.20"));
        // Set takes pos.internal out of the shared line, keeping files and the comment, and
        // appends its own tagged line, keeping CRLF endings.
        Assert.Equal("127.0.0.1 localhost\r\n10.0.0.5 files # office\r\n192.168.1.20 pos.internal # BeldeTo\r\n",
            File.ReadAllText(hosts));
        // The name lookup ignores case.
        Assert.Equal("192.168.1.20", HostsFile.Address(File.ReadAllText(hosts), "POS.internal"));
        // A second Set with the same address changes nothing and returns false.
        Assert.False(HostsFile.Set(hosts, "pos.internal", "192.168.1.20"));

        HostsFile.Remove(hosts, "pos.internal");
        Assert.Equal("127.0.0.1 localhost\r\n10.0.0.5 files # office\r\n", File.ReadAllText(hosts));
        Assert.Null(HostsFile.Address(File.ReadAllText(hosts), "pos.internal"));
        // Without works on text and drops an untagged line for the name as well.
        Assert.Equal("a\n", HostsFile.Without("a\n1.2.3.4 pos.internal\n", "pos.internal"));

        File.WriteAllText(hosts, "10.0.0.5 pos.internal files\r\n127.0.0.1 localhost\r\n");
        // An untagged line that already binds the name to the wanted address counts as set, and
        // the file is left as it was.
        Assert.False(HostsFile.Set(hosts, "pos.internal", "10.0.0.5"));
        Assert.Equal("10.0.0.5 pos.internal files\r\n127.0.0.1 localhost\r\n", File.ReadAllText(hosts));

        // A file starting with a UTF-8 byte order mark keeps the mark and its first line after Set
        // rewrites it.
        byte[] marked = [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("# Café\r\n")];
        File.WriteAllBytes(hosts, marked);
        HostsFile.Set(hosts, "pos.internal", "10.0.0.5");
        Assert.Equal(marked, File.ReadAllBytes(hosts)[..marked.Length]);
    }

    private static readonly string DatabaseCommand = "\"C:\\BeldeTo\\pg_ctl.exe\" runservice";
    private static readonly string NodeCommand = "\"C:\\BeldeTo\\node\\BeldeToServer.exe\" run";

    /// <summary>
    /// Healthy defaults: running, with the expected command and the service's virtual account;
    /// callers override one fact at a time.
    /// </summary>
    private static ServiceObservation Database(ServiceState state = ServiceState.Running, string? account = null) =>
        new(state, DatabaseCommand, account ?? NodeNames.VirtualAccount(NodeNames.DatabaseService));

    private static ServiceObservation Node(ServiceState state = ServiceState.Running) =>
        new(state, NodeCommand + " ", NodeNames.VirtualAccount(NodeNames.NodeService));

    [Fact]
    public void Health_names_the_first_problem_of_the_installed_system()
    {
        // answered and owned default to a healthy API; state is the node's reported state text,
        // null by default.
        string Evaluate(ServiceObservation database, ServiceObservation node, bool answered = true, bool owned = true,
            string? state = null) => HealthCheck.Evaluate(database, node, answered, owned, DatabaseCommand, NodeCommand, state);

        Assert.Equal(HealthCheck.Healthy, Evaluate(Database(), Node()));
        // The order the cases show: a port owned by others comes before readiness, and a missing
        // database is reported even when node is missing too. A wrong account is a
        // misconfiguration. A stopped, silent node is NODE_NOT_RUNNING unless its state names a
        // failed migration, and a stopped database outranks that state. A failed-migration state
        // is ignored while the API answers, and a restore in progress outranks a missing database.
        Assert.Equal("API_PORT_TAKEN", Evaluate(Database(), Node(), owned: false));
        Assert.Equal("API_NOT_READY", Evaluate(Database(), Node(), answered: false));
        Assert.Equal("DATABASE_MISSING", Evaluate(Database(ServiceState.Missing), Node(ServiceState.Missing)));
        Assert.Equal("DATABASE_MISCONFIGURED", Evaluate(Database(account: "LocalSystem"), Node()));
        Assert.Equal("NODE_NOT_RUNNING", Evaluate(Database(), Node(ServiceState.Stopped), answered: false));
        Assert.Equal("MIGRATION_FAILED", Evaluate(Database(), Node(ServiceState.Stopped), false, state: "MIGRATION_FAILED 20260101_init"));
        Assert.Equal("DATABASE_NOT_RUNNING", Evaluate(Database(ServiceState.Stopped), Node(ServiceState.Stopped), false, state: "MIGRATION_FAILED"));
        Assert.Equal(HealthCheck.Healthy, Evaluate(Database(), Node(), state: "MIGRATION_FAILED"));
        Assert.Equal(NodeState.RestoreInProgress, Evaluate(Database(ServiceState.Missing), Node(), state: NodeState.WithRestore(null, true)));

        Assert.True(HealthCheck.IsFinal("NODE_MISCONFIGURED"));
        Assert.False(HealthCheck.IsFinal("API_NOT_READY"));
        // The timeout must be plain positive digits; a sign or zero gives null.
        Assert.Equal(30, HealthCheck.TimeoutSeconds(["health", "--timeout-seconds", "30"]));
        Assert.Null(HealthCheck.TimeoutSeconds(["health", "--timeout-seconds", "+30"]));
        Assert.Null(HealthCheck.TimeoutSeconds(["health", "--timeout-seconds", "0"]));
        // WithRestore keeps another state when no restore runs, and clears the restore marker once
        // none is running.
        Assert.Equal("MIGRATION_FAILED", NodeState.WithRestore("MIGRATION_FAILED", false));
        Assert.Null(NodeState.WithRestore(NodeState.RestoreInProgress, false));
    }

    [Fact]
    public void The_api_port_belongs_to_the_service_only_through_its_own_children()
    {
        // Pid 20 is a child of the service pid 10; every other pid's parent is 1.
        int? Parent(int pid) => pid == 20 ? 10 : 1;
        // Listeners count as the service's when each is the service itself or its child; one
        // stranger such as pid 30 fails the set, and an empty list gives false.
        Assert.True(HealthCheck.ListenersBelongTo([10, 20], Parent, 10));
        Assert.False(HealthCheck.ListenersBelongTo([10, 30], Parent, 10));
        // The optional lookup gives a value per pid. A child whose value (100) is below the
        // service's (500) is refused, and a child with no value is accepted.
        Assert.False(HealthCheck.ListenersBelongTo([20], Parent, 10, pid => pid == 10 ? 500 : 100));
        Assert.True(HealthCheck.ListenersBelongTo([20], Parent, 10, pid => pid == 10 ? 100 : null));
        Assert.False(HealthCheck.ListenersBelongTo([], Parent, 10));

        // A 4-byte row count followed by three 24-byte rows; each row holds the address at offset
        // 4, the port at offset 8 and the pid at offset 20.
        var table = new byte[4 + 3 * 24];
        BinaryPrimitives.WriteUInt32LittleEndian(table, 3);
        void Row(int index, uint address, int port, int pid)
        {
            var row = table.AsSpan(4 + index * 24, 24);
            BinaryPrimitives.WriteUInt32LittleEndian(row[4..], address);
            // The port's two bytes are swapped: 47800 is 0xBAB8 and is written as 0xB8BA.
            BinaryPrimitives.WriteUInt32LittleEndian(row[8..], (uint)(((port & 0xFF) << 8) | (port >> 8)));
            BinaryPrimitives.WriteInt32LittleEndian(row[20..], pid);
        }
        Row(0, 0, 47800, 10);
        Row(1, 0x0100007F, 47800, 20);
        Row(2, 0x0501A8C0, 47800, 30);
        // Only the first two rows come back for this port, the third row's address keeps it out,
        // and another port matches no row.
        Assert.Equal([10, 20], TcpTable.ListenerPids(table, 47800));
        // Cut to 40 bytes, the buffer holds the header, one full row and part of the second, so
        // only pid 10 is read even though the count says three.
        Assert.Equal([10], TcpTable.ListenerPids(table.AsSpan(0, 40), 47800));
        Assert.Empty(TcpTable.ListenerPids(table, 47801));
    }

    [Fact]
    public void Only_the_narrow_migration_commands_reach_prisma_and_a_failure_names_its_migration()
    {
        // Only status, and resolve with a plain migration name, map to migrate arguments; a name
        // with other characters or another command such as migrate-reset gives null.
        Assert.Equal(["migrate", "status"], AdminMigration.Parse(["migrate-status"]));
        Assert.Equal(["migrate", "resolve", "--rolled-back", "20260101_init"],
            AdminMigration.Parse(["migrate-resolve", "--rolled-back", "20260101_init"]));
        Assert.Null(AdminMigration.Parse(["migrate-resolve", "--applied", "init; drop"]));
        Assert.Null(AdminMigration.Parse(["migrate-reset"]));

        // The error code and migration name are read from the lines, using either the backquoted
        // name or a Migration name line; a code outside the handled ones gives null.
        Assert.Equal(new MigrationFailure("P3009", "20260101_init"), MigrationFailure.Parse(
        [
            "Error: P3009",
            "The `20260101_init` migration started at 2026-01-01 10:00:00 UTC failed",
        ]));
        Assert.Equal(new MigrationFailure("P3018", "20260202_menu"),
            MigrationFailure.Parse(["Error: P3018", "Migration name: 20260202_menu"]));
        Assert.Null(MigrationFailure.Parse(["Error: P3005", "Migration name: 20260202_menu"]));
    }

    [Fact]
    public void A_reparse_buffer_gives_its_target_only_when_it_holds_what_its_header_promises()
    {
        // Writes the tag in the first four bytes, the target's byte length at offset 10, and the
        // UTF-16 target at the given offset: 16 for mount points and 20 for symbolic links here.
        static byte[] Buffer(uint tag, int at, string target)
        {
            var name = Encoding.Unicode.GetBytes(target);
            var buffer = new byte[at + name.Length];
            BinaryPrimitives.WriteUInt32LittleEndian(buffer, tag);
            BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(10), (ushort)name.Length);
            name.CopyTo(buffer, at);
            return buffer;
        }

        var volume = @"\??\Volume{12345678-abcd-1234-abcd-1234567890ab}\";
        Assert.Equal((ReparseBuffer.MountPoint, volume), ReparseBuffer.Parse(Buffer(ReparseBuffer.MountPoint, 16, volume)));
        Assert.Equal((ReparseBuffer.SymbolicLink, @"\??\D:\data"),
            ReparseBuffer.Parse(Buffer(ReparseBuffer.SymbolicLink, 20, @"\??\D:\data")));
        Assert.True(ReparseBuffer.IsVolume(volume));
        Assert.False(ReparseBuffer.IsVolume(@"\??\D:\data"));
        // Cut to 30 bytes, the buffer is shorter than its header promises, so Parse gives null; an
        // unknown tag gives null too.
        Assert.Null(ReparseBuffer.Parse(Buffer(ReparseBuffer.MountPoint, 16, volume)[..30]));
        Assert.Null(ReparseBuffer.Parse(Buffer(0x80000017, 16, volume)));
    }

    private sealed class Folders(Dictionary<string, PathFacts> seen, LinkRemoval removal = LinkRemoval.Removed)
        : IServiceFolderPlatform
    {
        public readonly List<string> Removed = [];

        /// <summary>
        /// Paths not listed get default facts. RemoveLink replaces a path's facts, so a later
        /// Inspect sees the replacement.
        /// </summary>
        public PathFacts Inspect(string path) =>
            seen.TryGetValue(path, out var facts) ? facts : new PathFacts(true, true, false, "S-1-5-18");

        public LinkRemoval RemoveLink(string path)
        {
            Removed.Add(path);
            seen[path] = new PathFacts(true, true, false, "S-1-5-32-544");
            return removal;
        }
    }

    [Fact]
    public void Unsafe_service_folders_refuse_the_service_only_for_the_logs()
    {
        var notes = new List<string>();
        var platform = new Folders(new()
        {
            [data.Logs] = new PathFacts(true, true, true, "S-1-5-21-1000"),
            [data.Media] = new PathFacts(false, false, false, null),
            [data.Backups] = new PathFacts(true, true, false, "S-1-5-21-1000"),
            [data.Cache] = new PathFacts(true, false, false, "S-1-5-18"),
        });

        var check = ServiceFolders.Check(data, platform, notes.Add);
        // Removing the logs link lets the service run, while backups and cache are degraded, which
        // turns backups off and yields the two warnings.
        Assert.False(check.Refuse);
        Assert.Equal([data.Logs], platform.Removed);
        Assert.Equal([data.Backups, data.Cache], check.Degraded);
        Assert.True(check.BackupsOff(data));
        Assert.Equal(["BACKUPS_OFF", "FOLDER_UNSAFE"], ServiceFolders.Warnings(data, check).Select(line => line.Split(' ')[0]));
        Assert.Contains(notes, note => note.StartsWith(data.Media + " is missing"));

        // When removing the link reports a mounted volume, the service is refused.
        var volume = new Folders(new() { [data.Logs] = new PathFacts(true, true, true, "S-1-5-18") }, LinkRemoval.Volume);
        Assert.True(ServiceFolders.Check(data, volume, notes.Add).Refuse);
        Assert.Contains("mounts a whole volume", notes[^1]);

        var ended = new List<int>();
        // Even when the first step throws, End still reports the failure exit code.
        ServiceFailure.End(_ => throw new TimeoutException(), ended.Add);
        Assert.Equal([ServiceFailure.ExitCode], ended);
    }

    [Fact]
    public void Node_settings_name_the_bundled_database_only_when_they_point_at_it()
    {
        // The password comes back only when DATABASE_URL is the bundled database's URL built from
        // it; another host or no URL gives null.
        var password = DatabaseSetup.NewPassword();
        var settings = NodeSettings.Parse($"# node init\nDATABASE_URL=\"{DatabaseSetup.DatabaseUrl(password)}\"\nPORT=47800\n");
        Assert.Equal(password, NodeSettings.BundledDatabasePassword(settings));
        Assert.Null(NodeSettings.BundledDatabasePassword(NodeSettings.Parse(
            "DATABASE_URL=postgresql://beldeto:x@db.example.com:47801/beldeto")));
        Assert.Null(NodeSettings.BundledDatabasePassword(NodeSettings.Parse("PORT=47800")));
    }
}
