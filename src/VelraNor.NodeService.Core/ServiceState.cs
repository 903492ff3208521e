namespace VelraNor.NodeService.Core;

public enum ServiceState
{
    /// <summary>
    /// Missing is first, so it is the default value of a ServiceState.
    /// </summary>
    Missing,
    Stopped,
    Starting,
    Running,
    Stopping,
}
