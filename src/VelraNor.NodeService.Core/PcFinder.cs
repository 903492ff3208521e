using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelraNor.NodeService.Core;

// The PC side of joining a shop. A PC that has no shop yet looks for the shop servers present, shows the
// administrator the shops that answered, asks the chosen one to let it in, and enrols once the access is
// granted. Before anything is asked, the server is checked to show the key it was found with.
//
// Once enrolled, the PC keeps checking its server on a timer and follows it when it moves. The pending
// request is held protected for this machine, so it survives a restart of the service.
public sealed class PcFinder
{
    // The states.
    public const string Looking = "LOOKING";
    public const string NothingFound = "NOTHING_FOUND";
    public const string ChooseShop = "CHOOSE";
    public const string Waiting = "WAITING";
    public const string Busy = "BUSY";
    public const string Refused = "REFUSED";
    public const string TooOld = "TOO_OLD";
    public const string Joined = "JOINED";
    // Another key now answers under the name of this PC's shop.
    public const string KeyChanged = "KEY_CHANGED";
    public const string ServerPc = "SERVER_PC";
    public const string Forgotten = "FORGOTTEN";
    public const string Failed = "FAILED";

    // Misses the server gets before the PC asks anyone else where it is.
    private const int MissesBeforeLooking = 2;
    private const int SlowAfterMisses = 12;
    private const int MaxShops = 8;
    private const int MaxTries = 16;

    // How often a joined PC checks its server while it answers.
    public static readonly TimeSpan FollowEvery = TimeSpan.FromSeconds(10);
    // Between asks of a server.
    public static readonly TimeSpan AskEvery = TimeSpan.FromSeconds(3);
    // Discovery while no server has been found yet.
    public static readonly TimeSpan LookEvery = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan LookSlowly = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan Idle = TimeSpan.FromSeconds(5);
    // How long a read of the status counts as someone watching.
    public static readonly TimeSpan WatchedFor = TimeSpan.FromSeconds(15);
    // How long the shops are kept looked for before the first "nothing found".
    public static readonly TimeSpan NothingAfter = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, for the pending file and for
    /// what is sent.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        // No field travels as null.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly DataLayout data;
    private readonly IEnrollmentPlatform platform;
    private readonly IShopFinder finder;
    private readonly IServerLink link;
    private readonly string computerName;
    private readonly ILog log;

    private readonly object gate = new();
    private readonly SemaphoreSlim wake = new(0);
    private FinderStatus status = new(Looking, null, [], null);
    private IReadOnlyList<ShopAnswer> lastShops = [];
    private readonly HashSet<string> declined;
    private DateTimeOffset? watchedAt;
    private DateTimeOffset? lookingSince;
    private string? chosen;
    private string? sole;
    private string? here;
    private bool askAgain;
    private bool notThisShop;
    private bool joinAgain;
    private int misses;

    public PcFinder(DataLayout data, IEnrollmentPlatform platform, IShopFinder finder, IServerLink link,
        string computerName, ILog log)
    {
        this.data = data;
        this.platform = platform;
        this.finder = finder;
        this.link = link;
        this.computerName = computerName;
        this.log = log;
        // If the declined file cannot be read, the set starts empty.
        declined = ReadDeclined(data);
    }

    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;

    // One read of the status. Also the keep-alive that lets the PC go to work at once when someone starts
    // watching, rather than when the idle wait runs out.
    public FinderStatus Status()
    {
        lock (gate)
        {
            // Only the first read after a quiet spell of WatchedFor wakes the loop. Reads that
            // follow closely only renew the watch.
            if (watchedAt is not { } at || Now() - at > WatchedFor) { Wake(); }
            watchedAt = Now();
            return status;
        }
    }

    public FinderStatus Peek()
    {
        lock (gate) { return status; }
    }

    public void Choose(string pin)
    {
        lock (gate) { chosen = pin; sole = null; status = status with { State = Looking }; Wake(); }
    }

    public void AskAgain()
    {
        lock (gate) { askAgain = true; status = status with { State = Waiting }; Wake(); }
    }

    public void NotThisShop()
    {
        lock (gate) { notThisShop = true; status = status with { State = Looking, Shop = null }; Wake(); }
    }

    public void JoinAgain()
    {
        lock (gate) { joinAgain = true; status = new FinderStatus(Waiting, null, [], null); Wake(); }
    }

