using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Win32.SafeHandles;
using Mono.Unix;
using Mono.Unix.Native;

namespace VelraNor.NodeService.Core;

/// <summary>
/// This machine's side of a PC's join, of setup and of the service. On Windows: DPAPI for the machine, files owned by
/// the Administrators with the access of their folder, folders with the access each FolderAccess grants as ACLs, the
/// Windows hosts file, the DNS cache flushed after a name change, and the database service started by the service
/// manager. Elsewhere there is no DPAPI, so the files hold their bytes as they are; root stands for LocalSystem and
/// the Administrators, and a process that is not root cannot make a file theirs, and says so. PostgreSQL's tools
/// refuse root and its server must own its cluster, so they run as the postgres account, which stands for the
/// database service's account and for the installing user's access they run with; it owns the cluster alone. Any
/// other owner is untrusted.
/// </summary>
public sealed class LocalPlatform(InstallLayout install, DataLayout data) : IEnrollmentPlatform, ISetupPlatform, IServiceFolderPlatform
{
    private const string DatabaseUser = "postgres";
    private const string Administrators = "S-1-5-32-544";
    private static readonly string DatabaseAccount = NodeNames.VirtualAccount(NodeNames.DatabaseService);

    public string HostsFile { get; init; } = OperatingSystem.IsWindows() ? Core.HostsFile.WindowsPath : "/etc/hosts";

    /// <summary>
    /// On Windows this is the current user's SID; elsewhere the postgres account stands for the
    /// installing user.
    /// </summary>
    public string InstallingUser => OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().User!.Value : DatabaseUser;

    public IReadOnlyDictionary<string, string> Environment => Variables;

    /// <summary>This process's environment.</summary>
    public static Dictionary<string, string> Variables => System.Environment.GetEnvironmentVariables().Cast<DictionaryEntry>()
        .ToDictionary(entry => (string)entry.Key, entry => (string?)entry.Value ?? "");

