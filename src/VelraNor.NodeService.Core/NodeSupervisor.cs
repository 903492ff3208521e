namespace VelraNor.NodeService.Core;

using System.Diagnostics;

/// <summary>
/// Waits for the database, applies the migrations, then keeps the shop
/// API running until it is told to stop.
/// </summary>
public sealed class NodeSupervisor
{
    private readonly ProcessSpec migrate;
    private readonly ProcessSpec api;
    private readonly Func<CancellationToken, Task<bool>> databaseReady;
    private readonly ILog log;
    /// <summary>
    /// Volatile because MigrationRunning may be read from another thread while RunAsync runs.
    /// </summary>
    private volatile bool migrating;

    public NodeSupervisor(ProcessSpec migrate, ProcessSpec api,
        Func<CancellationToken, Task<bool>> databaseReady, ILog log)
    {
        this.migrate = migrate;
        this.api = api;
        this.databaseReady = databaseReady;
        this.log = log;
    }

    /// <summary>
    /// How long a process gets to stop after its input is closed, before
    /// it is ended.
    /// </summary>
    public TimeSpan StopGrace { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long this service waits for the database to start accepting
    /// connections.
    /// </summary>
    public TimeSpan DatabaseWait { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>How long a migration may run before a line says it is still running. It is never ended.</summary>
    public TimeSpan MigrationNotice { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>True while the migrator is running.</summary>
    public bool MigrationRunning => migrating;

    /// <summary>The delay used for every wait between checks.</summary>
    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = Task.Delay;

    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;

    /// <summary>Reports the moment either process is started.</summary>
    public Action<Process>? Started { get; init; }

    /// <summary>
    /// An identity for whatever is listening at the database's address
    /// right now; a change while the shop API runs means the database
    /// restarted. A null reading means nothing is there. Left null, the
    /// watch is off.
    /// </summary>
    public Func<string?>? DatabaseIdentity { get; init; }

    /// <summary>How often the identity is read.</summary>
    public TimeSpan IdentityPoll { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Asks Windows to start the database service while it is still
    /// stopped. Left null, this service never starts the database.
    /// </summary>
    public Func<DatabaseStart>? StartDatabase { get; init; }

    /// <summary>
    /// How long a stopped database is left alone before it is asked to
    /// start.
    /// </summary>
    public TimeSpan DatabaseGrace { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// The waits between the attempts to start a database that is still
    /// stopped, in order; the last one repeats for every attempt after.
    /// </summary>
    public IReadOnlyList<TimeSpan> DatabaseStartIntervals { get; init; } =
        [TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60)];

    /// <summary>Receives the name of every state the supervisor enters.</summary>
    public Action<string>? State { get; init; }

    /// <summary>
    /// True while a restore of this shop has not finished: the shop API
    /// is not started and the migrator does not run until it turns false.
    /// </summary>
    public Func<bool>? RestoreInProgress { get; init; }

    /// <summary>Every how often the marker is asked about while the shop is held behind a restore.</summary>
    public TimeSpan RestorePoll { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Waits, migrates, then keeps the API alive; returns once told to
    /// stop, or when the API will not stay up.
    /// </summary>
    public async Task<SupervisorExit> RunAsync(CancellationToken stop)
    {
        // While the restore marker exists, nothing touches the database, and a stop returns
        // Stopped right away.
        if (RestoreInProgress?.Invoke() == true)
        {
            log.Write("A restore of this shop has not finished, so nothing is migrated and the shop API is not started. " +
                "Run Manage-Service.ps1 -Action Restore again, or -Action RestoreGiveUp.");
            State?.Invoke(NodeState.RestoreInProgress);
            // This call cannot be null, because the check above only returns true when
            // RestoreInProgress is set.
            while (RestoreInProgress())
            {
                try { await Delay(RestorePoll, stop); }
                catch (OperationCanceledException) { return SupervisorExit.Stopped; }
            }
            log.Write("The restore's marker is gone.");
        }

        State?.Invoke(NodeState.Starting);

        if (await WaitForDatabase(stop) is { } waiting) return waiting;

        log.Write("Applying database migrations.");
        migrating = true;
        Outcome migration;
        try { migration = await RunToEnd(migrate, "migrate", stop); }
        finally { migrating = false; }

        // After a stop the migrator has still run to its end, and its exit code is not reported.
        if (stop.IsCancellationRequested) return SupervisorExit.Stopped;
        if (migration.ExitCode != 0)
        {
            var failure = MigrationFailure.Parse(migration.Output);
            // P3009 cannot clear by retrying, so it gets its own message and state. Any other
            // failure relies on the service being restarted.
            if (failure?.Code == "P3009")
            {
                log.Write($"Migration {failure.Name ?? "(unnamed)"} did not finish earlier (P3009). It cannot pass by itself: an administrator checks it with " +
                          $"\"BeldeToServer.exe migrate-status\", repairs what it left if anything, then runs \"BeldeToServer.exe migrate-resolve " +
                          $"--rolled-back <name>\" (or --applied). The shop API stays stopped until then; sales data is untouched.");
                State?.Invoke(NodeState.Format(NodeState.MigrationFailed, failure.Name));
            }
            else
            {
                log.Write($"Migrations failed (exit code {migration.ExitCode}{(failure == null ? "" : ", " + failure.Code + " " + failure.Name)}). The shop API was not started; Windows will retry the service.");
                // When no failure could be parsed, the state goes back to Starting instead of
                // MigrationFailed.
                State?.Invoke(failure == null ? NodeState.Starting : NodeState.Format(NodeState.MigrationFailed, failure.Name));
            }
            return SupervisorExit.MigrationFailed;
        }

        // The backoff lives across API restarts. It is given how long each run lasted.
        var backoff = new RestartBackoff();
        while (!stop.IsCancellationRequested)
        {
            var started = Now();
            log.Write("Starting the shop API.");
            // There is one restart source per attempt. A database restart cancels only this
            // attempt's API, never the stop token.
            using var restart = new CancellationTokenSource();
            // The database's identity is watched for as long as the API
            // runs; a change restarts this one attempt alone.
            using var watching = CancellationTokenSource.CreateLinkedTokenSource(stop);
            // The identity is read before the API starts. A null reading turns the watch off for
            // this attempt.
            var watcher = WatchDatabase(DatabaseIdentity?.Invoke(), restart, watching.Token);
            State?.Invoke(NodeState.Running);
            var outcome = await Run(api, "api", stop, restart.Token);
            // The watcher is cancelled and awaited before the next loop, so it never cancels a
            // restart source that has been disposed.
            await watching.CancelAsync();
            await watcher;
            if (outcome.Stopped) return SupervisorExit.Stopped;
            if (outcome.Restarted)
            {
                // The database restarted, not the API failed: no backoff,
                // only a fresh wait for the database.
                State?.Invoke(NodeState.Starting);
                // A database restart goes straight back to waiting for the database, with no
                // backoff delay.
                if (await WaitForDatabase(stop) is { } again) return again;
                continue;
            }

            var delay = backoff.Next(Now() - started);
            log.Write($"The shop API exited (exit code {outcome.ExitCode}). Restarting in {delay.TotalSeconds:0} s.");
            State?.Invoke(NodeState.Starting);
            try { await Delay(delay, stop); }
            catch (OperationCanceledException) { return SupervisorExit.Stopped; }
            if (await WaitForDatabase(stop) is { } back) return back;
        }

        return SupervisorExit.Stopped;
    }

    /// <summary>
    /// How many attempts to start the database were made since it last
    /// accepted connections.
    /// </summary>
    private int starts;

    /// <summary>The earliest moment an attempt to start a still-stopped database runs at.</summary>
    private DateTimeOffset nextStart;

    /// <summary>
    /// Whether Windows refused the start this service asks for. One
    /// refusal says so once and stops asking.
    /// </summary>
    private bool refused;

    /// <summary>
    /// Returns null once the database accepts connections, checking once
    /// a second and asking Windows to start the database when an attempt
    /// is due. Past <see cref="DatabaseWait"/>, it gives up unless this
    /// service can still start the database, in which case it keeps
    /// trying and says so once.
    /// </summary>
    private async Task<SupervisorExit?> WaitForDatabase(CancellationToken stop)
    {
        log.Write("Waiting for the database.");
        var deadline = Now() + DatabaseWait;
        // The grace applies only to the first attempt of a streak. Later waits keep the schedule
        // already set.
        if (starts == 0) nextStart = Now() + DatabaseGrace;

        var noted = false;
        while (!await Ready(stop))
        {
            if (stop.IsCancellationRequested) return SupervisorExit.Stopped;
            StartDatabaseIfDue();
            // Past the deadline, setup keeps waiting only while it may still start the database,
            // and notes that only once.
            if (Now() >= deadline && StartDatabase != null && !refused)
            {
                if (!noted)
                {
                    noted = true;
                    log.Write("The database did not accept connections in time. The shop API is not started; this service keeps trying" +
                              " to start the database, once a minute at most.");
                    State?.Invoke(NodeState.DatabaseUnavailable);
                }
            }
            else if (Now() >= deadline)
            {
                log.Write("The database did not accept connections in time. The shop API was not started; Windows will retry the service.");
                State?.Invoke(NodeState.DatabaseUnavailable);
                return SupervisorExit.DatabaseUnavailable;
            }

            try { await Delay(TimeSpan.FromSeconds(1), stop); }
            catch (OperationCanceledException) { return SupervisorExit.Stopped; }
        }

        starts = 0;
        return null;
    }

    /// <summary>
    /// Starts the database service if the next attempt is due, then
    /// schedules the one after it.
    /// </summary>
    private void StartDatabaseIfDue()
    {
        if (StartDatabase == null || refused || Now() < nextStart) return;
        // An exception counts as Failed, which still schedules the next attempt.
        var result = DatabaseStart.Failed;
        try { result = StartDatabase(); }
        catch (Exception exception) when (exception is System.InvalidOperationException or System.IO.IOException or UnauthorizedAccessException)
        {
            log.Write($"Could not ask Windows to start the database service ({exception.GetType().Name}).");
        }

        // A refusal is final for this service's lifetime. The deadline then applies again.
        if (result == DatabaseStart.Refused)
        {
            refused = true;
            log.Write("Windows does not let this service start the database service; waiting for it to start another way.");
            return;
        }

        // NotNeeded leaves the schedule and the count as they are.
        if (result != DatabaseStart.NotNeeded)
        {
            if (result == DatabaseStart.Started)
                log.Write(starts == 0
                    ? "The database service is stopped; starting it."
                    : "The database service is still stopped; starting it again.");
            // With the default intervals, attempts 1, 2 and 3 wait 10 s, 30 s and 60 s, and every
            // later one waits 60 s.
            nextStart = Now() + DatabaseStartIntervals[Math.Min(starts++, DatabaseStartIntervals.Count - 1)];
        }
    }

    /// <summary>
    /// Watches the database's identity while the shop API is running,
    /// until `until` is cancelled. Once the reading is a different one —
    /// including gone — cancels <paramref name="restart"/> once and
    /// returns; a database that is gone is asked to start after
    /// <see cref="DatabaseGrace"/>.
    /// </summary>
    private async Task WatchDatabase(string? first, CancellationTokenSource restart, CancellationToken until)
    {
        // Without a first reading there is nothing to compare against, so this attempt is not
        // watched.
        if (DatabaseIdentity == null || first == null) return;
        try
        {
            while (!until.IsCancellationRequested)
            {
                await Delay(IdentityPoll, until);
                var now = DatabaseIdentity();
                // Any other reading, including null, ends the watch after cancelling restart once.
                if (now == first) continue;
                log.Write($"The database service restarted (process {first} is now {now ?? "gone"}). Restarting the shop API behind a fresh check of the database's listener.");
                await restart.CancelAsync();
                if (now == null && StartDatabase != null)
                {
                    // The restart has already been cancelled, so any start attempt below does not
                    // wait for the API.
                    if (starts == 0) nextStart = Now() + DatabaseGrace;
                    await Delay(DatabaseGrace, until);
                    StartDatabaseIfDue();
                }
                return;
            }
        }
        catch (OperationCanceledException)
        {
            // The attempt ended first; nothing restarted.
        }
    }

    /// <summary>Whether the database is ready; a cancelled check counts as not ready.</summary>
    private async Task<bool> Ready(CancellationToken stop)
    {
        // A thrown cancellation counts as not ready, and the caller then checks the stop token
        // itself.
        try { return await databaseReady(stop); }
        catch (OperationCanceledException) { return false; }
    }

    private async Task<Outcome> RunToEnd(ProcessSpec spec, string label, CancellationToken stop)
    {
        // Unlike Run, this never ends the process. A stop only changes what is logged while it
        // runs.
        using var process = new Process { StartInfo = spec.StartInfo(), EnableRaisingEvents = true };
        var exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        process.Exited += (_, _) => exited.TrySetResult();

        // Capture calls back from the output readers, so the queue is locked. It keeps only the
        // last 200 lines.
        var lines = new Queue<string>();
        var output = ProcessTools.Capture(process, line =>
        {
            log.Write($"{label}: {line}");
            lock (lines)
            {
                lines.Enqueue(line);
                if (lines.Count > 200) lines.Dequeue();
            }
        });

        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        Started?.Invoke(process);

        // Migrations are never ended from outside: a stop waits for them
        // to finish.
        var started = Now();
        var reminded = false;
        while (!exited.Task.IsCompleted)
        {
            // Once a stop is requested, the wait no longer watches it.
            var stopping = stop.IsCancellationRequested
                ? Task.Delay(Timeout.InfiniteTimeSpan, CancellationToken.None)
                : Task.Delay(Timeout.InfiniteTimeSpan, stop);
            await Task.WhenAny(exited.Task, stopping, Task.Delay(MigrationNotice, CancellationToken.None));
            if (exited.Task.IsCompleted) break;
            // The first wake after a stop logs the reminder. Every later wake comes from
            // MigrationNotice and logs the running time.
            if (stop.IsCancellationRequested && !reminded)
            {
                reminded = true;
                log.Write($"Stop requested: waiting for {label} to finish (it is never ended half-way).");
            }
            else
            {
                log.Write($"{label} is still running after {(Now() - started).TotalMinutes:0} minutes; waiting.");
            }
        }
        // Output is drained before ExitCode and the lines are read, so the last lines are
        // included.
        await ProcessTools.Drain(output);

        lock (lines)
        {
            // Stopped is true when a stop was requested, even though the process finished on its
            // own.
            return new Outcome(stop.IsCancellationRequested, process.ExitCode) { Output = [.. lines] };
        }
    }

    /// <summary>
    /// Runs one instance of a process to its end, and when a stop or a
    /// restart is asked of it, ends exactly this instance instead.
    ///
    /// A restart is `restart`, not `stop`: the outcome says Restarted,
    /// and the caller waits for the database again before the next
    /// instance.
    /// </summary>
    private async Task<Outcome> Run(ProcessSpec spec, string label, CancellationToken stop, CancellationToken restart)
    {
        using var process = new Process { StartInfo = spec.StartInfo(), EnableRaisingEvents = true };
        var exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        process.Exited += (_, _) => exited.TrySetResult();

        var output = ProcessTools.Capture(process, line => log.Write($"{label}: {line}"));

        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        Started?.Invoke(process);

        // Either token ends the wait. The stop token is checked afterwards to decide whether this
        // was a stop or a restart.
        using var either = CancellationTokenSource.CreateLinkedTokenSource(stop, restart);
        try
        {
            await exited.Task.WaitAsync(either.Token);
        }
        catch (OperationCanceledException)
        {
            var stopping = stop.IsCancellationRequested;
            log.Write(stopping
                ? $"Stopping {label}: closing its input."
                : $"Restarting {label}: closing its input.");
            await End(process, exited.Task, label);
            await ProcessTools.Drain(output);
            // The exit code -1 marks an instance that was ended from outside, not one that exited
            // with a code of its own.
            return new Outcome(stopping, -1, Restarted: !stopping);
        }

        await ProcessTools.Drain(output);
        return new Outcome(false, process.ExitCode);
    }

    /// <summary>
    /// Closes the process's input and gives it StopGrace to stop, then
    /// ends its whole process tree and waits up to ten seconds more.
    /// </summary>
    private async Task End(Process process, Task exited, string label)
    {
        // Closing the input may throw when the input is not available. That is ignored, and the
        // grace period still applies.
        try { process.StandardInput.Close(); }
        catch (Exception exception) when (exception is System.IO.IOException or System.InvalidOperationException) { }

        if (await Task.WhenAny(exited, Task.Delay(StopGrace)) == exited)
        {
            log.Write($"{label} stopped (exit code {process.ExitCode}).");
            return;
        }

        log.Write($"{label} did not stop within {StopGrace.TotalSeconds:0} s; ending it.");
        // Kill throws InvalidOperationException when the process has already exited; that is
        // ignored.
        try { process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
        // The wait after the kill is capped at ten seconds, and the result is not checked.
        await Task.WhenAny(exited, Task.Delay(TimeSpan.FromSeconds(10)));
    }

    /// <summary>
    /// True once a TCP connection to the address succeeds within two
    /// seconds.
    /// </summary>
    public static async Task<bool> Accepts(DatabaseAddress address, CancellationToken stop)
    {
        using var client = new System.Net.Sockets.TcpClient();
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(stop);
        // Each attempt is capped at two seconds. The stop token ends it earlier.
        attempt.CancelAfter(TimeSpan.FromSeconds(2));
        // A refused connection, the two-second cap and a stop all give false.
        try { await client.ConnectAsync(address.Host, address.Port, attempt.Token); return true; }
        catch (Exception exception) when (exception is System.Net.Sockets.SocketException or OperationCanceledException) { return false; }
    }

    /// <summary>How one run of a process ended, with the last lines it wrote.</summary>
    private sealed record Outcome(bool Stopped, int ExitCode, bool Restarted = false)
    {
        public IReadOnlyList<string> Output { get; init; } = [];
    }
}
