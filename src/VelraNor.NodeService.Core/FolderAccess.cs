namespace VelraNor.NodeService.Core;

/// <summary>
/// A folder of the data folder and the access it grants. <paramref name="ServiceWritable"/>
/// folders are written by a service and may be replaced when found wrong; the others
/// only ever hold what setup itself wrote.
/// </summary>
public sealed record FolderAccess(string Path, bool ServiceWritable, IReadOnlyList<FolderGrant> Grants);

/// <summary>
/// One account's access to a folder, as a SID or an account name.
/// </summary>
public sealed record FolderGrant(string Account, Rights Rights, Scope Scope);
