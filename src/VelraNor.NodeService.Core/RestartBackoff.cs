namespace VelraNor.NodeService.Core;

/// <summary>
/// The wait before the shop API is started again after it exited: one second, doubled after every run that
/// ended quickly, at most a minute, and back to one second after a run that stayed up.
/// </summary>
public sealed class RestartBackoff
{
    private static readonly TimeSpan First = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan Longest = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan StayedUp = TimeSpan.FromMinutes(5);

    private TimeSpan next = First;

    public TimeSpan Next(TimeSpan uptime)
    {
        if (uptime >= StayedUp)
        {
            next = First;
        }

        var delay = next;
        next = next * 2 < Longest ? next * 2 : Longest;
        return delay;
    }
}
