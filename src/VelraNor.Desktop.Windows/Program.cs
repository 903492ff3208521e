/*
 * Entry point of the desktop shell, run either as a one-argument maintenance action or as the
 * normal per-user shell. A single recognised argument leads to an action that relaunches itself
 * elevated when needed, waits on no lock, and ends when its form or message closes. Otherwise
 * start-up polls until setup and update are idle, then takes a per-user global mutex so only one
 * shell runs per account. It then locks down the account's state folder and picks settings in
 * order: administrator-owned machine defaults, then a join dialog, then local settings, then a
 * first-run setup form. Maintenance and OwnedByAdministrators are shared by several of these
 * paths.
 */
using VelraNor.Desktop.Core;
using System.Globalization;
using System.Security.AccessControl;
using System.Security.Principal;

namespace VelraNor.Desktop.Windows;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        var text = ShellText.For(CultureInfo.CurrentUICulture);
        // Every message from start-up uses the product name as its title and reads right to left
        // when the UI culture does; 0 means no extra options.
        void ShowMessage(string message, MessageBoxIcon icon = MessageBoxIcon.None) =>
            MessageBox.Show(message, ShellText.ProductName, MessageBoxButtons.OK, icon, MessageBoxDefaultButton.Button1,
                text.RightToLeft ? MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading : 0);
        // A list patterns only matches exactly one element, so extra or unknown arguments fall
        // through to the normal shell start.
        if (args is [ OwnerReset.Argument ])
        {
            ResetOwnerPassword(text, ShowMessage);
            return;
        }
        if (args is [ JoinShop.Argument ])
        {
            JoinShopAgain(text, ShowMessage);
            return;
        }
        if (args is [ RemovePc.Argument ])
        {
            RemoveAPc(text, ShowMessage);
            return;
        }
        if (args is [ JoinShop.AskArgument ])
        {
            // The caller reads the answer from the exit code: 0 or 1.
            Environment.ExitCode = AskToJoinAgain();
            return;
        }
        // Mono elsewhere has no Windows account SID and no ACLs: the shell lock is per user name, and the desktop
        // state keeps the access of the account's own home folder.
        var windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        // On Windows a missing user SID aborts start-up instead of sharing one lock name across
        // accounts.
        var sid = windows ? WindowsIdentity.GetCurrent().User ?? throw new InvalidOperationException("Missing Windows identity.") : null;
        // The Global prefix makes the lock visible across sessions. Keying it by account lets
        // different users each run one shell, while a second start by the same account is refused.
        using var mutex = new Mutex(false, "Global\\VelraNor.Desktop." + (sid?.Value ?? Environment.UserName));
        var ownsShellStart = false;
        try
        {
            // Polls every 500 ms for up to 20 seconds. Maintenance is called before the deadline
            // is checked, so after a timeout `maintenance` still holds the last block and its
            // message is shown. For example, an update ending after 3 s lets start-up go on at the
            // next poll.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            ShellString? maintenance;
            while ((maintenance = Maintenance()) is not null && DateTime.UtcNow < deadline)
                Thread.Sleep(500);
            if (maintenance is { } block)
            {
                ShowMessage(text[block]);
                return;
            }
            // Tries without blocking. An abandoned mutex left by a shell that died still hands
            // ownership to this one, so that case counts as owned.
            try { ownsShellStart = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { ownsShellStart = true; }
            if (!ownsShellStart)
            {
                ShowMessage(text[ShellString.AppAlreadyRunning]);
                return;
            }
            var local = Path.Combine(ShellNames.AccountData, "Desktop");
            Directory.CreateDirectory(local);
            var localInfo = new DirectoryInfo(local);
            // A junction or symlink here is refused so that the ACL and the state writes apply to
            // a real folder under the account data.
            if ((localInfo.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Desktop state cannot be a link.");
            if (sid is not null)
            {
                var localSecurity = new DirectorySecurity();
                // Drops inherited rules without copying them. Only the user and LocalSystem get
                // full control, and that control is inherited by every subfolder and file.
                localSecurity.SetAccessRuleProtection(true, false);
                localSecurity.SetOwner(sid);
                foreach (var trustee in new[] { sid, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) })
                    localSecurity.AddAccessRule(new(trustee, FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                        AccessControlType.Allow));
                localInfo.SetAccessControl(localSecurity);
            }
            var machine = Path.Combine(ShellNames.MachineData, "desktop.json");
            // Machine defaults count only when OwnedByAdministrators accepts the file; otherwise
            // this yields null, just as for a missing file.
            var settings = DesktopSettings.LoadMachineDefaults(machine, OwnedByAdministrators);
            if (settings is null)
            {
                // With no machine defaults, the install kind decides whether to refuse, to ask to
                // join a shop, or to fall through to per-user settings.
                var step = InstalledKind.WithoutServer(InstalledKind.Read(ShellNames.InstallRoot,
                    OwnedByAdministrators));
                if (step == NoServerStep.Refuse)
                {
                    ShowMessage(text[ShellString.InstallUnclear], MessageBoxIcon.Error);
                    return;
                }
                if (step == NoServerStep.JoinShop)
                {
                    // The join dialog gets a probe that turns true once machine defaults appear.
                    // After OK they are reloaded, and start-up ends quietly if they are still
                    // absent.
                    using var join = new JoinForm(text, () =>
                        DesktopSettings.LoadMachineDefaults(machine, OwnedByAdministrators) is not null);
                    if (join.ShowDialog() != DialogResult.OK) return;
                    settings = DesktopSettings.LoadMachineDefaults(machine, OwnedByAdministrators);
                    if (settings is null) return;
                }
            }
            settings ??= DesktopSettings.Load(local);
            bool createBusiness = false;
            if (settings is null)
            {
                // First run for this account: the setup result is saved so later starts skip the
                // form, while createBusiness reaches only this run's shell.
                using var setup = new SetupForm(null);
                if (setup.ShowDialog() != DialogResult.OK) return;
                settings = setup.Settings; createBusiness = setup.CreateBusiness;
                settings.Save(local);
            }
            // The shell gets the credential reader and the machine-defaults probe as callbacks, so
            // it can check them again while it runs.
            Application.Run(new ShellForm(local, settings, createBusiness, ReadPcCredential,
                () => DesktopSettings.LoadMachineDefaults(machine, OwnedByAdministrators) is not null));
        }
        catch (Exception ex) { ShowMessage(text.Format(ShellString.AppStartFailed, ex.GetType().Name), MessageBoxIcon.Error); }
        finally { if (ownsShellStart) mutex.ReleaseMutex(); }
    }

    /// <summary>
    /// A non-administrator relaunches elevated with the same argument and returns. The elevated
    /// copy then checks for maintenance and the node service executable before showing the form.
    /// </summary>
    static void ResetOwnerPassword(ShellText text, Action<string, MessageBoxIcon> show)
    {
        using (var identity = WindowsIdentity.GetCurrent())
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            {
                Elevate(OwnerReset.Argument, () => show(text[ShellString.ResetOwnerNeedsAdministrator], MessageBoxIcon.Warning));
                return;
            }
        if (Maintenance() is { } block) { show(text[block], MessageBoxIcon.Information); return; }
        var node = OwnerReset.NodeServicePath(AppContext.BaseDirectory);
        if(!File.Exists(node))
        {
            show(text[ShellString.ResetOwnerFailed], MessageBoxIcon.Error);
            return;
        }
        Application.Run(new OwnerPasswordForm(text, node));
    }

    /// <summary>
    /// Starts this executable again with the runas verb and the given argument, and the calling
    /// process then returns. A Win32 failure with native code 1223 is ignored silently; any other
    /// failure shows the caller's message.
    /// </summary>
    static void Elevate(string argument, Action show)
    {
        // Elsewhere there is no elevation: the same user would start this again, and again.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) { show(); return; }
        try
        {
            var start = new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath)
            { UseShellExecute = true, Verb = "runas" };
            start.ArgumentList.Add(argument);
            System.Diagnostics.Process.Start(start)?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223) { }
        catch (Exception) { show(); }
    }

    static bool Elevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Follows the same order as the owner reset: elevation, maintenance check, then a node service
    /// executable that must exist.
    /// </summary>
    static void RemoveAPc(ShellText text, Action<string, MessageBoxIcon> show)
    {
        if (!Elevated()) { Elevate(RemovePc.Argument, () => show(text[ShellString.RemovePcNeedsAdministrator], MessageBoxIcon.Warning)); return; }
        if (Maintenance() is { } block) { show(text[block], MessageBoxIcon.Information); return; }
        var node = OwnerReset.NodeServicePath(AppContext.BaseDirectory);
        if (!File.Exists(node)) { show(text[ShellString.RemovePcFailed], MessageBoxIcon.Error); return; }
        Application.Run(new RemovePcForm(text, node));
    }

    static void JoinShopAgain(ShellText text, Action<string, MessageBoxIcon> show)
    {
        if (!Elevated())
        {
            Elevate(JoinShop.Argument, () => show(text[ShellString.JoinAgainNeedsAdministrator], MessageBoxIcon.Warning));
            return;
        }
        if (Maintenance() is { } block) { show(text[block], MessageBoxIcon.Information); return; }
        var node = OwnerReset.NodeServicePath(AppContext.BaseDirectory);
        if (!File.Exists(node))
        {
            show(text[ShellString.JoinAgainFailed], MessageBoxIcon.Error);
            return;
        }
        // The default button is No, so pressing Enter does not confirm forgetting the shop.
        if (MessageBox.Show(text[ShellString.JoinAgainConfirm], text[ShellString.JoinAgainTitle],
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2,
                text.RightToLeft ? MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading : 0)
            != DialogResult.Yes)
            return;
        // Runs the node service hidden with forget-shop and captures its output as UTF-8 for the
        // result check below.
        var start = new System.Diagnostics.ProcessStartInfo(node)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(node)!,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8
        };
        start.ArgumentList.Add("forget-shop");
        string? output = null;
        try
        {
            using var process = System.Diagnostics.Process.Start(start)!;
            // Both pipes are drained asynchronously so the child cannot stall on a full error
            // pipe; the error text is discarded.
            var read = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            // Allows one minute for exit plus 5 s for the output. Otherwise the whole process tree
            // is killed and output stays null.
            if (process.WaitForExit(TimeSpan.FromMinutes(1)) && read.Wait(TimeSpan.FromSeconds(5)))
                output = read.Result;
            else
            {
                try { process.Kill(true); } catch (InvalidOperationException) { }
            }
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or InvalidOperationException) { }
        // Only a parsed result of FORGOTTEN counts as success; a start failure, a timeout or any
        // other answer shows the failure message.
        if (JoinShop.Result(output) == "FORGOTTEN")
            show(text[ShellString.JoinAgainDone], MessageBoxIcon.Information);
        else
            show(text[ShellString.JoinAgainFailed], MessageBoxIcon.Error);
    }

    /// <summary>
    /// Returns 0 only when elevated and the finder reply's state is WAITING or REFUSED. A null
    /// reply or any other state gives 1.
    /// </summary>
    static int AskToJoinAgain()
    {
        if (!Elevated()) return 1;
        // Send runs on a pool thread and this thread blocks on its result.
        var state = Task.Run(() => FinderClient.Send(new("JOIN_AGAIN", null))).GetAwaiter().GetResult()?.State;
        return state is "WAITING" or "REFUSED" ? 0 : 1;
    }

    /// <summary>
    /// Yields null when the file is missing, is not owned by administrators, or cannot be read or
    /// unprotected. On Windows it is decrypted with machine-scope DPAPI.
    /// </summary>
    static string? ReadPcCredential()
    {
        var path = Path.Combine(ShellNames.MachineData, "pc", "credential.protected");
        try
        {
            if (!File.Exists(path) || !OwnedByAdministrators(path)) return null;
            // Elsewhere the node service writes the credential's bytes as they are, having no DPAPI.
            var bytes = File.ReadAllBytes(path);
            return System.Text.Encoding.UTF8.GetString(Environment.OSVersion.Platform != PlatformID.Win32NT ? bytes
                : System.Security.Cryptography.ProtectedData.Unprotect(bytes, null, System.Security.Cryptography.DataProtectionScope.LocalMachine));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            System.Security.Cryptography.CryptographicException) { return null; }
    }

    /// <summary>
    /// A setup mutex that exists, or that cannot be opened for lack of access, means setup is
    /// running.
    /// </summary>
    static ShellString? Maintenance()
    {
        try
        {
            if (Mutex.TryOpenExisting("Global\\VelraNor.Setup", out var setup))
            {
                setup.Dispose();
                return ShellString.AppSetupRunning;
            }
        }
        catch (UnauthorizedAccessException) { return ShellString.AppSetupRunning; }
        try
        {
            // The update mutex is taken briefly. If someone else holds it an update is in
            // progress; if it is free it is released at once and start-up may go on.
            if (Mutex.TryOpenExisting(Relauncher.MaintenanceMutex, out var update))
                using (update)
                {
                    var owned = false;
                    try { owned = update.WaitOne(0); }
                    catch (AbandonedMutexException) { owned = true; }
                    catch (UnauthorizedAccessException) { return ShellString.AppUpdating; }
                    if (!owned) return ShellString.AppUpdating;
                    update.ReleaseMutex();
                    return null;
                }
        }
        catch (UnauthorizedAccessException) { return ShellString.AppUpdating; }
        return null;
    }

    /// <summary>
    /// On Windows the owner must be LocalSystem or the Administrators group; an owner that does not
    /// resolve to a SID fails.
    /// </summary>
    static bool OwnedByAdministrators(string path)
    {
        // Elsewhere only root stands for the administrators; without Mono's POSIX library the check fails closed.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
        {
            var unixFile = Type.GetType("Mono.Unix.UnixFileInfo, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            // The boxed owner id must equal the long 0, meaning root, and a missing Mono.Posix
            // type makes the answer false.
            return unixFile is not null && Equals(unixFile.GetProperty("OwnerUserId")!.GetValue(Activator.CreateInstance(unixFile, path)), 0L);
        }
        var owner = new FileInfo(path).GetAccessControl(AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier))
            as SecurityIdentifier;
        return owner is not null && (owner.IsWellKnown(WellKnownSidType.LocalSystemSid) ||
            owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid));
    }
}