    /// <summary>
    /// The machine scope lets any account on this PC unprotect the bytes, so setup and the service,
    /// running under different accounts, both can.
    /// </summary>
    public byte[] Protect(byte[] data) =>
        OperatingSystem.IsWindows() ? ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine) : data;

    public byte[] Unprotect(byte[] data) =>
        OperatingSystem.IsWindows() ? ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine) : data;

    public void OwnByAdministrators(string file)
    {
        if (OperatingSystem.IsWindows())
        {
            // No access of its own: the file takes its folder's.
            var security = new FileSecurity();
            // Inheritance stays on and no rules are added, so the file's access is only what it
            // inherits.
            security.SetAccessRuleProtection(false, false);
            security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            new FileInfo(file).SetAccessControl(security);
            return;
        }

        // Checked first, so the error says why rather than failing on lchown.
        if (!System.Environment.IsPrivilegedProcess)
        {
            throw new UnauthorizedAccessException($"Only root can make {file} the administrators' here.");
        }

        // lchown changes a link itself, never its target; owner and group become uid 0 and gid 0.
        Change(Syscall.lchown(file, 0, 0), file);
        // The mode is 0644: root writes and every account reads.
        File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
    }

    // Elsewhere a name is looked up in the hosts file every time, so there is nothing to flush.
    public void NameChanged()
    {
        if (OperatingSystem.IsWindows())
        {
            DnsFlushResolverCache();
        }
    }

    [DllImport("dnsapi.dll")]
    private static extern bool DnsFlushResolverCache();

    public PathFacts Inspect(string path)
    {
        FileAttributes attributes;
        try
        {
            attributes = File.GetAttributes(path);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // Only a missing path is reported as not existing; any other failure, such as denied
            // access, propagates.
            return new PathFacts(false, false, false, null);
        }

        var directory = attributes.HasFlag(FileAttributes.Directory);
        var link = attributes.HasFlag(FileAttributes.ReparsePoint);
        return new PathFacts(true, directory, link, Owner(path, directory));
    }

    private string? Owner(string path, bool directory)
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                FileSystemSecurity security = directory
                    ? new DirectoryInfo(path).GetAccessControl(AccessControlSections.Owner)
                    : new FileInfo(path).GetAccessControl(AccessControlSections.Owner);
                // The owner is read as a SID string, so it compares with the Administrators' SID.
                return security.GetOwner(typeof(SecurityIdentifier))?.Value;
            }
            catch (UnauthorizedAccessException)
            {
                // An owner that cannot be read is reported as none.
                return null;
            }
        }

        // The cluster is PostgreSQL's as Secure leaves it, which is what the Administrators' ownership is on Windows.
        var owner = new UnixSymbolicLinkInfo(path).OwnerUserId;
        // The link's own owner is read, not its target's. Root, or postgres on the cluster folder
        // alone, maps to the Administrators' SID; uid 1000 gives "uid 1000".
        return owner == 0 || (path == data.Database && owner == new UnixUserInfo(DatabaseUser).UserId) ? Administrators : $"uid {owner}";
    }

    public FolderCreation Create(FolderAccess folder)
    {
        if (OperatingSystem.IsWindows())
        {
            // Anything already at the path, a file or a link included, is left untouched.
            if (Inspect(folder.Path).Exists)
            {
                return FolderCreation.AlreadyExists;
            }

            // The folder is created with its access in one step, so it never has its inherited
            // access.
            new DirectoryInfo(folder.Path).Create(Security(folder));
            return FolderCreation.Created;
        }

        // mkdir with 0700 either creates the folder or fails. EEXIST leaves what is there as it
        // is, and its access is not touched; any other error throws.
        if (Syscall.mkdir(folder.Path, FilePermissions.S_IRWXU) != 0)
        {
            if (Stdlib.GetLastError() == Errno.EEXIST)
            {
                return FolderCreation.AlreadyExists;
            }

            UnixMarshal.ThrowExceptionForLastError();
        }

        // Secure then widens the new folder to its grants' owner, group and mode.
        Secure(folder);
        return FolderCreation.Created;
    }

    public void Secure(FolderAccess folder)
    {
        if (OperatingSystem.IsWindows())
        {
            new DirectoryInfo(folder.Path).SetAccessControl(Security(folder));
            return;
        }

        // The grants become the folder's owner, group and mode: root owns it, and the postgres account is its group
        // where the database service or the installing user is granted access; what the users may read, every account
        // may read. Where the
        // database service has full control, the folder is the cluster, which the postgres account owns with all
        // that is in it.
        var database = folder.Grants.Where(grant => grant.Account is DatabaseUser || grant.Account == DatabaseAccount).ToList();
        var cluster = database.Any(grant => grant.Account == DatabaseAccount && grant.Rights == Rights.FullControl);
        var mode = FilePermissions.S_IRWXU;
        // Examples: a postgres grant to read and execute gives 0750, one to modify gives 0770, and
        // a grant to S-1-5-32-545 adds 0055 (0750 becomes 0755). A cluster stays 0700 apart from
        // that grant.
        if (!cluster && database.Count > 0)
        {
            mode |= database.Any(grant => grant.Rights is Rights.FullControl or Rights.Modify)
                ? FilePermissions.S_IRWXG : FilePermissions.S_IRGRP | FilePermissions.S_IXGRP;
        }

        if (folder.Grants.Any(grant => grant.Account == "S-1-5-32-545"))
        {
            mode |= FilePermissions.S_IRGRP | FilePermissions.S_IXGRP | FilePermissions.S_IROTH | FilePermissions.S_IXOTH;
        }

        var user = cluster ? (int)new UnixUserInfo(DatabaseUser).UserId : 0;
        // The group is postgres's own group when the database has any grant, otherwise gid 0.
        var group = database.Count > 0 ? (int)new UnixGroupInfo(DatabaseUser).GroupId : 0;
        // The owner is set before the mode, and lchown never follows a link at the folder's path.
        Change(Syscall.lchown(folder.Path, user, group), folder.Path);
        Change(Syscall.chmod(folder.Path, mode), folder.Path);
        if (cluster)
        {
            // AttributesToSkip is 0, so hidden and system entries are included too; each entry is
            // changed with lchown, so a link inside changes only itself.
            foreach (var entry in Directory.EnumerateFileSystemEntries(folder.Path, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }))
            {
                Change(Syscall.lchown(entry, user, group), entry);
            }
        }
    }

    private static void Change(int result, string path)
    {
        if (result != 0)
        {
            // Any nonzero result throws, with the errno as its text.
            throw new UnauthorizedAccessException($"{path}: {Stdlib.GetLastError()}");
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static DirectorySecurity Security(FolderAccess folder)
    {
        var security = new DirectorySecurity();
        // Inherited rules are blocked and none are copied, so the folder has exactly its grants
        // and nothing else.
        security.SetAccessRuleProtection(true, false);
        security.SetOwner(new SecurityIdentifier(Administrators));
        foreach (var grant in folder.Grants)
        {
            IdentityReference account = grant.Account.StartsWith("S-1-", StringComparison.Ordinal)
                ? new SecurityIdentifier(grant.Account) : new NTAccount(grant.Account);
            var rights = grant.Rights switch
            {
                Rights.FullControl => FileSystemRights.FullControl,
                Rights.Modify => FileSystemRights.Modify,
                Rights.ReadAndExecute => FileSystemRights.ReadAndExecute,
                Rights.ReadPermissions => FileSystemRights.ReadPermissions,
                _ => FileSystemRights.CreateFiles | FileSystemRights.CreateDirectories,
            };
            var (inheritance, propagation) = grant.Scope switch
            {
                Scope.ThisFolderSubfoldersAndFiles => (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None),
                Scope.ThisFolderAndFiles => (InheritanceFlags.ObjectInherit, PropagationFlags.None),
                Scope.ContentsOnly => (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly),
                _ => (InheritanceFlags.None, PropagationFlags.None),
            };
            security.AddAccessRule(new FileSystemAccessRule(account, rights, inheritance, propagation, AccessControlType.Allow));
        }

        return security;
    }

    void ISetupPlatform.RemoveLink(string path)
    {
        // For setup, a link that stays for any reason is an error.
        if (RemoveLink(path) is not LinkRemoval.Removed)
        {
            throw new IOException($"The link {path} could not be taken off.");
        }
    }

    // A link is taken off, never what it points to; on Windows a link whose target cannot be read, or that mounts a
    // whole volume, stays.
    public LinkRemoval RemoveLink(string path)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var target = ReparseTarget(path);
                if (target is null)
                {
                    return LinkRemoval.Failed;
                }

                if (ReparseBuffer.IsVolume(target))
                {
                    return LinkRemoval.Volume;
                }

                Directory.Delete(path);
            }
            else
            {
                // File.Delete on a symbolic link removes the link itself.
                File.Delete(path);
            }

            return LinkRemoval.Removed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return LinkRemoval.Failed;
        }
    }

    private static string? ReparseTarget(string path)
    {
        // The link is opened as itself rather than followed, and with backup semantics so a
        // directory can be opened; access 0 asks for no data access.
        using var handle = CreateFileW(path, 0, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero, FileMode.Open,
            OpenReparsePoint | BackupSemantics, IntPtr.Zero);
        var buffer = new byte[16 * 1024];
        // Only the bytes the call returned are parsed; a failed open or call gives null.
        return !handle.IsInvalid && DeviceIoControl(handle, GetReparsePoint, IntPtr.Zero, 0, buffer, buffer.Length, out var size, IntPtr.Zero)
            ? ReparseBuffer.Parse(buffer.AsSpan(0, size))?.Target : null;
    }

    private const uint OpenReparsePoint = 0x00200000, BackupSemantics = 0x02000000, GetReparsePoint = 0x000900A8;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, FileShare share, IntPtr security, FileMode mode,
        uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, IntPtr input, int inputSize, byte[] output,
        int outputSize, out int returned, IntPtr overlapped);

    public void Move(string from, string to) => Directory.Move(from, to);

    // Runs a tool to its end with its input, or ends it at the time limit; its output is both its streams. Off
    // Windows, PostgreSQL's tools run as the postgres account.
    public ToolResult Run(ProcessSpec spec, string? input, TimeSpan timeout)
    {
        var start = spec.StartInfo();
        // PostgreSQL's tools are recognised by their folder being the install's PostgreSQL bin
        // folder.
        if (!OperatingSystem.IsWindows() && Path.GetDirectoryName(spec.File) == install.PostgresBin)
        {
            start.UserName = DatabaseUser;
        }

        using var process = new Process { StartInfo = start };
        var lines = new List<string>();
        // Standard output and standard error arrive on different threads, so lines are added under
        // a lock and interleave as they arrive.
        var output = ProcessTools.Capture(process, line =>
        {
            lock (lines)
            {
                lines.Add(line);
            }
        });
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Input is written and then closed before waiting, so a tool reading standard input sees
        // its end.
        process.StandardInput.Write(input ?? "");
        process.StandardInput.Close();
        var ended = process.WaitForExit(timeout);
        if (!ended)
        {
            // The whole process tree is ended, and the result's exit code is -1.
            process.Kill(entireProcessTree: true);
        }

        // Waits for the output still in flight before the lines are read.
        ProcessTools.Drain(output).Wait();
        lock (lines)
        {
            return new ToolResult(ended ? process.ExitCode : -1, string.Join('\n', lines));
        }
    }

    /// <summary>
    /// What listens at the database's address: the listening processes on Windows, and elsewhere the cluster's
    /// server while it runs. Nothing when nothing is there.
    /// </summary>
    public string? DatabaseIdentity()
    {
        if (OperatingSystem.IsWindows())
        {
            // Listener pids are joined with commas, e.g. "812,904".
            return Health.Listeners(NodeNames.DatabasePort) is { Count: > 0 } listeners ? string.Join(",", listeners) : null;
        }

        var pidFile = Path.Combine(data.Database, "postmaster.pid");
        // The first line of postmaster.pid is the server's pid. A pid with no /proc entry, left by
        // a stopped server, gives null.
        return File.Exists(pidFile) && File.ReadLines(pidFile).FirstOrDefault() is { Length: > 0 } pid && Directory.Exists("/proc/" + pid)
            ? pid : null;
    }

    /// <summary>
    /// Asks the service manager to start the database service. Elsewhere there is none, so the postgres account
    /// starts the cluster as setup's temporary start does, logging into the database logs folder.
    /// </summary>
    public DatabaseStart StartDatabase()
    {
        if (OperatingSystem.IsWindows())
        {
            using var service = new ServiceController(NodeNames.DatabaseService);
            // Running, starting or stopping all count as not needing a start.
            if (service.Status != ServiceControllerStatus.Stopped)
            {
                return DatabaseStart.NotNeeded;
            }

            try
            {
                service.Start();
                return DatabaseStart.Started;
            }
            catch (InvalidOperationException ex) when (ex.InnerException is Win32Exception { NativeErrorCode: 5 })
            {
                return DatabaseStart.Refused;
            }
        }

        if (DatabaseIdentity() is not null)
        {
            return DatabaseStart.NotNeeded;
        }

        var started = Run(new ProcessSpec(install.Tool("pg_ctl"),
            DatabaseSetup.TemporaryStartArguments(data.Database, Path.Combine(data.DatabaseLogs, "postgresql.log")),
            data.DatabaseLogs, Variables), null, TimeSpan.FromMinutes(3));
        return started.Succeeded ? DatabaseStart.Started : DatabaseStart.Failed;
    }
}

/// <summary>
/// The service's log: each line stamped, appended to its file and echoed to standard error. While it is held, the
/// lines wait, because the folder of its file is not yet proven safe.
/// </summary>
public sealed class FileLog(string path) : ILog
{
    private readonly object gate = new();
    private List<string>? waiting;

    public void Hold()
    {
        lock (gate)
        {
            // Holding again keeps the lines already held.
            waiting ??= [];
        }
    }

    public void Release()
    {
        lock (gate)
        {
            // All held lines go to the file in one append, in their order.
            var lines = waiting ?? [];
            waiting = null;
            Append(string.Concat(lines));
        }
    }

    public void Write(string message)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} {message}";
        lock (gate)
        {
            // Lines reach standard error at once, even while held.
            Console.Error.WriteLine(line);
            if (waiting is not null)
            {
                waiting.Add(line + Environment.NewLine);
                return;
            }

            Append(line + Environment.NewLine);
        }
    }

    private void Append(string text)
    {
        try
        {
            File.AppendAllText(path, text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A log that cannot be written must not stop the service.
        }
    }
}
