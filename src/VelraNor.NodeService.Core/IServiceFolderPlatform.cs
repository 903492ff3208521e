namespace VelraNor.NodeService.Core;

/// <summary>
/// The platform calls the service folders check needs.
/// </summary>
public interface IServiceFolderPlatform
{
    PathFacts Inspect(string path);

    /// <summary>
    /// RemoveLink reports its outcome as a LinkRemoval value, including failure.
    /// </summary>
    LinkRemoval RemoveLink(string path);
}
