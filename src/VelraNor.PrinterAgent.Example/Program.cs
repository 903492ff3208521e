using System.Text.Json;
using VelraNor.PrinterAgent.Core;

namespace VelraNor.PrinterAgent.Example;

/// <summary>
/// What the printer agent service does with the core, and no more: pairs with the PC's server when it holds no
/// credential, reports its printers, then prints the jobs it leases until it is stopped (Ctrl+C).
/// Usage: PrinterAgentExample PAIRING_FILE STATE_FOLDER DEVICE_FOLDER
/// </summary>
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        // The pattern matches exactly three arguments. Any other count prints usage and exits with
        // 2, before anything is read or created.
        if (args is not [var pairingFile, var stateFolder, var deviceFolder])
        {
            Console.Error.WriteLine("Usage: PrinterAgentExample PAIRING_FILE STATE_FOLDER DEVICE_FOLDER");
            return 2;
        }
        using var stop = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive, so Ctrl+C only cancels the token. The loop
        // then ends and the journal and gateway are disposed.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        var machine = MachinePairing.Parse(File.ReadAllBytes(pairingFile));
        var credentials = new CredentialFile(Path.Combine(stateFolder, "credential.json"));
        if (!credentials.Exists)
        {
            using var pairing = new DeviceGateway(machine.Server, ServerPin.Handler(machine.KeyPin));
            var pending = new DeviceCredential("pending", Pairing.NewSecret(), machine.Server);
            // When the pairing names a PC, the request is stamped with the time the server
            // reports, in Unix milliseconds. Otherwise the local UTC clock is used.
            var now = machine.PcId is null ? DateTimeOffset.UtcNow : DateTimeOffset.FromUnixTimeMilliseconds(await pairing.PairingTime(stop.Token));
            var request = Pairing.Request(pending, machine, Pairing.ComputerName(Environment.MachineName), now);
            // The credential is saved only after LocalPair answers. A failed or cancelled pairing
            // leaves no file, so the next start pairs again.
            credentials.Save(Pairing.Accept(pending, machine, await pairing.LocalPair(request, stop.Token)));
            Console.WriteLine("Paired with " + machine.Server);
        }
        var credential = credentials.Load();
        using var journal = new Journal(Path.Combine(stateFolder, "journal"), credential.DeviceId + "@" + credential.Server);
        using var gateway = new DeviceGateway(credential, ServerPin.Handler(machine.KeyPin));
        var printers = new FilePrinters(deviceFolder);
        var inventory = printers.Enumerate();
        // The sequence comes from the journal before the report is sent. The sequence the server
        // returns goes back to the journal only after Discover succeeds.
        var report = await gateway.Discover(new DiscoveryReport(journal.NextDiscoverySequence(), inventory.Complete, inventory.Printers), stop.Token);
        journal.ObserveDiscoverySequence(report.Sequence);
        Console.WriteLine("Printers: " + string.Join(", ", inventory.Printers.Select(printer => printer.Name)));
        var engine = new AgentEngine(journal, gateway, new PrintExecutor(printers, new DrawerQueue(() => new FileDrawerPort(deviceFolder))));
        var failures = 0;
        while (!stop.IsCancellationRequested)
        {
            TimeSpan wait;
            try
            {
                wait = TimeSpan.FromMilliseconds(await engine.Tick(stop.Token));
                // A successful tick resets the count, so the backoff after the next failure starts
                // again from the first step.
                failures = 0;
            }
            catch (GatewayException error) when (error.StopsAgent)
            {
                Console.Error.WriteLine(error.Message + " The agent stops.");
                return 1;
            }
            catch (GatewayException error)
            {
                // The count is raised before use, so the first failure passes 1.
                wait = RetryPolicy.Delay(++failures, error.RetryAfter, Random.Shared.NextDouble());
                Console.Error.WriteLine($"{error.Message} Trying again in {wait.TotalSeconds:0} s.");
            }
            catch (Exception error) when (error is HttpRequestException || error is OperationCanceledException && !stop.IsCancellationRequested)
            {
                // A cancellation that did not come from stop, such as a timed-out request, counts
                // as no answer. One caused by stop is caught below and ends the loop.
                wait = RetryPolicy.NoAnswerDelay(++failures, Random.Shared.NextDouble());
                Console.Error.WriteLine($"{error.Message} Trying again in {wait.TotalSeconds:0} s.");
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            // The wait watches the stop token, so Ctrl+C during a backoff exits with 0 at once.
            try { await Task.Delay(wait, stop.Token); }
            catch (OperationCanceledException) { break; }
        }
        return 0;
    }

    private sealed class CredentialFile(string path) : ICredentialFile
    {
        public string Path => path;
        public bool Exists => File.Exists(path);
        public DeviceCredential Load() => JsonSerializer.Deserialize<DeviceCredential>(File.ReadAllBytes(path), Wire.Json)!;

        public void Save(DeviceCredential value)
        {
            // The state folder is created on the first save.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json));
        }

        public void Delete() => File.Delete(path);
    }
}
