namespace VelraNor.Desktop.Core;

/// <summary>What an updates strip and the operator's menu say about an update status
/// record, given when it reaches the screen, in the current language.</summary>
public static class UpdateView
{
    /// <summary>
    /// The single reason that means the install finished and only the printer service did not
    /// start. ReasonKey, Retry and Bar all compare against this constant, so it must stay equal to
    /// the code the status record writes.
    /// </summary>
    private const string PrinterUnhealthy = "printer-unhealthy";

    /// <summary>How long after somebody pressed Check a bar counts as the answer to that
    /// press.</summary>
    public static readonly TimeSpan ManualWindow = TimeSpan.FromMinutes(3);

    /// <summary>How long a download, verification or installation may leave its record
    /// alone before the strip stops believing it.</summary>
    public static readonly TimeSpan StaleProgress = TimeSpan.FromMinutes(30);

    /// <summary>
    /// States in which the record is still expected to move on by itself. Installing is not among
    /// them, so an Installing record written after a press counts as the answer to that press.
    /// </summary>
    public static bool Working(UpdateState state) => state is UpdateState.Checking
                                                         or UpdateState.Downloading
                                                         or UpdateState.Verifying;

    /// <summary>The download line: "87 MB of 240 MB" while the size is known, and a bare
    /// version before it is.</summary>
    public static string DownloadLabel(UpdateStatus status, ShellText text)
    {
        // When the record names no version, the line prints "?" in its place.
        var version = status.Available ?? "?";
        // The size line needs a total above zero, which also keeps both divisions below off zero,
        // and a downloaded count. Without either, only the version is shown.
        if (status is not { TotalBytes: > 0 and var size, DownloadedBytes: { } done })
            return text.Format(ShellString.UpdateDownloading, version);

        // Bytes to megabytes at 1024 × 1024. The amount done rounds down and the total rounds up,
        // so the done figure never overstates progress. For example, 91,226,112 bytes of
        // 251,658,240 reads as 87 of 240.
        var floor = Math.Floor(done / (1024.0 * 1024));
        var ceiling = Math.Ceiling(size / (1024.0 * 1024));
        // Argument order must match {0}…{3} in UpdateDownloadingProgress: version, megabytes done,
        // megabytes total, percent.
        return text.Format(ShellString.UpdateDownloadingProgress, version,
                           floor, ceiling, done * 100 / size);
    }

    /// <summary>The reasons whose retry button offers a fresh check rather than another
    /// install: the search, the download or the package itself was what failed.</summary>
    private static readonly HashSet<string> CheckReasons =
    [
        "feed-unreachable", "feed-http-error", "no-release-published",
        "download-failed",
        "package-mismatch", "package-rejected", "publisher-rejected", "nothing-staged",
        "trust-invalid", "feed-invalid", "unreadable", "signature-invalid",
        "manifest-invalid", "manifest-rejected", "channel-mismatch", "kind-mismatch",
        "incompatible", "not-yet-valid", "expired", "origin-mismatch",
        "version-unreadable", "kind-unreadable", "unsafe-folder",
    ];

    /// <summary>
    /// Failures that only mean the update server could not be reached or answered with an error.
    /// Bar hides them unless they answer a check somebody pressed.
    /// </summary>
    private static bool Quiet(string reason) => reason is "feed-unreachable" or "feed-http-error";