    private void Wake()
    {
        // The count is kept at one at most, so many wakes before the loop runs give one early
        // round, not several.
        if (wake.CurrentCount == 0) { wake.Release(); }
    }

    private void Show(string state, string? shop = null, IReadOnlyList<ShopAnswer>? shops = null,
        string? here = null)
    {
        var listed = (shops ?? [])
            .Select(entry => new FinderShop(entry.Pin, entry.Name, entry.Address.ToString())).ToArray();
        lock (gate) { status = new FinderStatus(state, shop, listed, here); }
    }

    private bool Take(ref bool flag)
    {
        lock (gate) { var value = flag; flag = false; return value; }
    }

    public async Task Run(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TimeSpan wait;
            // A failed round is logged and tried again after AskEvery, so the loop ends only on
            // cancellation.
            try { wait = await Step(token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception failure) when (!token.IsCancellationRequested)
            {
                log.Write($"The finder stumbled ({failure.GetType().Name}): {failure.Message}");
                wait = AskEvery;
            }

            // A wake ends the wait early and uses up the released count.
            try { await wake.WaitAsync(wait, token); }
            catch (OperationCanceledException) { break; }
        }
    }

    // one round, as a test drives it: returns how long the next one should wait.
    public async Task<TimeSpan> Step(CancellationToken token)
    {
        // A server PC is not a client: it has a register of its own, and enrolling here would split its
        // store.
        if (File.Exists(data.NodeEnv))
        {
            Show(ServerPc);
            return Idle;
        }

        bool watched;
        lock (gate) { watched = watchedAt is { } at && Now() - at < WatchedFor; }
        var pending = Load<Pending>(data.PcJoinPending);
        var enrolled = Enrolled();

        // The flag is taken even when nothing is pending, so a decline with no request is dropped.
        // The pin is saved as declined before the request is removed.
        if (Take(ref notThisShop) && pending is not null)
        {
            lock (gate) { declined.Add(pending.Pin); }
            WriteDeclined();
            File.Delete(data.PcJoinPending);
            pending = null;
        }

        // Joining again reuses the enrolled pin and address with an empty shop name, so Finish
        // leaves the stored shop name alone.
        if (Take(ref joinAgain) && pending is null && enrolled?.Address is { } seen)
        {
            pending = Begin(enrolled.Pin, seen, "");
        }

        // Once this PC has a server it keeps testing it, even when nobody is watching.

        if (pending is not null && watched)
        {
            // A pending request is only asked while someone watches. Otherwise a joined PC just
            // follows its server.
            return await Asking(pending, token);
        }

        if (enrolled is not null)
        {
            return await Following(enrolled, token);
        }

        if (!watched)
        {
            // Cleared so the NothingAfter count starts fresh when watching resumes.
            lookingSince = null;
            Show(PcFinder.Looking);
            return Idle;
        }

        return await Lookup(token);
    }

    private async Task<TimeSpan> Lookup(CancellationToken token)
    {
        // The shops are found, one answer per pin. A single shop is taken by itself, and the
        // administrator is asked when more than one is offered.
        var shops = Usable(await finder.Ask(token))
            .GroupBy(answer => answer.Pin).Select(group => group.First())
            .OrderBy(answer => answer.Name, StringComparer.Ordinal).Take(MaxShops).ToArray();
        string? picked;
        lock (gate)
        {
            // An empty round does not replace the last list, so a shop chosen from what was shown
            // can still be started. The choice is used up either way, and a pin not in that list
            // is dropped.
            if (shops.Length > 0) { lastShops = shops; }

            picked = chosen;
            chosen = null;
        }

        if (picked is not null)
        {
            foreach (var shop in lastShops)
            {
                if (shop.Pin != picked) { continue; }
                lock (gate) { declined.Remove(picked); }
                WriteDeclined();
                return await Start(shop, token);
            }
        }

        if (shops.Length == 0)
        {
            // Clearing sole means the two sightings of a single shop must come in rounds that
            // follow each other.
            sole = null;
            lookingSince ??= Now();
            Show(Now() - lookingSince >= NothingAfter ? NothingFound : Looking);
            return LookEvery;
        }

        lookingSince = null;
        bool declinedBefore;
        // Only the first shop is checked. That is enough, because it matters only when there is
        // one shop. A declined single shop is offered as a choice instead.
        lock (gate) { declinedBefore = declined.Contains(shops[0].Pin); }

        if (shops.Length == 1 && !declinedBefore)
        {
            // One is nothing to ask about, once it has been seen twice, which is what keeps a shop that
            // disappeared after one answer from being joined on the strength of it.
            if (sole == shops[0].Pin) { return await Start(shops[0], token); }

            sole = shops[0].Pin;
            Show(PcFinder.Looking);
            return LookEvery;
        }

        sole = null;
        Show(PcFinder.ChooseShop, shops: shops);
        return LookEvery;
    }

