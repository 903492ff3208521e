using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using VelraNor.Desktop.Core;

namespace VelraNor.Desktop.Windows;

/// <summary>The shell's side of updates: the version it runs, the channel its install follows, how long the PC
/// has been left alone, and the scheduled tasks that check for and install an update.</summary>
internal static class ShellUpdates {
    /// <summary>The release trust the installer puts in the install root; without it the install takes no updates.</summary>
    public static string TrustFile => Path.Combine(ShellNames.InstallRoot, "trust.json");

    /// <summary>The version the build was stamped with, without its source revision.</summary>
    public static string InstalledVersion() => Application.ProductVersion.Split('+')[0];

    /// <summary>The channel of the installed release trust, or null when there is none to read.</summary>
    public static string? Channel() {
        // An unreadable file, bad JSON, a missing "channel" and a non-string value all land in the
        // catch below and read as no channel.
        try {
            using var trust = JsonDocument.Parse(File.ReadAllBytes(TrustFile));
            var channel = trust.RootElement.GetProperty("channel").GetString();
            // Any value other than "preview" or "stable" counts the same as no trust file.
            return channel is "preview" or "stable" ? channel : null;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException) {
            return null;
        }
    }

    /// <summary>How long since the last keyboard or mouse input in this session. Where the system cannot say, the PC
    /// never counts as idle, so nothing installs unasked.</summary>
    public static TimeSpan Idle() {
        // The call expects Size to hold the struct's own size before it runs.
        var input = new LastInput { Size = (uint)Marshal.SizeOf<LastInput>() };
        try {
            // Both counts are 32-bit milliseconds that wrap about every 49.7 days. Unchecked uint
            // subtraction stays right across a wrap: a tick of 5 after the wrap, less a last input
            // at 4294967291, gives 10 ms.
            return GetLastInputInfo(ref input) ? TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - input.Time)) : TimeSpan.Zero;
        } catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) {
            return TimeSpan.Zero;
        }
    }

    /// <summary>Starts a scheduled task through the task scheduler; false when it could not be started.</summary>
    public static async Task<bool> RunTask(string name) {
        // Off Windows, schtasks is looked up on the PATH.
        var scheduler = Environment.OSVersion.Platform == PlatformID.Win32NT ? Path.Combine(Environment.SystemDirectory, "schtasks.exe") : "schtasks";
        var start = new ProcessStartInfo(scheduler) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("/Run");
        start.ArgumentList.Add("/TN");
        start.ArgumentList.Add(name);
        try {
            using var process = Process.Start(start)!;
            // Both redirected pipes are drained so a full pipe buffer cannot stall the process
            // before it exits. The text itself is never used.
            _ = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            return process.ExitCode == 0;
        } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) {
            return false;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInput {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInput input);
}
