namespace VelraNor.Desktop.Core;

/// <summary>Whether a desk installs now, later, or quietly at night: pure decisions about
/// when an update may install and how long a forced run may wait for its answer.</summary>
public static class UpdatePrompt
{
    /// <summary>
    /// The length of one snooze. Ask only compares against the snoozedUntil it is given.
    /// </summary>
    public static readonly TimeSpan Snooze = TimeSpan.FromHours(2);
    /// <summary>
    /// Idle of exactly ten minutes is already enough for a quiet install.
    /// </summary>
    public static readonly TimeSpan NightIdle = TimeSpan.FromMinutes(10);
    /// <summary>
    /// The night window is half-open: hours 0 through 3 are night, and 4:00 is not. Ask requires
    /// not night and InstallQuietly requires night, so one moment never yields both.
    /// </summary>
    public const int NightStartHour = 0;
    public const int NightEndHour = 4;

    /// <summary>How long a forced run waits for a fresh, settled record before giving up.</summary>
    public static readonly TimeSpan ForcedLimit = TimeSpan.FromMinutes(15);

    /// <summary>Midnight to four in the morning, local time.</summary>
    public static bool Night(DateTime local) => local.Hour is >= NightStartHour and < NightEndHour;

    /// <summary>Overnight and idle: the update installs without asking anybody.</summary>
    public static bool InstallQuietly(UpdateStatus? status, DateTime local, TimeSpan idle) =>
        Ready(status) && Night(local) && idle >= NightIdle;

    /// <summary>
    /// A Ready record that names no version counts as not ready, so neither the quiet path nor the
    /// prompt acts without a version to show.
    /// </summary>
    private static bool Ready(UpdateStatus? status) =>
        status?.State == UpdateState.Ready && status.Available is not null;

    /// <summary>Somebody is asked to install: an update is ready, it is not night, and any
    /// snooze has run out.</summary>
    public static bool Ask(UpdateStatus? status, DateTime local, DateTimeOffset now,
                           DateTimeOffset? snoozedUntil) =>
        Ready(status) && !Night(local) && (snoozedUntil is not { } until || now >= until);

    /// <returns>The status the waiter settled on: polled while the record says work is
    /// under way, at most <paramref name="tries"/> times, then the last thing read.</returns>
    public static async Task<UpdateStatus?> AfterCheck(Func<UpdateStatus?> read,
                                                       Func<Task> wait, int tries = 30)
    {
        // The first read comes before any wait, so an already settled or null record returns at
        // once.
        var status = read();
        var tried = 0;
        // Polling stops on a null read as well as on a settled state. With tries at zero or below,
        // the first read is returned unchanged.
        while (tried < tries && status is not null && UpdateView.Working(status.State))
        {
            // Each retry waits before it re-reads. The default of 30 tries therefore means up to
            // 30 waits and 31 reads.
            await wait();
            status = read();
            tried++;
        }
        // This can still be a working state when the tries ran out.
        return status;
    }

    /// <summary>Somebody pressed Install now: allowed only when the record still allows an
    /// install and, if a version was confirmed, still offers that version.</summary>
    public static bool MayInstall(UpdateStatus? status, string? confirmed) =>
        UpdateView.CanInstall(status)
        && (confirmed is null || status!.Available == confirmed);

    /// <summary>The sentence said when waiting for an answer ran out: what the record says
    /// now, or the line that admits nothing was settled at all.</summary>
    public static string GaveUp(UpdateStatus? status, ShellText text) => status?.State switch
    {
        UpdateState.Ready when status.Available is not null
            => text.Format(ShellString.UpdateReady, status.Available),
        UpdateState.Current => text[ShellString.UpToDate],
        UpdateState.Failed => text.Format(ShellString.UpdateFailed,
                                          text[UpdateView.ReasonKey(status.Reason!)]),
        UpdateState.Blocked => text[ShellString.UpdateBlocked],
        UpdateState.Installing => text[ShellString.Updating],
        UpdateState.Checking or UpdateState.Downloading or UpdateState.Verifying
            => text[ShellString.UpdateChecking],
        _ => text[ShellString.UpdatesUnavailable],
    };

    /// <summary>The next step of a forced run: install or tell once a settled record newer
    /// than the start has arrived, otherwise wait until the limit and then give up.</summary>
    public static ForcedStep Forced(UpdateStatus? status, DateTimeOffset since,
                                    DateTimeOffset now) =>
        status is { } s && s.UpdatedAt >= since && !UpdateView.Working(s.State)
            ? UpdateView.CanInstall(s) ? ForcedStep.Install : ForcedStep.Tell
            : now - since < ForcedLimit ? ForcedStep.Wait : ForcedStep.GiveUp;

    /// <summary>A run that gave up while the record still shows work under way and was
    /// written within the staleness cutoff is still making progress.</summary>
    public static bool StillMoving(ForcedStep step, UpdateStatus? status, DateTimeOffset now) =>
        step == ForcedStep.GiveUp && status is not null && UpdateView.Working(status.State)
        && now - status.UpdatedAt < UpdateView.StaleProgress;
}
