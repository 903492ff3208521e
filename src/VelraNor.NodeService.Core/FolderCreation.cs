namespace VelraNor.NodeService.Core;

/// <summary>
/// Whether a folder was made now or was already there.
/// </summary>
public enum FolderCreation
{
    Created,
    AlreadyExists,
}
