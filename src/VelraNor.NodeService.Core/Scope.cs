namespace VelraNor.NodeService.Core;

/// <summary>
/// Values follow declaration order from zero; inserting a member renumbers later ones.
/// </summary>
public enum Scope
{
    ThisFolderSubfoldersAndFiles,
    ThisFolderAndFiles,
    ThisFolderOnly,
    ContentsOnly,
}