    // Only answers from an address on this PC's own network.
    private static IEnumerable<ShopAnswer> Usable(IReadOnlyList<ShopAnswer> answers) =>
        answers.Where(answer => PcJoin.IsLanAddress(answer.Address));

    private async Task<TimeSpan> Start(ShopAnswer shop, CancellationToken token)
    {
        // the key the server shows is checked to be the one it answered with
        string key;
        // Network failures only delay the next round. Other exceptions reach Run.
        try { key = await link.SeeKey(shop.Address, token); }
        catch (Exception failure) when (Unreachable(failure, token))
        {
            log.Write($"{shop.Address} answered and then could not be reached: {failure.GetType().Name}");
            return LookEvery;
        }

        if (key != shop.Pin)
        {
            // No pending request is written, so nothing is remembered of this shop.
            log.Write($"{shop.Address} named one key and showed another. Nothing was asked of it.");
            return LookEvery;
        }

        return await Asking(Begin(key, shop.Address, shop.Name), token);
    }

    private Pending Begin(string pin, IPAddress address, string name)
    {
        // a credential kept from an earlier join is offered too, as its hash.
        var credential = ReadCredential();
        var previous = credential is null ? null : PcJoin.CredentialHash(credential);
        // Each begin makes a new nonce and a new credential. The earlier credential only travels
        // as a hash.
        var pending = new Pending(PcJoin.NewSecret(), PcJoin.NewSecret(), previous, pin,
            address.ToString(), name);
        // Saved before the first ask, so a restart asks the same request again.
        Save(data.PcJoinPending, JsonSerializer.SerializeToUtf8Bytes(pending, Json));
        return pending;
    }

    // One ask of the chosen server, and what its answer means for this PC.
    private async Task<TimeSpan> Asking(Pending pending, CancellationToken token)
    {
        // The flag is taken on every ask, so "ask again" is lost unless the request stands
        // refused.
        var ask = Take(ref askAgain);
        if (pending.Refused)
        {
            // Asking again below is what the administrator asked for, and it is the same as a first
            // ask: a new nonce, and nothing that the refusal recorded about the earlier one survives.
            if (!ask)
            {
                Show(PcFinder.Refused, pending.ShopName);
                return Idle;
            }

            // The credential and previous hash are kept; only the nonce and the refusal change.
            pending = pending with { Nonce = PcJoin.NewSecret(), Refused = false };
            Save(data.PcJoinPending, JsonSerializer.SerializeToUtf8Bytes(pending, Json));
        }

        Show(PcFinder.Waiting, pending.ShopName, here: here);

        var identity = new
        {
            protocol = 1,
            name = Name(computerName), nonce = pending.Nonce,
            credentialHash = PcJoin.CredentialHash(pending.Credential),
            previousHash = pending.PreviousHash,
        };
        JoinReply reply;
        try
        {
            reply = await link.Ask(IPAddress.Parse(pending.Address), pending.Pin,
                JsonSerializer.Serialize(identity, Json), token);
        }
        catch (Exception failure) when (Unreachable(failure, token))
        {
            log.Write($"The server did not answer: {failure.GetType().Name}");
            // The shop may have moved rather than stopped: when another server now proves the same key
            // at another place, that is where the next ask goes.
            var current = IPAddress.Parse(pending.Address);
            // The request's address moves only when another place proves the same pin. The shown
            // state stays Waiting.
            var places = Usable(await finder.Ask(token)).ToArray();
            var proven = await Proven(places, pending.Pin, current, token);
            if (proven is not null)
            {
                Save(data.PcJoinPending,
                    JsonSerializer.SerializeToUtf8Bytes(pending with { Address = proven.ToString() }, Json));
            }

            return AskEvery;
        }

        if (reply.Status != 200)
        {
            if (reply.ErrorCode == "SHOP_NOT_SET_UP")
            {
                // The shop is not set up on that server: the question is dropped and discovery starts
                // again.
                File.Delete(data.PcJoinPending);
                Show(PcFinder.Looking);
                return LookEvery;
            }

            // Any other error keeps the request and asks again after AskEvery.
            var hold = reply.ErrorCode switch
            {
                "DEVICE_PROTOCOL_UNSUPPORTED" => PcFinder.TooOld,
                "JOIN_BUSY" => PcFinder.Busy,
                _ => PcFinder.Waiting,
            };
            Show(hold, pending.ShopName, here: here);
            return AskEvery;
        }

        switch (Word(reply.Body))
        {
            case "ALLOWED":
                // An answer that fails its checks keeps the request, so the next ask tries again.
                if (Finish(reply.Body, pending)) { return FollowEvery; }

                break;

            // The answer for a request nobody will grant: the same 200 as everything this loop may
            // still be asked for, but a state that stands rather than waits.
            case PcFinder.Refused:
                Save(data.PcJoinPending, JsonSerializer.SerializeToUtf8Bytes(pending with { Refused = true }, Json));
                Show(PcFinder.Refused, pending.ShopName);
                return Idle;

            default:
                // refreshed every ask: the address the server reports may change
                here = Field(reply.Body, "address");
                Show(PcFinder.Waiting, pending.ShopName, here: here);
                return AskEvery;
        }

        return AskEvery;
    }

