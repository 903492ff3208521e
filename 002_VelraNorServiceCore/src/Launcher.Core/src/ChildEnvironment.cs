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
        var result = new Dictionary<string, string>(environment,
            windows ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        result["PATH"] = result.TryGetValue("PATH", out var path) && path.Length > 0
            ? nodeRuntime + (windows ? ";" : ":") + path
            : nodeRuntime;
        return result;
    }
}
