namespace VelraNor.NodeService.Core;

/// <summary>
/// The environment setup's tools run with: this process's own, with the bundled Node first on the path.
/// </summary>
public static class ChildEnvironment
{
    public static IReadOnlyDictionary<string, string> Build(
        IReadOnlyDictionary<string, string> environment,
        string nodeRuntime,
        bool windows)
    {
        // The copy takes the platform's name comparison, so on Windows "Path" and "PATH" are one
        // variable and the lookup below finds either.
        var result = new Dictionary<string, string>(environment, Names(windows));
        // An absent or empty PATH becomes the Node folder alone, with no dangling separator.
        result["PATH"] = result.TryGetValue("PATH", out var path) && path.Length > 0
            ? nodeRuntime + (windows ? ";" : ":") + path
            : nodeRuntime;
        return result;
    }

    /// <summary>How variable names compare: without case on Windows, exactly elsewhere.</summary>
    public static StringComparer Names(bool windows) =>
        windows ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
}
