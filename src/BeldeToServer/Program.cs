using System.Diagnostics;
using System.Net;
using System.ServiceProcess;
using System.Text.Json;

namespace VelraNor.NodeService.Core;

/// <summary>
/// BeldeToServer.exe, the node service: one command a run. <c>setup</c> sets up this PC as kind.txt says and exits with
/// the SetupResult; <c>run</c> is the service, keeping the shop API up until it is stopped. The admin commands print
/// one JSON line and exit non-zero when they did not succeed; <c>finder</c> serves the desktop's finder pipe until it
/// is stopped.
/// </summary>
internal static class Program
{
    private static Task<int> Main(string[] args)
    {
        // Windows is set from the running system, replacing whatever FromExecutable gave.
        var install = InstallLayout.FromExecutable(AppContext.BaseDirectory) with { Windows = OperatingSystem.IsWindows() };
        var data = new DataLayout(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), NodeNames.Folder));
        // Only these two commands read a request from standard input.
        if (args is ["owner-password"] or ["remove-pc"])
        {
            // The desktop writes its request in UTF-8.
            Console.InputEncoding = new System.Text.UTF8Encoding(false);
        }

        return Command(args, install, data, new LocalPlatform(install, data), new FileLog(Path.Combine(data.Logs, "node-service.log")));
    }

    internal static async Task<int> Command(string[] args, InstallLayout install, DataLayout data, IEnrollmentPlatform platform, ILog log)
    {
        var environment = ChildEnvironment.Build(LocalPlatform.Variables, install.NodeRuntime, install.Windows);
        switch (args)
        {
            case ["setup"] when platform is ISetupPlatform setupPlatform:
            {
                // The log's file is written once setup has secured its folder.
                var file = log as FileLog;
                // Held lines are written when setup calls FoldersSecured; until then they go only
                // to standard error.
                file?.Hold();
                var setup = new NodeSetup(install, data, setupPlatform, log) { FoldersSecured = file is null ? null : file.Release };
                // Only a kind.txt of exactly "cashier" after trimming runs the cashier setup; a
                // missing file runs the full setup.
                var cashier = File.Exists(install.KindFile) && File.ReadAllText(install.KindFile).Trim() == "cashier";
                var result = cashier ? setup.RunCashier() : setup.Run();
                log.Write($"Setup ended: {result}.");
                // The exit code is the SetupResult's value.
                return (int)result;
            }
            case ["run"] when platform is LocalPlatform local:
                return await Service.Run(NodeNames.NodeService, token => Serve(install, data, local, log, token));
            case ["owners"]:
                // Administrator() comes first, so for an unprivileged caller the command never
                // runs.
                return Answer(Administrator() ?? OwnerPassword.List(install, data, environment, Run));
            case ["owner-password"]:
                return Answer(Administrator() ?? OwnerPassword.Set(install, data, environment, Input(), Run));
            case ["pcs"]:
                return Answer(Administrator() ?? ShopPcs.List(install, data, environment, Run));
            case ["remove-pc"]:
                return Answer(Administrator() ?? ShopPcs.Remove(install, data, environment, Input(), Run));
            case ["forget-shop"]:
            {
                var result = Administrator()?.Result ?? PcFinder.Forget(data, platform, log);
                Console.WriteLine(JsonSerializer.Serialize(new { result }));
                // Exit code 0 only for Forgotten, the refusal included.
                return result == PcFinder.Forgotten ? 0 : 1;
            }
            // health without a usable timeout falls through to the usage text.
            case ["health", ..] when HealthCheck.TimeoutSeconds(args) is { } seconds:
                return await Health.Run(install, data, TimeSpan.FromSeconds(seconds));
            case ["migrate-status"] or ["migrate-resolve", ..] when AdminMigration.Parse(args) is { } prisma:
            {
                if (Administrator() is { } refused) { return Answer(refused); }
                var (exitCode, output) = Run(new ProcessSpec(install.NodeExe, ["--env-file=" + data.NodeEnv, install.NodeAdminEntry, .. prisma],
                    install.Server, environment), "", OwnerPassword.Timeout);
                Console.WriteLine(JsonSerializer.Serialize(new { result = exitCode == 0 ? ShopPcs.Ok : ShopPcs.Failed, output = output.TrimEnd() }));
                return exitCode == 0 ? 0 : 1;
            }
            case ["finder"]:
            {
                // A set address must parse as an IP address, or IPAddress.Parse throws; unset or
                // empty means broadcast.
                var target = Environment.GetEnvironmentVariable("BELDETO_FINDER_ADDRESS") is { Length: > 0 } setting
                    ? IPAddress.Parse(setting) : IPAddress.Broadcast;
                var finder = new PcFinder(data, platform, new NetworkShopFinder(target), new PinnedServerLink(), Environment.MachineName, log);
                return await Service.Run(NodeNames.FinderService, async token =>
                {
                    await FinderService.Run(finder, log, token);
                    return 0;
                });
            }
            default:
                Console.Error.WriteLine("Usage: BeldeToServer setup | run | owners | owner-password | pcs | remove-pc | forget-shop | "
                    + "health --timeout-seconds N | migrate-status | migrate-resolve --rolled-back|--applied NAME | finder");
                // Exit code 2 is kept for usage, apart from 1 for a command that failed.
                return 2;
        }
    }

    // The service: its folders are checked first, and a logs folder that cannot be proven safe, or a PC without
    // node.env, ends it as a failure once it is seen running. Degraded folders are warnings for the dashboard.
    private static async Task<int> Serve(InstallLayout install, DataLayout data, LocalPlatform platform, ILog log, CancellationToken stop)
    {
        var file = log as FileLog;
        file?.Hold();
        var check = ServiceFolders.Check(data, platform, log.Write);
        // Refused folders keep the log held, so its lines never reach the file; a missing node.env
        // releases it first.
        if (check.Refuse || !File.Exists(data.NodeEnv))
        {
            if (!check.Refuse) { file?.Release(); }
            log.Write(check.Refuse ? "The service's folders are not safe." : $"{data.NodeEnv} is missing: run setup on this PC first.");
            var code = 0;
            // The exit code is whatever ServiceFailure.End hands back; 0 if it never calls back.
            ServiceFailure.End(WaitUntilRunning, exit => code = exit);
            return code;
        }

        file?.Release();
        var warnings = Path.Combine(data.Logs, NodeWarnings.FileName);
        // This check's FOLDER_UNSAFE and BACKUPS_OFF lines replace the earlier ones; every other
        // warning line is kept.
        var kept = File.Exists(warnings)
            ? File.ReadLines(warnings).Where(line => !line.StartsWith("FOLDER_UNSAFE ") && !line.StartsWith("BACKUPS_OFF ")).ToList() : [];
        File.WriteAllLines(warnings, [.. kept, .. ServiceFolders.Warnings(data, check)]);
        return (int)await Supervisor(install, data, platform, log).RunAsync(stop);
    }

    private static void WaitUntilRunning(TimeSpan limit)
    {
        // Only as a Windows service is there anything to wait for; otherwise it returns at once.
        if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
        {
            using var service = new ServiceController(NodeNames.NodeService);
            service.WaitForStatus(ServiceControllerStatus.Running, limit);
        }
    }

    // The supervisor of this node: the node init entry migrates and the server entry is the API, both with node.env;
    // the database is the one node.env names, which this service starts and watches only when it is the bundled one.
    // Its states are recorded where health reads them, and a recorded restore holds it.
    internal static NodeSupervisor Supervisor(InstallLayout install, DataLayout data, LocalPlatform platform, ILog log)
    {
        var environment = ChildEnvironment.Build(LocalPlatform.Variables, install.NodeRuntime, install.Windows);
        var settings = NodeSettings.Parse(File.ReadAllText(data.NodeEnv));
        var url = new Uri(settings["DATABASE_URL"]);
        // A URL without a port means 5432.
        var database = new DatabaseAddress(url.Host, url.Port < 0 ? 5432 : url.Port);
        // Only a bundled database gives the supervisor a way to identify and start it.
        var bundled = NodeSettings.BundledDatabasePassword(settings) is not null;
        ProcessSpec Node(string entry, IReadOnlyDictionary<string, string> variables) =>
            new(install.NodeExe, ["--env-file=" + data.NodeEnv, entry], install.Server, variables);
        return new NodeSupervisor(Node(install.NodeInitEntry, environment),
            Node(install.ServerEntry, new Dictionary<string, string>(environment) { ["PRINTER_PAIRING_FILE"] = data.PrinterPairing }),
            token => NodeSupervisor.Accepts(database, token), log)
        {
            // The state is written with a trailing newline.
            State = state => File.WriteAllText(data.NodeStateFile, state + "\n"),
            RestoreInProgress = () => File.Exists(data.NodeStateFile)
                && NodeState.Word(File.ReadAllText(data.NodeStateFile)) == NodeState.RestoreInProgress,
            DatabaseIdentity = bundled ? platform.DatabaseIdentity : null,
            StartDatabase = bundled ? platform.StartDatabase : null,
        };
    }

    // An admin command needs an administrator (root elsewhere); without one it answers that word.
    private static ShopPcsReply? Administrator() =>
        Environment.IsPrivilegedProcess ? null : ShopPcs.Reply(ShopPcs.AdministratorRequired);

    private static int Answer(ShopPcsReply reply)
    {
        Console.WriteLine(reply.Json);
        // PasswordSet counts as success even when Succeeded is false.
        return reply.Succeeded || reply.Result == OwnerPassword.PasswordSet ? 0 : 1;
    }

    // The request on standard input, at most ShopPcs.MaxInput characters; a longer one is no request.
    private static string Input()
    {
        // One character more than the maximum is read to tell a longer input apart: with a maximum
        // of 100, reading 101 characters gives "".
        var buffer = new char[ShopPcs.MaxInput + 1];
        var read = 0;
        int count;
        while (read < buffer.Length && (count = Console.In.Read(buffer, read, buffer.Length - read)) > 0)
        {
            read += count;
        }

        return read > ShopPcs.MaxInput ? "" : new string(buffer, 0, read);
    }

    // Runs a tool with its input, waiting at most the timeout; what it writes to standard error is passed on.
    public static (int ExitCode, string Output) Run(ProcessSpec spec, string input, TimeSpan timeout)
    {
        try
        {
            using var process = Process.Start(spec.StartInfo())!;
            // Both streams are read before input is written, so a tool that fills one pipe does
            // not stop waiting for its reader.
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            if (!process.WaitForExit(timeout))
            {
                process.Kill(entireProcessTree: true);
                // On timeout the output and standard error are dropped and -1 is returned.
                return (-1, "");
            }

            // Standard error is passed on only once the tool has exited.
            Console.Error.Write(errors.Result);
            return (process.ExitCode, output.Result);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            Console.Error.WriteLine($"{spec.File} could not run: {ex.Message}");
            return (-1, "");
        }
    }
}
