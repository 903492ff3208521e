namespace VelraNor.NodeService.Core;

/// <summary>
/// Independent evidence from the service manager: whether the service is installed, what its command is and which
/// account it runs as. A service is healthy only when its command and account both match BeldeTo's
/// installation.
/// </summary>
public sealed record ServiceObservation(ServiceState State, string Command, string Account);
