/*
 * Runs the node service's console commands in-process against a temp install. The install's node
 * runtime links to the node found on PATH, and its server folder links to a stub server. PcFinder
 * is stepped by hand with in-memory fakes. Printed swaps Console.Out and Console.In for a
 * StringWriter and StringReader, runs a command and restores both, which is why the program tests
 * share the Console collection. Shops and Link stand in for shop discovery and the server link:
 * tests set their answers and keys, and Link records each join request's nonce.
 */
using System.IO.Pipes;
using System.Net;
using System.Text.Json;
using VelraNor.NodeService.Core;

namespace VelraNor.Tests;

// A hosts file of the test's own in place of the machine's, and no DPAPI.
internal sealed class TestPlatform(string hosts) : IEnrollmentPlatform
{
    public string HostsFile => hosts;
    public byte[] Protect(byte[] data) => data;
    public byte[] Unprotect(byte[] data) => data;
    public void OwnByAdministrators(string file) { }
    public void NameChanged() { }
}

internal sealed class TestLog : ILog
{
    /// <summary>
    /// A concurrent queue, so lines can be added from more than one task at a time without a lock.
    /// </summary>
    public readonly System.Collections.Concurrent.ConcurrentQueue<string> Lines = new();
    public void Write(string message) => Lines.Enqueue(message);
}

