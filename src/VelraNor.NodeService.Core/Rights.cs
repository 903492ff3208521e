namespace VelraNor.NodeService.Core;

/// <summary>
/// No explicit values are given, so reordering members changes their numbers.
/// </summary>
public enum Rights
{
    FullControl,
    Modify,
    ReadAndExecute,
    ReadPermissions,
    AddEntries,
}
