/*
 * Works out what kind of PC this install is from marker files, and maps that kind to what happens
 * when no server is configured, with an unknown kind refused.
 */
namespace VelraNor.Desktop.Core;

public static class InstalledKind
{
    public static NoServerStep WithoutServer(PcKind kind) => kind switch
    {
        PcKind.Cashier => NoServerStep.JoinShop,
        PcKind.Development or PcKind.Server => NoServerStep.AskForServer,
        _ => NoServerStep.Refuse,
    };
    public static PcKind Read(string installRoot, Func<string, bool> trusted)
    {
        try
        {
            // Without version.txt, the install counts as a development run.
            if (!File.Exists(Path.Combine(installRoot, "version.txt"))) return PcKind.Development;
            var file = new FileInfo(Path.Combine(installRoot, "kind.txt"));
            // kind.txt must exist, hold at most 16 bytes, not be a reparse point and pass the
            // caller's trust check, or else the kind is Unknown.
            if (!file.Exists || file.Length > 16 || (file.Attributes & FileAttributes.ReparsePoint) != 0
                || !trusted(file.FullName))
                return PcKind.Unknown;
            return File.ReadAllText(file.FullName).Trim() switch
                {
                    "server" => PcKind.Server,
                    "cashier" => PcKind.Cashier,
                    _ => PcKind.Unknown,
                };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return PcKind.Unknown;
        }
    }
}