// The node service's commands as BeldeToServer runs them, with the server stand-in's admin entry as the server. What
// they print goes to the process's one console, so the classes that read it run one at a time.
[Collection(nameof(Console))]
public sealed class NodeServiceProgramTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("beldeto-").FullName;
    private readonly InstallLayout install;
    private readonly DataLayout data;
    private readonly TestPlatform platform;

    public NodeServiceProgramTests()
    {
        // Windows: false selects the non-Windows layout, whose NodeExe and Server paths are then
        // filled with links below.
        install = new InstallLayout(root, Windows: false);
        data = new DataLayout(Path.Combine(root, "data"));
        platform = new TestPlatform(Path.Combine(root, "hosts"));
        // Walks up from the test output folder until the solution file is found; the stub server
        // lives under stubs/server there.
        var repository = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repository, "BeldeTo.slnx"))) repository = Path.GetDirectoryName(repository)!;
        // PATH is split on ':' and the first folder holding a node executable wins; First throws
        // when none has one.
        var node = Environment.GetEnvironmentVariable("PATH")!.Split(':').Select(folder => Path.Combine(folder, "node")).First(File.Exists);
        Directory.CreateDirectory(install.NodeRuntime);
        File.CreateSymbolicLink(install.NodeExe, node);
        Directory.CreateSymbolicLink(install.Server, Path.Combine(repository, "stubs", "server"));
        foreach (var folder in new[] { data.NodeSettings, data.Pc, data.Printer }) Directory.CreateDirectory(folder);
        // The env file points SHOP_STORE at the shop.json written next, so the stub server reads
        // and changes that file.
        File.WriteAllText(data.NodeEnv, $"SHOP_STORE={root}/shop.json\n");
        // Seeds one owner with a placeholder password and two PCs, one of them never seen; the
        // tests below check changes to this file.
        File.WriteAllText(Path.Combine(root, "shop.json"), """
            {"shop": {"name": "Chez Nous"}, "owners": [{"username": "owner", "name": "Ana", "password": "seed$seed"}],
             "pcs": [{"id": "pc-1", "name": "Till 1", "lastSeenAt": "2026-12-10T09:00:00.000Z"}, {"id": "pc-2", "name": "Till 2", "lastSeenAt": null}]}
            """);
    }

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// Each command gets a new TestLog, and input becomes its stdin, read line by line.
    /// </summary>
    private Task<(int ExitCode, string Reply)> Run(string input, params string[] args) =>
        Printed(() => Program.Command(args, install, data, platform, new TestLog()), input);

    internal static async Task<(int ExitCode, string Reply)> Printed(Func<Task<int>> command, string input = "")
    {
        var output = new StringWriter();
        // Both streams are saved before being replaced, and the finally restores them even when
        // the command throws, so later code prints to the real console.
        var (before, beforeIn) = (Console.Out, Console.In);
        Console.SetOut(output);
        Console.SetIn(new StringReader(input));
        try
        {
            var exitCode = await command();
            // Trimmed so the trailing newline after the JSON reply doesn't reach the comparisons.
            return (exitCode, output.ToString().Trim());
        }
        finally
        {
            Console.SetOut(before);
            Console.SetIn(beforeIn);
        }
    }

    [Fact]
    public async Task The_owners_are_listed_from_the_shops_store()
    {
        Assert.Equal((0, """{"result":"OK","owners":[{"username":"owner","name":"Ana"}]}"""), await Run("", "owners"));
    }

    [Fact]
    public async Task An_owner_password_is_set_for_a_known_owner_when_the_server_accepts_it()
    {
        // Username and password come on stdin one per line. A three-letter password is refused
        // with exit code 1.
        Assert.Equal((1, """{"result":"PASSWORD_INVALID"}"""), await Run("owner\nabc\n", "owner-password"));
        Assert.Equal((1, """{"result":"OWNER_NOT_FOUND"}"""), await Run("ghost\nabcd\n", "owner-password"));
        Assert.Equal((0, """{"result":"PASSWORD_SET"}"""), await Run("owner\nabcd\n", "owner-password"));
        // After a successful set, the seeded password text is gone from the store.
        Assert.DoesNotContain("seed$seed", File.ReadAllText(Path.Combine(root, "shop.json")));
    }

    [Fact]
    public async Task A_pc_is_removed_for_good_and_an_unknown_one_is_not_found()
    {
        Assert.Equal((0, """{"result":"REMOVED"}"""), await Run("pc-1\n", "remove-pc"));
        // Removal is permanent: the same id a second time is not found, and the listing then holds
        // only pc-2 with its null lastSeenAt.
        Assert.Equal((1, """{"result":"PC_NOT_FOUND"}"""), await Run("pc-1\n", "remove-pc"));
        Assert.Equal((0, """{"result":"OK","pcs":[{"id":"pc-2","name":"Till 2","lastSeenAt":null}]}"""), await Run("", "pcs"));

        // An empty store object counts as a shop that was never set up.
        File.WriteAllText(Path.Combine(root, "shop.json"), "{}");
        Assert.Equal((1, """{"result":"NOT_SET_UP"}"""), await Run("", "pcs"));
    }

    [Fact]
    public async Task Forgetting_the_shop_puts_the_cashier_defaults_back_and_drops_the_name()
    {
        // While the node env file exists this PC is the server, so forget-shop refuses.
        Assert.Equal((1, """{"result":"SERVER_PC"}"""), await Run("", "forget-shop"));

        File.Delete(data.NodeEnv);
        // Only the line tagged with the marker comment is dropped, even though it ends in CRLF;
        // the localhost line stays.
        File.WriteAllText(platform.HostsFile, "127.0.0.1 localhost\n10.0.0.5 pos.internal # BeldeTo\r\n");
        File.WriteAllText(data.PrinterPairing, "{}");
        Assert.Equal((0, """{"result":"FORGOTTEN"}"""), await Run("", "forget-shop"));
        // Desktop defaults are rewritten to hold only schemaVersion 1, followed by a newline.
        Assert.Equal("{\"schemaVersion\":1}\n", File.ReadAllText(data.DesktopDefaults));
        Assert.Equal("127.0.0.1 localhost\n", File.ReadAllText(platform.HostsFile));
        Assert.False(File.Exists(data.PrinterPairing));
    }

    [Fact]
    public async Task Health_and_migrations_are_asked_only_in_their_narrow_forms()
    {
        // A timeout of zero is refused as a usage error, exit code 2.
        Assert.Equal(2, (await Run("", "health", "--timeout-seconds", "0")).ExitCode);

        // The stub reports its one migration as pending with exit code 1; marking it applied makes
        // status report up to date.
        var (exitCode, reply) = await Run("", "migrate-status");
        Assert.Equal(1, exitCode);
        Assert.Contains("20261201000000_shop_store", reply);
        Assert.Equal(0, (await Run("", "migrate-resolve", "--applied", "20261201000000_shop_store")).ExitCode);
        Assert.Contains("up to date", (await Run("", "migrate-status")).Reply);
        // A migration name with a path part is refused with exit code 2.
        Assert.Equal(2, (await Run("", "migrate-resolve", "--applied", "../shop_store")).ExitCode);
    }

    [Fact]
    public async Task The_finder_answers_every_request_over_its_pipe()
    {
        var finder = new PcFinder(data, platform, new Shops(), new Link(), "Till 3", new TestLog());
        using var stop = new CancellationTokenSource();
        // FinderService.Run serves the named pipe until the token is cancelled. Its task is
        // awaited at the end so serving has finished before Dispose deletes the folder.
        var serving = FinderService.Run(finder, new TestLog(), stop.Token);

        async Task<FinderStatus> Ask(string command)
        {
            // Each request opens its own client connection and waits up to five seconds for the
            // server.
            await using var pipe = new NamedPipeClientStream(".", FinderService.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(5_000);
            await FinderPipe.Write(pipe, new FinderRequest(command, null), CancellationToken.None);
            return await FinderPipe.Read<FinderStatus>(pipe, CancellationToken.None);
        }

        // Four requests run at once, so the service must answer concurrent clients, each with one
        // of the two states below.
        var answers = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => Ask("STATUS")));
        Assert.All(answers, answer => Assert.Contains(answer.State, new[] { PcFinder.Looking, PcFinder.ServerPc }));
        stop.Cancel();
        await serving;
    }
}