    private static string? Word(string? body) => Field(body, "status");

    private static string? Field(string? body, string name)
    {
        try
        {
            using var document = JsonDocument.Parse(body ?? "");
            // A value that is not a string, or a body that is not an object, throws
            // InvalidOperationException and gives null.
            return document.RootElement.TryGetProperty(name, out var value) ? value.GetString() : null;
        }
        catch (Exception failure) when (failure is JsonException or InvalidOperationException) { return null; }
    }

    // The access was granted: the answer is checked, and the credential, printer pairing, server address
    // and defaults of this PC are written.
    private bool Finish(string? body, Pending pending)
    {
        string pcId;
        string origin;
        string keyPin;
        string agentSecret;

        try
        {
            using var document = JsonDocument.Parse(body!);
            var root = document.RootElement;
            pcId = root.GetProperty("pcId").GetString() ?? "";
            origin = root.GetProperty("origin").GetString() ?? "";
            keyPin = root.GetProperty("keyPin").GetString() ?? "";
            agentSecret = root.GetProperty("agentSecret").GetString() ?? "";
        }
        catch (Exception failure) when (failure is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return false;
        }

        // The pin must be the one asked. pcId must be 1 to 100 characters of ASCII letters,
        // digits, '-' or '_': "pc-07" passes, and "pc 07" does not.
        if (keyPin != pending.Pin || pcId.Length is > 100 or 0
            || !pcId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            || !PcJoin.IsShopOrigin(origin) || !PcJoin.IsSecret(agentSecret))
        {
            log.Write("The server's answer did not hold up. Nothing was changed.");
            return false;
        }

        // DesktopDefaults is what Enrolled reads, so it is written after the files it depends on.
        // The request is deleted only after that. A failure part way leaves the request in place,
        // so the next round tries again.
        Save(data.PcCredential, System.Text.Encoding.UTF8.GetBytes(pending.Credential));
        WriteFile(data.PrinterPairing, PrinterPairing.Content(agentSecret, pending.Pin, pcId));
        WriteFile(data.PcServerAddress, pending.Address + "\n");
        if (HostsFile.Set(platform.HostsFile, NodeNames.ShopName, pending.Address)) { platform.NameChanged(); }

        if (pending.ShopName.Length > 0)
        {
            WriteFile(data.PcShopName, pending.ShopName + "\n");
        }

        WriteFile(data.DesktopDefaults, NodeSetup.DesktopDefaults(pending.Pin));
        File.Delete(data.PcJoinPending);

        // Joined: the shops declined before no longer count.
        lock (gate) { declined.Clear(); }
        WriteDeclined();

        misses = 0;
        Show(PcFinder.Joined);
        log.Write($"This PC joined the shop as {pcId}.");
        return true;
    }

