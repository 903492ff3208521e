using System.Text;

namespace VelraNor.NodeService.Core;

/// <summary>
/// The node name's single entry in a Windows hosts file. Lines that do not name it are kept as they stand; a line
/// that names it beside other names keeps those others, so a shared address still answers them, and any other owner
/// of the name is taken over rather than stacked beside.
/// </summary>
public static class HostsFile
{
    /// <summary>The comment that marks every entry, so support can tell our lines at a glance.</summary>
    private const string Marker = "# BeldeTo";

    public static string WindowsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");

    /// <summary>The text with the name bound to one address, taking over any other owner of the name.</summary>
    public static string With(string text, string name, string address)
    {
        var cleared = Without(text, name);
        // A CRLF goes in only when existing text lacks a final newline; empty text gets none.
        var sep = cleared.Length == 0 || cleared.EndsWith('\n') ? "" : "\r\n";
        return cleared + sep + address + " " + name + " " + Marker + "\r\n";
    }

    /// <summary>
    /// The text with the name removed. An entry is surgical - its address and every OTHER name - and only a line left
    /// without a name is dropped, so one shared address keeps answering the names that still need it. Every surviving
    /// line keeps its own ending: removing a block must not join what used to be two lines.
    /// </summary>
    public static string Without(string text, string name)
    {
        var output = new StringBuilder();
        // Splitting on '\n' alone leaves any '\r' on its piece, so LF and CRLF endings both
        // survive. The last piece gets no separator, so a missing final newline stays missing.
        var lines = text.Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];
            var separator = index < lines.Length - 1 ? "\n" : "";
            var body = line.TrimEnd('\r');
            var comment = body.IndexOf('#');
            // Text after '#' never matches. A null separator splits on any whitespace, '\r'
            // included.
            var fields = (comment < 0 ? body : body[..comment]).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // With no match to remove there is nothing to preserve differently; copy the line and its exact ending.
            if (fields.Length < 2 || !fields.Skip(1).Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                output.Append(line).Append(separator);
                continue;
            }
            // The first field is the address; only the fields after it are names.
            var kept = fields.Skip(1).Where(word => !word.Equals(name, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (kept.Length > 0) output.Append(fields[0]).Append(' ').AppendJoin(' ', kept)
                .Append(comment < 0 ? "" : " " + body[comment..]).Append(line.EndsWith('\r') ? "\r" : "").Append(separator);
        }
        return output.ToString();
    }

    /// <summary>The address the name is bound to, or none.</summary>
    public static string? Address(string text, string name)
    {
        foreach (var line in text.Split('\n'))
        {
            // The first line that names it decides; any later lines are ignored here.
            var comment = line.IndexOf('#');
            var fields = (comment < 0 ? line : line[..comment]).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length >= 2 && fields.Skip(1).Contains(name, StringComparer.OrdinalIgnoreCase)) return fields[0];
        }
        return null;
    }

    /// <summary>Binds the name, changing nothing at all - not even the file's attributes - when it is already so. A
    /// file's bytes are read as they stand: Latin-1 decodes and re-encodes every byte to itself, whatever the codepage.</summary>
    public static bool Set(string path, string name, string address)
    {
        var current = File.Exists(path) ? Encoding.Latin1.GetString(File.ReadAllBytes(path)) : "";
        // Nothing is written only when at least one line names it and every such line gives this
        // address. A missing name or two different addresses both cause a rewrite.
        if (current.Split('\n').Select(line => Address(line, name)).OfType<string>().Distinct()
            .SequenceEqual([address])) return false;
        Replace(path, With(current, name, address));
        return true;
    }

    /// <summary>Removes the name, touching nothing else; the file is left as it stands when it carries no entry.</summary>
    public static void Remove(string path, string name)
    {
        // With no file there is nothing to remove, and none is created.
        if (!File.Exists(path)) return;
        var current = Encoding.Latin1.GetString(File.ReadAllBytes(path));
        var updated = Without(current, name);
        // Text that comes back unchanged is not rewritten.
        if (updated != current) Replace(path, updated);
    }

    /// <summary>Writes the whole file through a temporary in the same directory and one move, so a failed write leaves
    /// the original untouched. A read-only original is made writable first so the move can replace it.</summary>
    private static void Replace(string path, string content)
    {
        // The temporary sits beside the original, so the move stays on one volume. A temporary
        // left by an earlier failed run is simply overwritten.
        var temp = path + ".velranor";
        File.WriteAllText(temp, content, Encoding.Latin1);
        // Only an existing file can carry the read-only attribute that would block the move.
        if (File.Exists(path))
            File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
        File.Move(temp, path, overwrite: true);
    }
}
