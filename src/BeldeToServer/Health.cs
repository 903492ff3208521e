using System.Globalization;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.Json;
using Mono.Unix;
using Mono.Unix.Native;

namespace VelraNor.NodeService.Core;

/// <summary>
/// <c>health --timeout-seconds N</c>: what the service manager says of the two services, whether the API answers on
/// its loopback origin with the node's own key and from the node service's own process, and the state the node
/// recorded, judged by HealthCheck until the verdict is final or the time is up. Elsewhere there is no Windows
/// service manager, so a service is its process, read from /proc: the node service is BeldeToServer.exe running
/// <c>run</c>, and the database service is the cluster's running server. Root stands for the node service's account
/// and postgres for the database service's.
/// </summary>
public static class Health
{
    /// <summary>
    /// Evaluates at least once even with a zero limit, then once a second. Exit code 0 only for
    /// Healthy.
    /// </summary>
    public static async Task<int> Run(InstallLayout install, DataLayout data, TimeSpan limit)
    {
        var until = DateTimeOffset.UtcNow + limit;
        string word;
        while (true)
        {
            var database = Observe(NodeNames.DatabaseService, install, data, out _);
            var node = Observe(NodeNames.NodeService, install, data, out var nodeProcess);
            var answered = await Answers(data);
            var state = File.Exists(data.NodeStateFile) ? File.ReadAllText(data.NodeStateFile).Trim() : null;
            // Ownership of the port is only looked at when the API answered; otherwise it is
            // passed as false.
            word = HealthCheck.Evaluate(database, node, answered, answered && Owned(nodeProcess),
                DatabaseCommand(install, data), NodeCommand(install), state);
            // The deadline is checked after evaluating, so a verdict reached on the last round is
            // kept, and a word that is not final is printed as it stands.
            if (HealthCheck.IsFinal(word) || DateTimeOffset.UtcNow >= until)
            {
                break;
            }

            await Task.Delay(TimeSpan.FromSeconds(1));
        }

        Console.WriteLine(JsonSerializer.Serialize(new { result = word }));
        return word == HealthCheck.Healthy ? 0 : 1;
    }

    // The commands the installer registers the services with. Elsewhere the database's is its server's command line
    // as run starts it, with the options of setup's temporary start.
    public static string NodeCommand(InstallLayout install) => $"\"{install.NodeServiceExe}\" run";

    /// <summary>
    /// Elsewhere only the last of setup's temporary start arguments, built with an empty log path,
    /// follows the cluster folder.
    /// </summary>
    public static string DatabaseCommand(InstallLayout install, DataLayout data) => OperatingSystem.IsWindows()
        ? $"\"{install.Tool("pg_ctl")}\" runservice -N \"{NodeNames.DatabaseService}\" -D \"{data.Database}\" -w"
        : $"\"{install.Tool("postgres")}\" -D {data.Database} {DatabaseSetup.TemporaryStartArguments(data.Database, "")[^1]}";

    // The API's health on the loopback origin, trusting only the key the node keeps.
    private static async Task<bool> Answers(DataLayout data)
    {
        try
        {
            // A key file that is missing, unreadable or cannot be parsed makes the API count as
            // not answering, through the catch below.
            var pin = KeyPin.OfPrivateKey(await File.ReadAllTextAsync(data.TlsKey));
            using var client = new HttpClient(PinnedServerLink.Handler(pin)) { Timeout = TimeSpan.FromSeconds(5) };
            var health = await client.GetFromJsonAsync<JsonElement>(NodeNames.LoopbackOrigin + "/health");
            // Only a string "status" of "ok" counts; any other body is not an answer.
            return health.TryGetProperty("status", out var status) && status.GetString() == "ok";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException
            or TaskCanceledException or JsonException or ArgumentException or System.Security.Cryptography.CryptographicException)
        {
            return false;
        }
    }

