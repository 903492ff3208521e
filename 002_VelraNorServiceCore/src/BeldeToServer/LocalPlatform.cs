using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace VelraNor.NodeService.Core;

/// <summary>
/// This machine's side of a PC's join. On Windows: DPAPI for the machine, files owned by the Administrators and
/// readable by the PC's users, the Windows hosts file, and the DNS cache flushed after a name change. Elsewhere there
/// is no DPAPI, so the files hold their bytes as they are, and only root stands for the Administrators: a process
/// that is not root cannot make a file theirs, and says so.
/// </summary>
public sealed class LocalPlatform : IEnrollmentPlatform
{
    public string HostsFile => OperatingSystem.IsWindows() ? Core.HostsFile.WindowsPath : "/etc/hosts";

    public byte[] Protect(byte[] data) =>
        OperatingSystem.IsWindows() ? ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine) : data;

    public byte[] Unprotect(byte[] data) =>
        OperatingSystem.IsWindows() ? ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine) : data;

    public void OwnByAdministrators(string file)
    {
        if (OperatingSystem.IsWindows())
        {
            var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var security = new FileSecurity();
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(administrators);
            security.AddAccessRule(new FileSystemAccessRule(administrators, FileSystemRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                FileSystemRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.ReadAndExecute, AccessControlType.Allow));
            new FileInfo(file).SetAccessControl(security);
            return;
        }

        if (!Environment.IsPrivilegedProcess)
        {
            throw new UnauthorizedAccessException($"Only root can make {file} the administrators' here.");
        }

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
}

/// <summary>The service's log: each line stamped, appended to its file and echoed to standard error.</summary>
public sealed class FileLog(string path) : ILog
{
    private readonly object gate = new();

    public void Write(string message)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} {message}";
        lock (gate)
        {
            Console.Error.WriteLine(line);
            try
            {
                File.AppendAllText(path, line + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A log that cannot be written must not stop the service.
            }
        }
    }
}
