namespace VelraNor.NodeService.Core;

/// <summary>Where the shop API's database listens.</summary>
public sealed record DatabaseAddress(string Host, int Port);
