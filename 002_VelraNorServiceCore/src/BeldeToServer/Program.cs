using System.Diagnostics;
using System.Net;
using System.Text.Json;

namespace VelraNor.NodeService.Core;

/// <summary>
/// BeldeToServer.exe, the node service: one command a run. The admin commands print one JSON line and exit non-zero
/// when they did not succeed; <c>finder</c> serves the desktop's finder pipe until it is stopped.
/// </summary>
internal static class Program
{
    private static Task<int> Main(string[] args)
    {
        var install = InstallLayout.FromExecutable(AppContext.BaseDirectory) with { Windows = OperatingSystem.IsWindows() };
        var data = new DataLayout(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), NodeNames.Folder));
        return Command(args, install, data, new LocalPlatform(), new FileLog(Path.Combine(data.Logs, "node-service.log")));
    }

    internal static async Task<int> Command(string[] args, InstallLayout install, DataLayout data, IEnrollmentPlatform platform, ILog log)
    {
        var environment = ChildEnvironment.Build(Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>()
            .ToDictionary(entry => (string)entry.Key, entry => (string?)entry.Value ?? ""), install.NodeRuntime, install.Windows);
        switch (args)
        {
            case ["owners"]:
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
                return result == PcFinder.Forgotten ? 0 : 1;
            }
            case ["health", ..] when HealthCheck.TimeoutSeconds(args) is { } seconds:
                return await Health.Run(install, data, TimeSpan.FromSeconds(seconds));
            case ["migrate-status"] or ["migrate-resolve", ..] when AdminMigration.Parse(args) is { } prisma:
            {
                var (exitCode, output) = Run(new ProcessSpec(install.NodeExe, ["--env-file=" + data.NodeEnv, install.NodeAdminEntry, .. prisma],
                    install.Server, environment), "", OwnerPassword.Timeout);
                Console.WriteLine(JsonSerializer.Serialize(new { result = exitCode == 0 ? ShopPcs.Ok : ShopPcs.Failed, output = output.TrimEnd() }));
                return exitCode == 0 ? 0 : 1;
            }
            case ["finder"]:
            {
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
                Console.Error.WriteLine("Usage: BeldeToServer owners | owner-password | pcs | remove-pc | forget-shop | "
                    + "health --timeout-seconds N | migrate-status | migrate-resolve --rolled-back|--applied NAME | finder");
                return 2;
        }
    }

    // An admin command needs an administrator (root elsewhere); without one it answers that word.
    private static ShopPcsReply? Administrator() =>
        Environment.IsPrivilegedProcess ? null : ShopPcs.Reply(ShopPcs.AdministratorRequired);

    private static int Answer(ShopPcsReply reply)
    {
        Console.WriteLine(reply.Json);
        return reply.Succeeded || reply.Result == OwnerPassword.PasswordSet ? 0 : 1;
    }

    // The request on standard input, at most ShopPcs.MaxInput characters; a longer one is no request.
    private static string Input()
    {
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
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            if (!process.WaitForExit(timeout))
            {
                process.Kill(entireProcessTree: true);
                return (-1, "");
            }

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
