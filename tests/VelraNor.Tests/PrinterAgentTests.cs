/*
 * Runs the printer agent's core against in-memory fakes, with journals stored in a temporary
 * folder created for each test. Leases flow from the fake Gateway through AgentEngine and
 * PrintExecutor into the fake Printers or Port. The tests then check what was printed, what was
 * reported back and what the Journal holds. Because a folder outlives one Journal, opening a
 * second Journal on it stands in for an agent restart. Other tests cover pairing files and proofs,
 * drawer pulses and their deadlines, drawer-command freshness, length-framed service messages, and
 * retry and pause timing.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using VelraNor.NodeService.Core;
using VelraNor.PrinterAgent.Core;

namespace VelraNor.Tests;

public sealed class PrinterAgentTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for every test, so each test gets its own empty folder
    /// and never sees another test's journal files.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("agent-").FullName;

    /// <summary>
    /// Journals are disposed by their using blocks at the end of the test body, so they are closed
    /// before this recursive delete runs.
    /// </summary>
    public void Dispose() => Directory.Delete(folder, recursive: true);

    /// <summary>
    /// The payload is the kitchen ticket from TicketTests, so executing this lease renders a real
    /// ticket. The job and token defaults let a test build a second lease for the same job by
    /// changing only the token.
    /// </summary>
    private static PrintLease Lease(string job = "job-1", string token = "lease-1")
    {
        var until = DateTimeOffset.UtcNow.AddMinutes(1);
        return new PrintLease(1, job, token, until, "Front", TicketTests.Payload("KITCHEN"), until.AddMinutes(5), 60_000);
    }

    /// <summary>
    /// The lease's first time is five seconds before expires, and its later time is expires itself.
    /// A drawer test can then make the payload's own expiry agree or disagree with the lease.
    /// </summary>
    private static PrintLease Drawer(string payload, DateTimeOffset expires) =>
        new(1, "job-2", "lease-2", expires.AddSeconds(-5), "Front", JsonDocument.Parse(payload).RootElement, expires, 10_000);

    /// <summary>
    /// The "O" format writes round-trip timestamps. The $$ raw string keeps single braces as
    /// literal JSON and interpolates only the {{...}} holes.
    /// </summary>
    private static string DrawerPayload(DateTimeOffset now, DateTimeOffset expires) =>
        $$"""{"schemaVersion":1,"kind":"DRAWER","openDrawer":true,"requestedAt":"{{now:O}}","expiresAt":"{{expires:O}}"}""";

    /// <summary>
    /// Results and Received are public so assertions can read, after a Tick, what the engine
    /// reported. Inspect always describes the attempt as RECEIVED under the lease's own token, and
    /// Discover is never reached by these tests.
    /// </summary>
    private sealed class Gateway(params PrintLease[] jobs) : IDeviceGateway
    {
        private readonly Queue<PrintLease> queue = new(jobs);
        public readonly List<(string Token, PrintResult Result)> Results = [];
        public bool Received;

        /// <summary>
        /// Leases come out in constructor order; once the queue is empty, Claim returns a null
        /// lease. The 5_000 rides along on every answer, and it is the value the idle Tick in the
        /// first test returns.
        /// </summary>
        public Task<ClaimResponse> Claim(CancellationToken token) =>
            Task.FromResult(new ClaimResponse(queue.TryDequeue(out var job) ? job : null, 5_000));

        public Task<ReceiveResponse> Receive(PrintLease lease, CancellationToken token)
        {
            Received = true;
            return Task.FromResult(new ReceiveResponse("RECEIVED", true));
        }

        public Task<ResultResponse> Result(PrintLease lease, PrintResult result, CancellationToken token)
        {
            Results.Add((lease.LeaseToken, result));
            return Task.FromResult(new ResultResponse("DONE", false));
        }

        public Task<AttemptResponse> Inspect(PrintLease lease, CancellationToken token) =>
            Task.FromResult(new AttemptResponse(lease.JobId, "RECEIVED", lease.LeaseToken, lease.LeaseUntil,
                DateTimeOffset.UtcNow, null, null, null, 30_000));

        public Task<DiscoveryResponse> Discover(DiscoveryReport report, CancellationToken token) =>
            throw new NotSupportedException();
    }

    /// <summary>
    /// One object plays both the queue platform and the prepared print. Prepare records the exact
    /// printer name and rendered lines, and Execute counts calls and always reports Spooled.
    /// </summary>
    private sealed class Printers : IQueuePlatform, IPreparedPrint
    {
        public int Printed;
        public (string Printer, IReadOnlyList<string> Lines)? Prepared;
        public QueueInventory Enumerate() => throw new NotSupportedException();
        public IPreparedPrint Prepare(string exactName, Ticket ticket) { Prepared = (exactName, ticket.Lines); return this; }
        public PrintResult Execute() { Printed++; return PrintResult.Spooled; }
        public void Dispose() { }
    }

    [Fact]
    public async Task A_claimed_job_is_received_printed_and_reported_once()
    {
        var gateway = new Gateway(Lease());
        var printers = new Printers();
        var executor = new PrintExecutor(printers, new DrawerQueue(() => new Port()));
        using var journal = new Journal(folder, "device-1");

        // The two engines share only the journal and gateway, so the second Tick proves that
        // nothing is redone. The first Tick claims and finishes the job and returns 0. The second
        // finds the queue empty and returns the gateway's 5_000.
        Assert.Equal(0, await new AgentEngine(journal, gateway, executor).Tick(CancellationToken.None));
        Assert.Equal(5_000, await new AgentEngine(journal, gateway, executor).Tick(CancellationToken.None));

        Assert.Equal(1, printers.Printed);
        Assert.Equal([("lease-1", PrintResult.Spooled)], gateway.Results);
        var done = Assert.Single(journal.All());
        Assert.Equal((AttemptStage.Done, PrintResult.Spooled), (done.Stage, done.Result));
    }

    [Fact]
    public async Task An_attempt_left_executing_is_reported_uncertain_after_a_restart_and_never_printed_again()
    {
        // Advancing the saved attempt through ReceivePending to Executing, then disposing, leaves
        // the journal as if the process died mid-print.
        using (var before = new Journal(folder, "device-1"))
        {
            var saved = before.Save(Lease());
            before.Update(before.Update(saved, AttemptStage.ReceivePending), AttemptStage.Executing);
        }

        var gateway = new Gateway();
        var printers = new Printers();
        using var journal = new Journal(folder, "device-1");
        // The gateway queue is empty, so anything this Tick reports must come from the reopened
        // journal rather than a new claim.
        await new AgentEngine(journal, gateway, new PrintExecutor(printers, new DrawerQueue(() => new Port()))).Tick(CancellationToken.None);

        Assert.Equal(0, printers.Printed);
        Assert.Equal([("lease-1", PrintResult.Uncertain)], gateway.Results);
        Assert.Empty(journal.Pending());
        // The same job is never leased into a second print while its first may have printed.
        Assert.Throws<InvalidDataException>(() => journal.Save(Lease(token: "lease-2")));
    }

    [Fact]
    public void The_journal_keeps_to_its_device_and_its_frozen_jobs()
    {
        // A second lease for the job is refused when it names another printer, and a job id
        // containing a space is refused outright. Discovery sequence numbers start at 1 and
        // increase by one per call.
        using (var journal = new Journal(folder, "device-1"))
        {
            journal.Save(Lease());
            Assert.Throws<InvalidDataException>(() => journal.Save(Lease(token: "lease-2") with { PrinterKey = "Back" }));
            Assert.Throws<InvalidDataException>(() => journal.Save(Lease("bad job")));
            Assert.Equal(1, journal.NextDiscoverySequence());
            Assert.Equal(2, journal.NextDiscoverySequence());
        }

        // The folder now belongs to device-1, so opening it under another device id throws.
        Assert.Throws<InvalidDataException>(() => new Journal(folder, "device-2"));
    }

    [Fact]
    public void A_pairing_file_written_by_setup_pairs_the_agent_with_its_server()
    {
        var keyPin = KeyPin.Of(Encoding.ASCII.GetBytes("a server key"));
        var file = PrinterPairing.Content(PrinterPairing.NewSecret(), keyPin, "pc-7");
        // Changing the pc id leaves the extracted secret unchanged, so Secret reads only the
        // secret part of the file.
        Assert.Equal(PrinterPairing.Secret(file), PrinterPairing.Secret(file.Replace("pc-7", "pc-8")));

        var machine = MachinePairing.Parse(Encoding.UTF8.GetBytes(file));
        Assert.Equal(("https://pos.internal:47800", keyPin, "pc-7"), (machine.Server, machine.KeyPin, machine.PcId));

        // The pending credential carries a fresh secret and the server parsed from the file.
        // Accept later keeps that secret and replaces only the id.
        var pending = new DeviceCredential("pending", Pairing.NewSecret(), machine.Server);
        var request = Pairing.Request(pending, machine, "Till 1", DateTimeOffset.UtcNow);
        // What the server checks with the secret of the same file.
        Assert.Equal(Pairing.Proof(PrinterPairing.Secret(file)!, pending.Secret, request.IssuedAt, "Till 1"), request.Proof);
        Assert.Equal("pc-7", request.PcId);

        // The node proof is built from the machine secret in the file. A proof built from any
        // other secret must make Accept throw, as the next assertion shows.
        var proof = Pairing.NodeProof(machine.Secret, "device-9", pending.Secret);
        var paired = Pairing.Accept(pending, machine, new PairResponse("device-9", "shop", "main", 1, false, proof));
        Assert.Equal(new DeviceCredential("device-9", pending.Secret, machine.Server), paired);
        Assert.Throws<InvalidDataException>(() => Pairing.Accept(pending, machine,
            new PairResponse("device-9", "shop", "main", 1, false, Pairing.NodeProof(Pairing.NewSecret(), "device-9", pending.Secret))));
        // Parse checks the key pin, so replacing it with arbitrary text makes the file invalid.
        Assert.Throws<InvalidDataException>(() => MachinePairing.Parse(
            Encoding.UTF8.GetBytes(file.Replace(keyPin, "not-a-pin"))));
    }

    /// <summary>
    /// The opens flag decides whether Open succeeds. Write keeps the last pulse it was given, so a
    /// test can see whether any bytes reached the port at all.
    /// </summary>
    private sealed class Port(bool opens = true) : IRawDrawerPort
    {
        public byte[]? Sent;
        public bool Aborted;
        public bool Open(string exactName) => opens;
        public bool Begin() => true;
        public bool Write(byte[] pulse, out uint written) { Sent = pulse; written = (uint)pulse.Length; return true; }
        public bool End() => true;
        public void Abort() => Aborted = true;
        public void Dispose() { }
    }

    [Fact]
    public void The_drawer_pulse_is_sent_only_while_its_deadline_is_open()
    {
        // The default profile's pulse is pinned byte for byte. Raising the on time to 600 ms makes
        // Pulse throw RENDER_FAILED instead of producing bytes.
        var pulse = DrawerProfile.Default("Front").Pulse();
        Assert.Equal(new byte[] { 0x1B, 0x70, 0, 25, 250 }, pulse);
        Assert.Equal("RENDER_FAILED", Assert.Throws<PreparationException>(() =>
            (DrawerProfile.Default("Front") with { OnMilliseconds = 600 }).Pulse()).Code);

        // The deadline starts at the current timestamp with a 30_000 window, so it is still open
        // when Execute runs immediately after.
        var open = new LocalDeadline(TimeProvider.System, TimeProvider.System.GetTimestamp(), 30_000);
        var port = new Port();
        Assert.Equal(PrintResult.Spooled, new PreparedDrawer("Front", pulse, open, () => port).Execute());
        Assert.Equal(pulse, port.Sent);

        // When the port cannot be opened, the result is NotPrinted("PRINTER_OFFLINE") rather than
        // an exception.
        Assert.Equal(PrintResult.NotPrinted("PRINTER_OFFLINE"),
            new PreparedDrawer("Front", pulse, open, () => new Port(opens: false)).Execute());
    }

    [Fact]
    public void The_executor_prints_tickets_on_the_lease_printer_pulses_drawers_and_refuses_what_it_cannot_do()
    {
        var printers = new Printers();
        var port = new Port();
        var executor = new PrintExecutor(printers, new DrawerQueue(() => port));
        var open = new LocalDeadline(TimeProvider.System, TimeProvider.System.GetTimestamp(), 30_000);
        var now = DateTimeOffset.UtcNow;

        // The printer comes from the lease's PrinterKey, not from the payload. Its first line, BON
        // CUISINE, is the kitchen-ticket header.
        Assert.Equal(PrintResult.Spooled, executor.Prepare(Lease() with { PrinterKey = "Kitchen" }, open).Execute());
        Assert.Equal(("Kitchen", "BON CUISINE"), (printers.Prepared!.Value.Printer, printers.Prepared.Value.Lines[0]));
        Assert.Equal(PrintResult.Spooled, executor.Prepare(Drawer(DrawerPayload(now, now.AddSeconds(20)), now.AddSeconds(20)), open).Execute());
        Assert.Equal(DrawerProfile.Default("Front").Pulse(), port.Sent);

        // A RECEIPT payload with no receipt or order data fails at Prepare, before anything is
        // executed.
        var malformed = Lease() with { Payload = JsonDocument.Parse("""{"schemaVersion":1,"openDrawer":false,"kind":"RECEIPT"}""").RootElement };
        Assert.Equal("RENDER_FAILED", Assert.Throws<PreparationException>(() => executor.Prepare(malformed, open)).Code);
        // A drawer lease prepared against a 1_000 window ends as NotPrinted("UNKNOWN"), and Sent
        // staying null shows no pulse was written.
        var late = new LocalDeadline(TimeProvider.System, TimeProvider.System.GetTimestamp(), 1_000);
        var stalePort = new Port();
        Assert.Equal(PrintResult.NotPrinted("UNKNOWN"), new PrintExecutor(printers, new DrawerQueue(() => stalePort))
            .Prepare(Drawer(DrawerPayload(now, now.AddSeconds(20)), now.AddSeconds(20)), late).Execute());
        Assert.Null(stalePort.Sent);
    }

    [Fact]
    public void A_drawer_command_must_be_fresh_and_say_so()
    {
        var now = DateTimeOffset.UtcNow;
        string Payload(DateTimeOffset expires) => DrawerPayload(now, expires);

        // Validation passes when the payload's expiry, 20 seconds ahead, matches the lease's
        // expiry.
        DrawerCommand.Validate(Drawer(Payload(now.AddSeconds(20)), now.AddSeconds(20)));
        // Three cases are rejected. In the first, the expiry is five minutes ahead. In the second,
        // the payload says 20 seconds while the lease says 25. In the third, the payload does not
        // ask to open the drawer: "true" occurs only at openDrawer, so the Replace flips exactly
        // that field.
        foreach (var stale in new[]
                 {
                     Drawer(Payload(now.AddMinutes(5)), now.AddMinutes(5)),
                     Drawer(Payload(now.AddSeconds(20)), now.AddSeconds(25)),
                     Drawer(Payload(now.AddSeconds(20)).Replace("true", "false"), now.AddSeconds(20)),
                 })
        {
            Assert.Equal("RENDER_FAILED", Assert.Throws<PreparationException>(() => DrawerCommand.Validate(stale)).Code);
        }
    }

    [Fact]
    public async Task Service_messages_are_framed_by_their_length()
    {
        using var stream = new MemoryStream();
        await ServiceMessages.Write(stream, new ServiceRequest(1, "PAUSE"), CancellationToken.None);
        // The first four bytes are a little-endian Int32 equal to the number of bytes after them.
        Assert.Equal(stream.Length - 4, BinaryPrimitives.ReadInt32LittleEndian(stream.GetBuffer()));
        stream.Position = 0;
        Assert.Equal(new ServiceRequest(1, "PAUSE"), await ServiceMessages.Read<ServiceRequest>(stream, CancellationToken.None));

        // A request with a 5000-character command is refused on write. On read, a declared length
        // of 0 is invalid data, and a declared 9 with one byte left ends the stream early.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            ServiceMessages.Write(new MemoryStream(), new ServiceRequest(1, new string('x', 5000)), CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            ServiceMessages.Read<ServiceRequest>(new MemoryStream([0, 0, 0, 0]), CancellationToken.None));
        await Assert.ThrowsAsync<EndOfStreamException>(() =>
            ServiceMessages.Read<ServiceRequest>(new MemoryStream([9, 0, 0, 0, 1]), CancellationToken.None));
    }

    [Fact]
    public void Retries_back_off_within_their_bounds_and_a_pause_runs_out()
    {
        // Attempt 1 waits 4 s and attempt 9 is capped at 60 s. A 5-minute server hint is used as
        // given, a 3-hour hint is clamped to Longest, and attempt 0 is out of range.
        Assert.Equal(TimeSpan.FromSeconds(4), RetryPolicy.Delay(1));
        Assert.Equal(TimeSpan.FromSeconds(60), RetryPolicy.Delay(9));
        Assert.Equal(TimeSpan.FromMinutes(5), RetryPolicy.Delay(1, TimeSpan.FromMinutes(5)));
        Assert.Equal(RetryPolicy.Longest, RetryPolicy.Delay(1, TimeSpan.FromHours(3)));
        Assert.Equal(RetryPolicy.NoAnswerLongest, RetryPolicy.NoAnswerDelay(7));
        Assert.Throws<ArgumentOutOfRangeException>(() => RetryPolicy.Delay(0));

        // A Pause never begun has nothing left. Right after Begin, nearly the whole minute
        // remains, hence the 50 s to 1 min range.
        var pause = new Pause();
        Assert.Equal(TimeSpan.Zero, pause.Left(TimeSpan.FromMinutes(1)));
        pause.Begin();
        Assert.InRange(pause.Left(TimeSpan.FromMinutes(1)), TimeSpan.FromSeconds(50), TimeSpan.FromMinutes(1));
    }
}