    /// <summary>The wording for a reason code; codes the shell does not know read as
    /// unknown rather than reaching the screen as a literal.</summary>
    public static ShellString ReasonKey(string reason) => reason switch
    {
        "feed-unreachable" => ShellString.ReasonOffline,
        "feed-http-error" => ShellString.ReasonFeedError,
        "no-release-published" => ShellString.ReasonNoRelease,
        "not-checked" => ShellString.ReasonNotChecked,
        "manifest-invalid" or "channel-mismatch" or "origin-mismatch" or "trust-invalid"
            or "kind-mismatch" or "feed-invalid" or "incompatible" or "unreadable"
            or "signature-invalid" or "manifest-rejected" => ShellString.ReasonRejected,
        "expired" => ShellString.ReasonExpired,
        "not-yet-valid" => ShellString.ReasonClock,
        "download-failed" => ShellString.ReasonDownload,
        "package-mismatch" or "package-rejected" or "publisher-rejected" => ShellString.ReasonPackage,
        "nothing-staged" => ShellString.ReasonNothingStaged,
        "setup-shell-open" or "shells-open" => ShellString.ReasonShellsOpen,
        "maintenance-busy" or "setup-busy" => ShellString.ReasonBusy,
        "dump-failed" or "database-config-missing" or "database-config-invalid"
            or "schema-check-failed" or "database-not-verified" => ShellString.ReasonBackup,
        "archive-failed" => ShellString.ReasonArchive,
        "setup-services-stop" or "services-did-not-stop" => ShellString.ReasonServicesBusy,
        "setup-wrong-kind" or "setup-downgrade" or "setup-channel" or "installer-refused"
            or "setup-unsupported-windows" => ShellString.ReasonInstallerRefused,
        "version-mismatch" or "installer-failed"
            or "setup-services-start" or "health-failed" or "setup-health" or "setup-node"
            or "setup-update-task" or "setup-vcredist" or "setup-webview2" => ShellString.ReasonRolledBack,
        "setup-timeout" => ShellString.ReasonSetupTimeout,
        "installer-file-in-use" => ShellString.ReasonFileInUse,
        PrinterUnhealthy => ShellString.ReasonPrinter,
        "schema-changed-needs-admin" => ShellString.ReasonSchemaChanged,
        "schema-unknown-needs-admin" => ShellString.ReasonSchemaUnknown,
        // The install itself is wrong, not just this update of it.
        "rollback-failed" or "kind-unreadable" or "install-missing"
            or "interrupted-rollback" or "unsafe-folder" or "interrupted-update"
            or "rollback-unhealthy" or "version-unreadable" => ShellString.ReasonAdministrator,
        _ => ShellString.ReasonUnknown,
    };

    /// <summary>What the button does about a reason it was handed: a fresh check where the
    /// search itself was what failed, the install again where a staged version is waiting,
    /// and nothing at all when only the printer answered badly.</summary>
    public static UpdateAction Retry(UpdateStatus status)
        => status.Reason == PrinterUnhealthy
            ? UpdateAction.None
            : status.Available is not null && status.Reason is not null && !CheckReasons.Contains(status.Reason)
                ? UpdateAction.InstallNow
                : UpdateAction.CheckNow;

    /// <summary>Somebody may press Install now: there is a Ready record with a version, or
    /// a failure whose retry is another install.</summary>
    public static bool CanInstall(UpdateStatus? status) =>
        status?.State == UpdateState.Ready && status.Available is not null
        || (status?.State == UpdateState.Failed && Retry(status) == UpdateAction.InstallNow);

