using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace VelraNor.NodeService.Core;

/// <summary>
/// Runs long-lived work until it is told to stop: by the service manager when Windows started it as a service, and by
/// Ctrl+C or SIGTERM otherwise. The work's result is the exit code.
/// </summary>
public static class Service
{
    public static async Task<int> Run(string name, Func<CancellationToken, Task<int>> work)
    {
        // Only a Windows process without a desktop, which is how the service manager starts one,
        // goes through ServiceBase; any other run is a console run.
        if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
        {
            using var host = new Host(name, work);
            // ServiceBase.Run blocks until the service has stopped, so ExitCode is read only after
            // OnStop or the work has set it.
            ServiceBase.Run(host);
            return host.ExitCode;
        }

        using var stop = new CancellationTokenSource();
        void Stop(PosixSignalContext context)
        {
            // Cancel = true keeps the runtime from ending the process at once, so the work sees
            // the token and returns its own code.
            context.Cancel = true;
            stop.Cancel();
        }

        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        return await work(stop.Token);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private sealed class Host : ServiceBase
    {
        private readonly Func<CancellationToken, Task<int>> work;
        private readonly CancellationTokenSource stop = new();
        private Task<int>? running;

        public Host(string name, Func<CancellationToken, Task<int>> work)
        {
            ServiceName = name;
            this.work = work;
        }

        protected override void OnStart(string[] args)
        {
            running = Task.Run(() => work(stop.Token));
            // Work that ends by itself ends the service with its code.
            running.ContinueWith(done =>
            {
                ExitCode = done.IsCompletedSuccessfully ? done.Result : 1;
                // A cancellation means OnStop is already under way, so Stop is not asked for a
                // second time.
                if (!stop.IsCancellationRequested)
                {
                    Stop();
                }
            }, TaskScheduler.Default);
        }

        protected override void OnStop()
        {
            stop.Cancel();
            try
            {
                // Waits for the work to end after cancelling it. Faulted or cancelled work gives
                // 1, and work that never started gives 0.
                ExitCode = running?.GetAwaiter().GetResult() ?? 0;
            }
            catch (Exception)
            {
                ExitCode = 1;
            }
        }
    }
}
