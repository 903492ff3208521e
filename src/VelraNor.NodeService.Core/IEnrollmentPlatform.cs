namespace VelraNor.NodeService.Core;

/// <summary>
/// The platform calls pairing a PC needs.
/// </summary>
public interface IEnrollmentPlatform
{
    string HostsFile { get; }

    byte[] Protect(byte[] data);

    /// <summary>
    /// Bytes produced by Protect are meant to come back through Unprotect.
    /// </summary>
    byte[] Unprotect(byte[] data);

    void OwnByAdministrators(string file);

    void NameChanged();
}