    private async Task<TimeSpan> Following(EnrolledShop shop, CancellationToken token)
    {
        // A joined PC shows JOINED unless a changed key is being shown.
        lock (gate)
        {
            // A shown changed key stays until this check decides otherwise.
            if (status.State != PcFinder.KeyChanged)
            {
                status = new FinderStatus(PcFinder.Joined, null, [], null);
            }
        }

        if (shop.Address is { } place && await link.Proves(place, shop.Pin, token))
        {
            misses = 0;
            if (Left(shop)) { return AskEvery; }
            Show(PcFinder.Joined);
            // The place it proves again is the one this PC points its name at.
            Point(place);
            return FollowEvery;
        }

        // With MissesBeforeLooking at two, the first miss only retries. Discovery starts on the
        // second miss in a row.
        if (++misses < MissesBeforeLooking) { return AskEvery; }

        // The shop may have moved rather than stopped: an answer proving the same key at another place is
        // where this PC goes.
        var answers = Usable(await finder.Ask(token)).ToArray();
        var proven = await Proven(answers, shop.Pin, shop.Address, token);
        if (proven is not null)
        {
            if (Left(shop)) { return AskEvery; }
            log.Write($"The server moved from {shop.Address} to {proven}.");
            WriteFile(data.PcServerAddress, $"{proven}\n");
            Point(proven);
            misses = 0;
            Show(Joined);
            return FollowEvery;
        }

        // Another key answering under this shop's name is shown as a changed key; otherwise the PC stays
        // joined and keeps asking, more slowly after many misses.
        var name = ShopName();
        Show(name is not null && answers.Any(answer => answer.Pin != shop.Pin && answer.Name == name)
            ? PcFinder.KeyChanged : Joined, shop: name);
        // Misses 2 to 11 retry after AskEvery. From 12 on, they wait LookSlowly (30 seconds).
        return misses < SlowAfterMisses ? AskEvery : LookSlowly;
    }

    // True when the enrolled shop changed while its server was being checked: what the check believed
    // must not be written over what is true now.
    private bool Left(EnrolledShop shop)
    {
        var now = Enrolled();
        // The static Equals treats two missing addresses as the same.
        if (now is not null && now.Pin == shop.Pin && Equals(now.Address, shop.Address)) { return false; }
        log.Write("This PC left its shop while its server was being checked; nothing was written back.");
        return true;
    }

    private void Point(IPAddress address)
    {
        if (HostsFile.Set(platform.HostsFile, NodeNames.ShopName, address.ToString()))
        {
            platform.NameChanged();
        }
    }

    // Another place that proves the same key, tried in random order, at most MaxTries of them.
    private async Task<IPAddress?> Proven(ShopAnswer[] answers, string pin, IPAddress? current,
        CancellationToken token)
    {
        // The current place is left out, and a null current leaves nothing out. All places are
        // asked at once, and the first one in the random order that proves the pin wins.
        var places = answers.Where(answer => answer.Pin == pin && !Equals(answer.Address, current))
            .Select(answer => answer.Address).Distinct().OrderBy(_ => Random.Shared.Next()).Take(MaxTries)
            .ToArray();
        var proves = await Task.WhenAll(places.Select(place => link.Proves(place, pin, token)));
        return places.Zip(proves).Where(pair => pair.Second).Select(pair => pair.First).FirstOrDefault();
    }