internal sealed class Shops : IShopFinder
{
    public List<ShopAnswer> Answers = [];
    /// <summary>
    /// ToList hands the finder a copy, so tests can change Answers between steps without touching
    /// what an earlier step received.
    /// </summary>
    public Task<IReadOnlyList<ShopAnswer>> Ask(CancellationToken token) => Task.FromResult<IReadOnlyList<ShopAnswer>>(Answers.ToList());
}

internal sealed class Link : IServerLink
{
    /// <summary>
    /// Maps a server address to the key pin it shows; tests add and remove entries to move a shop
    /// or change its key.
    /// </summary>
    public Dictionary<IPAddress, string> Keys = [];
    public Func<string, JoinReply> Reply = _ => new JoinReply(200, null, """{"status":"WAITING","address":"10.0.0.9"}""");
    public List<string> Asked = [];

    /// <summary>
    /// The indexer throws KeyNotFoundException for an address not in Keys, while Proves treats a
    /// missing address as failing the pin.
    /// </summary>
    public Task<string> SeeKey(IPAddress address, CancellationToken token) => Task.FromResult(Keys[address]);
    public Task<bool> Proves(IPAddress address, string pin, CancellationToken token) => Task.FromResult(Keys.GetValueOrDefault(address) == pin);

    public Task<JoinReply> Ask(IPAddress address, string pin, string body, CancellationToken token)
    {
        // Records each request's nonce so tests can count asks and check that a repeated ask
        // carries a fresh nonce.
        Asked.Add(JsonDocument.Parse(body).RootElement.GetProperty("nonce").GetString()!);
        return Task.FromResult(Reply(pin));
    }
}

// The rules a PC's join rests on, one step of the finder at a time, with someone watching.
public sealed class PcFinderTests : IDisposable
{
    private static readonly string Pin = KeyPin.Of([1]), OtherPin = KeyPin.Of([2]);
    private static readonly IPAddress Here = IPAddress.Parse("10.0.0.5"), There = IPAddress.Parse("10.0.0.6");
    private readonly string root = Directory.CreateTempSubdirectory("finder-").FullName;
    private readonly DataLayout data;
    private readonly TestPlatform platform;
    private readonly Shops shops = new();
    private readonly Link link = new();
    private readonly PcFinder finder;

    public PcFinderTests()
    {
        data = new DataLayout(root);
        platform = new TestPlatform(Path.Combine(root, "hosts"));
        Directory.CreateDirectory(data.Pc);
        Directory.CreateDirectory(data.Printer);
        File.WriteAllText(platform.HostsFile, "");
        // Here shows Pin from the start; tests add There or remove Here to model other or moved
        // servers.
        finder = new PcFinder(data, platform, shops, link, "Till 3", new TestLog());
        link.Keys[Here] = Pin;
    }

    public void Dispose() => Directory.Delete(root, recursive: true);

    private async Task<string> Step()
    {
        // Status is called before each Step, as a watching client would call it; the nothing-found
        // test shows the finder's answers depend on being watched.
        finder.Status();
        await finder.Step(CancellationToken.None);
        return finder.Peek().State;
    }

    /// <summary>
    /// An ALLOWED reply for pc-3 carrying the given pin, the node origin and a new agent secret.
    /// </summary>
    private static JoinReply Allowed(string pin) => new(200, null, JsonSerializer.Serialize(new
    {
        status = "ALLOWED", pcId = "pc-3", origin = NodeNames.Origin, keyPin = pin, agentSecret = PcJoin.NewSecret(),
    }));

    [Fact]
    public async Task One_shop_seen_twice_is_joined()
    {
        shops.Answers.Add(new ShopAnswer(Pin, "Chez Nous", Here));
        link.Reply = Allowed;

        // A shop seen once is not asked yet. The second sighting triggers the join, which writes
        // the pin into desktop defaults, binds the server address in the hosts file and stores the
        // printer pairing.
        Assert.Equal(PcFinder.Looking, await Step());
        Assert.Empty(link.Asked);
        Assert.Equal(PcFinder.Joined, await Step());
        Assert.Contains(Pin, File.ReadAllText(data.DesktopDefaults));
        Assert.Contains("10.0.0.5 pos.internal", File.ReadAllText(platform.HostsFile));
        Assert.Equal("pc-3", JsonDocument.Parse(File.ReadAllText(data.PrinterPairing)).RootElement.GetProperty("pcId").GetString());
    }

