using System.Diagnostics;
using VelraNor.Desktop.Core;

namespace VelraNor.Desktop.Windows;

internal sealed partial class ShellForm {
    // Installs what the record offers, and only the confirmed version when one was confirmed: the install task does
    // the work, the relaunch script opens the shell again afterwards, and this window closes so it can be replaced.
    private async Task InstallNow(bool quiet, string? version = null) {
        // Re-entry is refused while an install or check is running, or once the window is closed.
        if (closed || updateBusy) return;
        updateBusy = true;
        try {
            // The update status is read again from disk, so the decision uses the current record
            // rather than the one last shown.
            updateStatus = UpdateStatus.Read(UpdateStatus.DefaultPath);
            if (!UpdatePrompt.MayInstall(updateStatus, version)) {
                if (!quiet) Message(UpdatePrompt.GaveUp(updateStatus, text), MessageBoxIcon.Information);
                return;
            }
            // The relaunch script is PowerShell for Windows, started once the install task is; elsewhere the shell is
            // opened again by hand.
            ProcessStartInfo? relaunch = null;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
                // PowerShell is taken from the system directory rather than looked up on the
                // search path.
                relaunch = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe")) { UseShellExecute = false, CreateNoWindow = true };
                foreach (var argument in Relauncher.Arguments(Application.ExecutablePath)) relaunch.ArgumentList.Add(argument);
            }
            if (!await ShellUpdates.RunTask(ShellNames.InstallTask)) {
                if (!quiet) Message(text[ShellString.UpdatesUnavailable], MessageBoxIcon.Warning);
                return;
            }
            // The relaunch starts only once the install task has started. If it fails to launch,
            // the window still closes.
            if (relaunch is not null) {
                try { Process.Start(relaunch)?.Dispose(); }
                catch (System.ComponentModel.Win32Exception) { }
            }
            Close();
        } finally {
            // This runs even after Close, so the busy flag never stays set.
            updateBusy = false;
            RefreshUpdate();
        }
    }
}
