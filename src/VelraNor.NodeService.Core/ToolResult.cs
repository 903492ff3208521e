namespace VelraNor.NodeService.Core;

/// <summary>
/// How a tool that setup ran ended: its exit code and what it wrote.
/// </summary>
public sealed record ToolResult(int ExitCode, string Output)
{
    /// <summary>
    /// Only a zero exit code counts as success; any other value, negative included, is a failure.
    /// </summary>
    public bool Succeeded => ExitCode == 0;
}