    [Fact]
    public async Task Several_shops_are_offered_and_a_declined_one_is_not_joined_by_itself()
    {
        shops.Answers.AddRange([new ShopAnswer(Pin, "Chez Nous", Here), new ShopAnswer(OtherPin, "Other", There)]);
        // Two shops in one look need a choice, and nothing is asked until Choose.
        Assert.Equal(PcFinder.ChooseShop, await Step());
        Assert.Equal(2, finder.Peek().Shops.Count);

        link.Keys[There] = OtherPin;
        finder.Choose(OtherPin);
        Assert.Equal(PcFinder.Waiting, await Step());
        // After declining, the first shop is removed so only the declined one remains. It keeps
        // being offered for choice and is never asked again, so exactly one ask was made.
        finder.NotThisShop();
        shops.Answers.RemoveAt(0);
        Assert.Equal(PcFinder.ChooseShop, await Step());
        Assert.Equal(PcFinder.ChooseShop, await Step());
        Assert.Single(link.Asked);
    }

    [Fact]
    public async Task Nothing_found_is_said_only_after_a_watched_look_of_its_own()
    {
        var now = DateTimeOffset.UnixEpoch;
        // The clock is injected through Now so the test can move time by the finder's own
        // NothingAfter and WatchedFor spans.
        var looking = new PcFinder(data, platform, shops, link, "Till 3", new TestLog()) { Now = () => now };
        async Task<string> Look()
        {
            looking.Status();
            await looking.Step(CancellationToken.None);
            return looking.Peek().State;
        }

        Assert.Equal(PcFinder.Looking, await Look());
        now += PcFinder.NothingAfter;
        Assert.Equal(PcFinder.NothingFound, await Look());
        // Time moves past twice WatchedFor during a step taken without Status, so the next watched
        // look starts over at Looking.
        now += PcFinder.WatchedFor * 2;
        await looking.Step(CancellationToken.None);
        Assert.Equal(PcFinder.Looking, await Look());
    }

    [Fact]
    public async Task A_refused_ask_waits_for_ask_again()
    {
        shops.Answers.Add(new ShopAnswer(Pin, "Chez Nous", Here));
        link.Reply = _ => new JoinReply(200, null, """{"status":"REFUSED"}""");
        // The first step only sees the shop. The second asks and is refused, and further steps
        // stay refused without asking again.
        await Step();
        Assert.Equal(PcFinder.Refused, await Step());
        Assert.Equal(PcFinder.Refused, await Step());
        Assert.Single(link.Asked);

        link.Reply = _ => new JoinReply(200, null, """{"status":"WAITING","address":"10.0.0.9"}""");
        // AskAgain lets the next step ask once more, with a fresh nonce, and the waiting reply's
        // address is then shown as Here.
        finder.AskAgain();
        Assert.Equal(PcFinder.Waiting, await Step());
        Assert.Equal("10.0.0.9", finder.Peek().Here);
        Assert.Equal(2, link.Asked.Distinct().Count());
    }

    [Fact]
    public async Task A_joined_pc_follows_its_server_when_it_moves_and_shows_a_changed_key()
    {
        File.WriteAllText(data.DesktopDefaults, NodeSetup.DesktopDefaults(Pin));
        File.WriteAllText(data.PcServerAddress, "10.0.0.5\n");
        File.WriteAllText(data.PcShopName, "Chez Nous\n");
        link.Keys.Remove(Here);
        link.Keys[There] = Pin;
        shops.Answers.Add(new ShopAnswer(Pin, "Chez Nous", There));

        Assert.Equal(PcFinder.Joined, await Step());
        Assert.Equal(PcFinder.Joined, await Step());
        Assert.Equal("10.0.0.6", File.ReadAllText(data.PcServerAddress).Trim());
        Assert.Contains("10.0.0.6 pos.internal", File.ReadAllText(platform.HostsFile));

        link.Keys.Clear();
        // The shop now shows another pin and no address proves any key, so after one step to see
        // it the finder reports KeyChanged.
        shops.Answers[0] = new ShopAnswer(OtherPin, "Chez Nous", Here);
        await Step();
        Assert.Equal(PcFinder.KeyChanged, await Step());
    }
}
