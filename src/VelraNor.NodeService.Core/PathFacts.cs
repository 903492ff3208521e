namespace VelraNor.NodeService.Core;

/// <summary>
/// What the platform sees at a path: whether anything is there, whether it is a
/// folder or a link, and the SID of its owner when it can be read.
/// </summary>
public sealed record PathFacts(bool Exists, bool IsDirectory, bool IsLink, string? OwnerSid);
