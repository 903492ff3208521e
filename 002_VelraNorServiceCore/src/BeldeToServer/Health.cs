using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.Json;

namespace VelraNor.NodeService.Core;

/// <summary>
/// <c>health --timeout-seconds N</c>: what the service manager says of the two services, whether the API answers on
/// its loopback origin with the node's own key and from the node service's own process, and the state the node
/// recorded, judged by HealthCheck until the verdict is final or the time is up. Elsewhere there is no Windows
/// service manager, so the services are missing.
/// </summary>
public static class Health
{
    public static async Task<int> Run(InstallLayout install, DataLayout data, TimeSpan limit)
    {
        var until = DateTimeOffset.UtcNow + limit;
        string word;
        while (true)
        {
            var database = Observe(NodeNames.DatabaseService, out _);
            var node = Observe(NodeNames.NodeService, out var nodeProcess);
            var answered = await Answers(data);
            var state = File.Exists(data.NodeStateFile) ? File.ReadAllText(data.NodeStateFile).Trim() : null;
            word = HealthCheck.Evaluate(database, node, answered, answered && Owned(nodeProcess),
                DatabaseCommand(install, data), NodeCommand(install), state);
            if (HealthCheck.IsFinal(word) || DateTimeOffset.UtcNow >= until)
            {
                break;
            }

            await Task.Delay(TimeSpan.FromSeconds(1));
        }

        Console.WriteLine(JsonSerializer.Serialize(new { result = word }));
        return word == HealthCheck.Healthy ? 0 : 1;
    }

    // The commands the installer registers the services with.
    public static string NodeCommand(InstallLayout install) => $"\"{install.NodeServiceExe}\" run";

    public static string DatabaseCommand(InstallLayout install, DataLayout data) =>
        $"\"{install.Tool("pg_ctl")}\" runservice -N \"{NodeNames.DatabaseService}\" -D \"{data.Database}\" -w";

    // The API's health on the loopback origin, trusting only the key the node keeps.
    private static async Task<bool> Answers(DataLayout data)
    {
        try
        {
            var pin = KeyPin.OfPrivateKey(await File.ReadAllTextAsync(data.TlsKey));
            using var client = new HttpClient(PinnedServerLink.Handler(pin)) { Timeout = TimeSpan.FromSeconds(5) };
            var health = await client.GetFromJsonAsync<JsonElement>(NodeNames.LoopbackOrigin + "/health");
            return health.TryGetProperty("status", out var status) && status.GetString() == "ok";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException
            or TaskCanceledException or JsonException or ArgumentException or System.Security.Cryptography.CryptographicException)
        {
            return false;
        }
    }

    private static ServiceObservation Observe(string name, out int process)
    {
        process = 0;
        if (!OperatingSystem.IsWindows())
        {
            return new ServiceObservation(ServiceState.Missing, "", "");
        }

        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{name}");
        if (key is null)
        {
            return new ServiceObservation(ServiceState.Missing, "", "");
        }

        using var service = new ServiceController(name);
        var status = new StatusProcess();
        if (QueryServiceStatusEx(service.ServiceHandle, 0, ref status, Marshal.SizeOf<StatusProcess>(), out _))
        {
            process = (int)status.ProcessId;
        }

        var state = service.Status switch
        {
            ServiceControllerStatus.Running => ServiceState.Running,
            ServiceControllerStatus.StartPending => ServiceState.Starting,
            ServiceControllerStatus.StopPending => ServiceState.Stopping,
            _ => ServiceState.Stopped,
        };
        return new ServiceObservation(state, key.GetValue("ImagePath") as string ?? "", key.GetValue("ObjectName") as string ?? "");
    }

    // Whether the API port is held by the node service's process or its children alone.
    private static bool Owned(int nodeProcess)
    {
        if (!OperatingSystem.IsWindows() || nodeProcess == 0)
        {
            return false;
        }

        return HealthCheck.ListenersBelongTo(Listeners(NodeNames.ApiPort), ParentOf, nodeProcess);
    }

    // The processes listening on a local port, from Windows' TCP table.
    public static IReadOnlyList<int> Listeners(int port)
    {
        var size = 0;
        GetExtendedTcpTable(null, ref size, false, 2, 3, 0);
        var table = new byte[size];
        return GetExtendedTcpTable(table, ref size, false, 2, 3, 0) == 0 ? TcpTable.ListenerPids(table, port) : [];
    }

    private static int? ParentOf(int process)
    {
        try
        {
            using var running = System.Diagnostics.Process.GetProcessById(process);
            var basic = new BasicInformation();
            return NtQueryInformationProcess(running.Handle, 0, ref basic, Marshal.SizeOf<BasicInformation>(), out _) == 0
                ? (int)basic.ParentProcessId : null;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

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
