namespace VelraNor.NodeService.Core;

/// <summary>
/// The platform calls setup needs.
/// </summary>
public interface ISetupPlatform
{
    /// <summary>
    /// Staging folders grant this account full control.
    /// </summary>
    string InstallingUser { get; }

    IReadOnlyDictionary<string, string> Environment { get; }

    PathFacts Inspect(string path);

    FolderCreation Create(FolderAccess folder);

    void Secure(FolderAccess folder);

    void RemoveLink(string path);

    void Move(string from, string to);

    void OwnByAdministrators(string file);

    string HostsFile { get; }

    /// <summary>
    /// Runs one tool with optional standard input and a time limit, returning its result.
    /// </summary>
    ToolResult Run(ProcessSpec spec, string? input, TimeSpan timeout);
}
