using System.Text;
using System.Text.RegularExpressions;

namespace VelraNor.NodeService.Core;

/// <summary>
/// Reads the data of a Windows link (a reparse buffer), kept free of platform calls
/// so the same reading is tested everywhere.
///
/// The buffer starts with the link's tag; the offset and length of the name the link
/// points to follow at bytes 8 and 10, and the names themselves start at byte 16 for
/// a mount point and at byte 20 for a symbolic link. A buffer that does not hold what
/// its header promises gives no answer.
/// </summary>
public static partial class ReparseBuffer
{
    public const uint MountPoint = 0xA0000003u;

    public const uint SymbolicLink = 0xA000000Cu;

    /// <summary>
    /// The link's tag and the place it points to, or nothing when the buffer is not
    /// a mount point or symbolic link it can read.
    /// </summary>
    public static (uint Tag, string Target)? Parse(ReadOnlySpan<byte> buffer)
    {
        if (buffer.Length < 16)
        {
            return null;
        }

        var tag = BitConverter.ToUInt32(buffer);
        var namesAt = tag switch
        {
            MountPoint => 16,
            SymbolicLink => 20,
            _ => -1,
        };
        if (namesAt < 0 || buffer.Length < namesAt)
        {
            return null;
        }

        var nameOffset = BitConverter.ToUInt16(buffer[8..]);
        var nameLength = BitConverter.ToUInt16(buffer[10..]);
        if (nameOffset % 2 != 0 || nameLength % 2 != 0 || namesAt + nameOffset + nameLength > buffer.Length)
        {
            return null;
        }

        var target = Encoding.Unicode.GetString(buffer.Slice(namesAt + nameOffset, nameLength));
        return (tag, target);
    }

    /// <summary>
    /// Whether a link's target names a whole volume (\??\Volume{...}) rather than a
    /// place of its own.
    /// </summary>
    public static bool IsVolume(string target) => VolumeRoot().IsMatch(target);

    [GeneratedRegex(@"^\\\?\?\\Volume\{[0-9a-fA-F-]+\}\\?\z")]
    private static partial Regex VolumeRoot();
}