    /// <summary>
    /// manualSince is when somebody pressed Check, or null if nobody did. A press counts only
    /// within ManualWindow.
    /// </summary>
    public static UpdateBar Bar(UpdateStatus? status, ShellText text, DateTimeOffset now,
                                DateTimeOffset? manualSince)
    {
        // The comparison is strict: a press at 10:00 counts until just before 10:03, after which
        // the bar behaves as if nobody pressed.
        var manual = manualSince is { } since && now - since < ManualWindow;
        // A check somebody pressed is answered once the record was written after the press
        // and has settled; until then the strip says it is checking.
        var answered = manual && status is not null && status.UpdatedAt >= manualSince
                       && !Working(status.State);
        // While a press is unanswered, "Checking" is shown even when there is no record at all.
        // Downloading and Verifying are the exception: they fall through so their own progress
        // line shows instead.
        if (manual && !answered && status?.State is not (UpdateState.Downloading or UpdateState.Verifying))
            return new UpdateBar(text[ShellString.UpdateChecking], null, UpdateAction.None);
        // Reached only when no press is pending, so a missing record then shows nothing.
        if (status is null) return UpdateBar.Hidden;

        // True when the record was written within the last 30 minutes. Downloading, Verifying and
        // Installing records older than that fall through to Hidden rather than showing a frozen
        // line.
        var progress = now - status.UpdatedAt < StaleProgress;
        // Arm order matters. The printer arm must come before the general Failed arm, or a
        // finished install reads as a failure and offers a retry. Current is shown only as the
        // answer to a press. A Failed record with no reason does not throw: ReasonKey maps null to
        // ReasonUnknown and Retry offers a fresh check. A quiet failure nobody asked about, or a
        // Ready record without a version, ends in Hidden.
        return status.State switch
        {
            UpdateState.Current when answered && status.Reason == "no-release-published"
                => new UpdateBar(text[ShellString.NoReleasePublished], null, UpdateAction.None),
            UpdateState.Current when answered => new UpdateBar(text[ShellString.UpToDate], null, UpdateAction.None),
            UpdateState.Checking => UpdateBar.Hidden,
            UpdateState.Downloading when progress && status.Available is not null
                => new UpdateBar(DownloadLabel(status, text), null, UpdateAction.None),
            UpdateState.Verifying when progress
                => new UpdateBar(text[ShellString.UpdateVerifying], null, UpdateAction.None),
            UpdateState.Ready when status.Available is not null
                => new UpdateBar(text.Format(ShellString.UpdateReady, status.Available),
                                 text[ShellString.InstallNowButton], UpdateAction.InstallNow),
            UpdateState.Installing when progress => new UpdateBar(text[ShellString.Updating], null, UpdateAction.None),
            // The update ran to the end and only the printer answered badly: the build is
            // in, so the line names the installed version.
            UpdateState.Failed when status.Reason == PrinterUnhealthy
                => new UpdateBar(text.Format(ShellString.UpdatedPrinterDown, status.Installed),
                                 null, UpdateAction.None),
            // A quiet failure nobody asked about is not news: the reader retries anyway.
            UpdateState.Failed when answered || !Quiet(status.Reason!)
                => new UpdateBar(text.Format(ShellString.UpdateFailed, text[ReasonKey(status.Reason!)]),
                                 text[Retry(status) == UpdateAction.InstallNow
                                          ? ShellString.TryAgain : ShellString.CheckAgain],
                                 Retry(status)),
            UpdateState.Blocked => new UpdateBar(text[ShellString.UpdateBlocked], null,
                                                 UpdateAction.None),
            _ => UpdateBar.Hidden,
        };
    }

    /// <summary>What a host's strip shows: the same reading, except that Ready stays hidden
    /// unless somebody pressed Check within the manual window.</summary>
    public static UpdateBar Strip(UpdateStatus? status, ShellText text, DateTimeOffset now,
                                  DateTimeOffset? manualSince) =>
        status?.State == UpdateState.Ready && !(manualSince is { } since && now - since < ManualWindow)
            ? UpdateBar.Hidden
            : Bar(status, text, now, manualSince);

    /// <summary>What the operator's menu says on its update line: the record, whatever it
    /// currently says.</summary>
    public static string Describe(UpdateStatus? status, ShellText text) => status?.State switch
    {
        UpdateState.Checking => text[ShellString.StateChecking],
        UpdateState.Downloading => text.Format(ShellString.StateDownloading,
                                               status.Available ?? "?"),
        UpdateState.Verifying => text[ShellString.StateVerifying],
        UpdateState.Ready => text.Format(ShellString.StateReady, status.Available ?? "?"),
        UpdateState.Installing => text[ShellString.StateInstalling],
        UpdateState.Failed => text.Format(ShellString.StateFailed, text[ReasonKey(status.Reason!)]),
        UpdateState.Current => status.Reason == "no-release-published"
            ? text[ShellString.StateNoRelease]
            : status.Reason == "not-checked" ? text[ShellString.StateNotChecked] : text[ShellString.StateCurrent],
        null => text[ShellString.StateUnknown],
        _ => text.Format(ShellString.StateBlocked, text[ReasonKey(status.Reason!)]),
    };
}