    private EnrolledShop? Enrolled()
    {
        try
        {
            if (!File.Exists(data.DesktopDefaults)) { return null; }

            using var document = JsonDocument.Parse(File.ReadAllBytes(data.DesktopDefaults));
            var root = document.RootElement;
            if (!root.TryGetProperty("server", out var serverElement) ||
                !root.TryGetProperty("keyPin", out var pinElement) ||
                serverElement.GetString() is not { } server ||
                pinElement.GetString() is not { } pin || !KeyPin.IsPin(pin) ||
                !PcJoin.IsShopOrigin(server))
            {
                return null;
            }

            var address = File.Exists(data.PcServerAddress)
                ? File.ReadAllText(data.PcServerAddress).Trim() : "";
            // A missing, unreadable or non-LAN address still counts as enrolled. Following then
            // skips the direct check and counts a miss.
            return new EnrolledShop(pin, IPAddress.TryParse(address, out var parsed) && PcJoin.IsLanAddress(parsed) ? parsed : null);
        }
        catch (Exception failure) when (failure is IOException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    // The client half of an administrator's decision that this PC leaves its shop. The credential is
    // deliberately kept, so that the PC can join again later.
    public static string Forget(DataLayout data, IEnrollmentPlatform platform, ILog log)
    {
        // A server PC has no shop to leave.
        if (File.Exists(data.NodeEnv)) { return PcFinder.ServerPc; }

        File.Delete(data.PcJoinPending);
        File.Delete(data.PcServerAddress);
        File.Delete(data.PcShopName);
        File.Delete(data.PcDeclined);
        File.Delete(data.PrinterPairing);
        HostsFile.Remove(platform.HostsFile, NodeNames.ShopName);
        platform.NameChanged();
        // Defaults with no server or keyPin make Enrolled return null, so the PC is no longer
        // joined.
        File.WriteAllText(data.DesktopDefaults, "{\"schemaVersion\":1}\n", new System.Text.UTF8Encoding());
        platform.OwnByAdministrators(data.DesktopDefaults);
        log.Write("This PC left its shop, at an administrator's request.");
        return PcFinder.Forgotten;
    }

    // A doubt about the network, or a routine cancellation - never a bug to log and tear the PC down on.
    private static bool Unreachable(Exception error, CancellationToken token) =>
        error is HttpRequestException or IOException or SocketException
        || (error is OperationCanceledException && !token.IsCancellationRequested);

    private string? ShopName()
    {
        try { return File.Exists(data.PcShopName) ? File.ReadAllText(data.PcShopName).Trim() : null; }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { return null; }
    }

    private static HashSet<string> ReadDeclined(DataLayout data)
    {
        try { return JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllBytes(data.PcDeclined)) ?? []; }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    private void WriteDeclined()
    {
        string[] shops;
        lock (gate) { shops = declined.ToArray(); }
        // An empty set removes the file rather than writing an empty list.
        if (shops.Length == 0) { File.Delete(data.PcDeclined); return; }
        WriteFile(data.PcDeclined, JsonSerializer.Serialize(shops));
    }

    private static string Name(string raw)
    {
        // Control characters are dropped and the name is capped at 120 characters before trimming.
        // An empty result becomes "This PC".
        var name = new string(raw.Where(c => !char.IsControl(c)).Take(120).ToArray()).Trim();
        return name.Length == 0 ? "This PC" : name;
    }

    private string? ReadCredential()
    {
        if (!File.Exists(data.PcCredential)) { return null; }

        try { return System.Text.Encoding.UTF8.GetString(platform.Unprotect(File.ReadAllBytes(data.PcCredential))); }
        // A credential written by another account cannot be read; the PC goes on without it.
        catch (Exception failure) when (failure is CryptographicException or IOException) { return null; }
    }

    // A file written by another account or machine, or one that cannot be read, is treated as none.
    private T? Load<T>(string path) where T : class
    {
        if (!File.Exists(path)) { return null; }

        try { return JsonSerializer.Deserialize<T>(platform.Unprotect(File.ReadAllBytes(path)), Json); }
        catch (Exception failure) when (failure is CryptographicException or IOException or JsonException) { return null; }
    }

    private void Save(string path, byte[] clear)
    {
        // Protected for this machine, written beside the file and moved into place at once.
        var bytes = platform.Protect(clear);
        // WriteThrough and the flush put the bytes on disk before the move replaces the old file,
        // so a crash leaves either the old file or the new one whole.
        using (var output = new FileStream(path + ".new", FileMode.Create, FileAccess.Write, FileShare.None,
            4096, FileOptions.WriteThrough))
        {
            output.Write(bytes);
            output.Flush(true);
        }

        File.Move(path + ".new", path, overwrite: true);
        // Ownership is set on the final path, after the move.
        platform.OwnByAdministrators(path);
    }

    private void WriteFile(string path, string content)
    {
        // UTF8Encoding without arguments writes no byte-order mark.
        File.WriteAllText(path + ".new", content, new System.Text.UTF8Encoding());
        File.Move(path + ".new", path, overwrite: true);
        platform.OwnByAdministrators(path);
    }

    // What survives a service restart while the server's answer is awaited.
    private sealed record Pending(string Nonce, string Credential, string? PreviousHash, string Pin,
        string Address, string ShopName, bool Refused = false);
    private sealed record EnrolledShop(string Pin, IPAddress? Address);
}