    private static ServiceObservation Observe(string name, InstallLayout install, DataLayout data, out int process)
    {
        // 0 means no process is known, and Owned then gives false.
        process = 0;
        if (!OperatingSystem.IsWindows())
        {
            return ObserveProcess(name, install, data, out process);
        }

        // The registry key alone decides Missing. Its ImagePath and ObjectName are reported as the
        // command and the account.
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{name}");
        if (key is null)
        {
            return new ServiceObservation(ServiceState.Missing, "", "");
        }

        using var service = new ServiceController(name);
        var status = new StatusProcess();
        // If the query fails, the process stays 0.
        if (QueryServiceStatusEx(service.ServiceHandle, 0, ref status, Marshal.SizeOf<StatusProcess>(), out _))
        {
            process = (int)status.ProcessId;
        }

        // Paused and any other status count as Stopped.
        var state = service.Status switch
        {
            ServiceControllerStatus.Running => ServiceState.Running,
            ServiceControllerStatus.StartPending => ServiceState.Starting,
            ServiceControllerStatus.StopPending => ServiceState.Stopping,
            _ => ServiceState.Stopped,
        };
        return new ServiceObservation(state, key.GetValue("ImagePath") as string ?? "", key.GetValue("ObjectName") as string ?? "");
    }

    // A service whose program or cluster is not installed is missing, and one with no such process stopped, with the
    // command and account its install gives it. A running one's command is its process's command line, and an owner
    // that is not the service's account is named as it is.
    private static ServiceObservation ObserveProcess(string name, InstallLayout install, DataLayout data, out int process)
    {
        var node = name == NodeNames.NodeService;
        process = 0;
        // For the database, the cluster's version file stands for an installed cluster.
        if (!File.Exists(node ? install.NodeServiceExe : data.DatabaseVersionFile))
        {
            return new ServiceObservation(ServiceState.Missing, "", "");
        }

        var program = node ? install.NodeServiceExe : install.Tool("postgres");
        process = node
            ? Processes().FirstOrDefault(pid =>
                pid != Environment.ProcessId && SameFile($"/proc/{pid}/exe", program) && Arguments(pid) is [_, "run", ..])
            : int.Parse(new LocalPlatform(install, data).DatabaseIdentity() ?? "0", CultureInfo.InvariantCulture);
        // A process that ended between being found and being read has an empty command line, and
        // counts as stopped.
        if (process == 0 || Arguments(process) is not [_, .. var arguments])
        {
            return new ServiceObservation(ServiceState.Stopped, node ? NodeCommand(install) : DatabaseCommand(install, data),
                NodeNames.VirtualAccount(name));
        }

        // When the executable is the expected file, the expected path is reported, so a path spelt
        // otherwise still matches the registered command; if not, the real target is shown.
        var running = SameFile($"/proc/{process}/exe", program) ? program : new FileInfo($"/proc/{process}/exe").LinkTarget;
        var owner = new UnixFileInfo($"/proc/{process}").OwnerUser.UserName;
        // An owner of root, or of postgres for the database, is reported as the service's virtual
        // account, so it compares with the Windows account name.
        return new ServiceObservation(ServiceState.Running, string.Join(' ', [$"\"{running}\"", .. arguments]),
            owner == (node ? "root" : "postgres") ? NodeNames.VirtualAccount(name) : owner);
    }

    private static IEnumerable<int> Processes() =>
        Directory.EnumerateDirectories("/proc").Select(Path.GetFileName).Where(entry => entry!.All(char.IsAsciiDigit)).Select(int.Parse!);

