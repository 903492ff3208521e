using System.Diagnostics;
using System.Text;

namespace VelraNor.NodeService.Core;

/// <summary>
/// A process to run: its file, its arguments, the folder it runs in and its whole
/// environment.
/// </summary>
public sealed record ProcessSpec(
    string File,
    IReadOnlyList<string> Arguments,
    string WorkingDirectory,
    IReadOnlyDictionary<string, string> Environment)
{
    /// <summary>
    /// The start info with every stream redirected, no window, and exactly this
    /// environment.
    /// </summary>
    public ProcessStartInfo StartInfo()
    {
        var info = new ProcessStartInfo(File)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = WorkingDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var argument in Arguments)
        {
            info.ArgumentList.Add(argument);
        }

        info.Environment.Clear();
        foreach (var (name, value) in Environment)
        {
            info.Environment[name] = value;
        }

        return info;
    }
}