    // A process's command line; nothing once it has ended.
    private static string[] Arguments(int process)
    {
        try
        {
            // cmdline separates arguments with NULs and ends with one; trimming it first avoids an
            // empty last argument, e.g. "exe\0run\0" gives ["exe", "run"].
            return File.ReadAllText($"/proc/{process}/cmdline").TrimEnd('\0').Split('\0');
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Device and inode are compared, so two paths to the same file match; a path that cannot be
    /// stat'ed gives false.
    /// </summary>
    private static bool SameFile(string one, string other) =>
        Syscall.stat(one, out var first) == 0 && Syscall.stat(other, out var second) == 0
        && first.st_dev == second.st_dev && first.st_ino == second.st_ino;

    // Whether the API port is held by the node service's process or its children alone.
    private static bool Owned(int nodeProcess)
    {
        if (nodeProcess == 0)
        {
            return false;
        }

        return HealthCheck.ListenersBelongTo(Listeners(NodeNames.ApiPort), ParentOf, nodeProcess);
    }

    // The processes listening on a local port, from Windows' TCP table; elsewhere, the processes holding a socket that
    // /proc lists as listening on the port on every address or on the loopback.
    public static IReadOnlyList<int> Listeners(int port)
    {
        if (!OperatingSystem.IsWindows())
        {
            // A row needs at least ten fields because the socket inode is field 9. Field 1 is the
            // local address and port in hex, e.g. a port of 443 appears as 01BB, and field 3 is
            // the state.
            var sockets = new[] { "/proc/net/tcp", "/proc/net/tcp6" }.Where(File.Exists)
                .SelectMany(table => File.ReadLines(table).Skip(1))
                .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Where(row => row.Length > 9 && row[1].Split(':') is [var address, var bound] && row[3] == "0A"
                    && int.Parse(bound, NumberStyles.HexNumber, CultureInfo.InvariantCulture) == port
                    && (address.All(digit => digit == '0')
                        || address is "0100007F" or "00000000000000000000000001000000" or "0000000000000000FFFF00000100007F"))
                .Select(row => $"socket:[{row[9]}]").ToHashSet();
            // A process is a listener when one of its descriptors links to one of those sockets,
            // written as socket:[inode].
            return Processes().Where(pid =>
            {
                try
                {
                    return Directory.EnumerateFileSystemEntries($"/proc/{pid}/fd")
                        .Any(fd => new FileInfo(fd).LinkTarget is { } target && sockets.Contains(target));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Processes of other users, or ones that ended meanwhile, are skipped.
                    return false;
                }
            }).ToList();
        }

        var size = 0;
        // The first call only learns the size. If the table grows before the second call, that
        // call fails and no listeners are returned.
        GetExtendedTcpTable(null, ref size, false, 2, 3, 0);
        var table = new byte[size];
        return GetExtendedTcpTable(table, ref size, false, 2, 3, 0) == 0 ? TcpTable.ListenerPids(table, port) : [];
    }

    private static int? ParentOf(int process)
    {
        try
        {
            // Elsewhere the parent follows the state after the command's name in /proc's stat.
            if (!OperatingSystem.IsWindows())
            {
                var stat = File.ReadAllText($"/proc/{process}/stat");
                // The command name sits in parentheses and may itself hold spaces or ')', so the
                // last ')' is sought. For "42 (a b) S 7 ..." the rest is "S 7 ...", and field 1 is
                // 7.
                return int.Parse(stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1], CultureInfo.InvariantCulture);
            }

            using var running = System.Diagnostics.Process.GetProcessById(process);
            var basic = new BasicInformation();
            // A failed query gives null, which ends the walk up the parents.
            return NtQueryInformationProcess(running.Handle, 0, ref basic, Marshal.SizeOf<BasicInformation>(), out _) == 0
                ? (int)basic.ParentProcessId : null;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Field order and sizes must match the native structure, since its marshalled size is passed
    /// as the buffer size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StatusProcess
    {
        public uint ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode, CheckPoint, WaitHint, ProcessId, ServiceFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BasicInformation
    {
        public IntPtr ExitStatus, PebBaseAddress, AffinityMask, BasePriority, UniqueProcessId, ParentProcessId;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(SafeHandle service, int level, ref StatusProcess status, int size, out int needed);

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(byte[]? table, ref int size, bool sort, int family, int tableClass, uint reserved);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(IntPtr process, int informationClass, ref BasicInformation information, int size, out int returned);
}
