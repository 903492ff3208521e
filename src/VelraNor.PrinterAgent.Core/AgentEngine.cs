/*
 * Drives a print agent through one poll cycle at a time: first it finishes journaled attempts,
 * then it claims, receives, prepares, prints and reports a new lease. Each stage is written to the
 * Journal before the gateway or printer call that depends on it. After a crash, Recover can resume
 * from the last saved stage by checking the server's view. Start, Recover and Report call one
 * another. The value Tick returns is the wait in milliseconds before the next Tick.
 */
using System.IO;

namespace VelraNor.PrinterAgent.Core;

/// <summary>Pure claim/recover/receive/execute/report transition.</summary>
public sealed class AgentEngine {
    private Journal journal;
    private IDeviceGateway gateway;
    private IPrintExecutor executor;
    private readonly TimeProvider clock;
    /// <summary>
    /// Within this engine only one Tick runs at a time, so two cycles do not act on the same
    /// journal attempts at once.
    /// </summary>
    private readonly SemaphoreSlim serial = new(1, 1);

    public AgentEngine(Journal journal, IDeviceGateway gateway, IPrintExecutor executor, TimeProvider? time = null) {
        this.journal = journal; this.gateway = gateway; this.executor = executor; clock = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Returns the wait before the next call: 2000 while attempts stay pending, 0 when a claimed
    /// job drained fully, otherwise PollAfterMs held to 2000..60000, so 500 becomes 2000.
    /// </summary>
    public async Task<int> Tick(CancellationToken token) {
        await serial.WaitAsync(token);
        try {
            foreach (var pending in journal.Pending())
                await Recover(pending, token);
            // An attempt that Recover could not finish blocks new claims; a lease is only claimed
            // when the journal has nothing pending.
            if (journal.Pending().Count != 0) return 2_000;

            // ask time is a local non-decreasing lower bound
            var asked = clock.GetTimestamp();
            var claim = await gateway.Claim(token);
            if (claim.Job is { } lease) {
                // Only an attempt still at Saved is started here; any other stage is left to the
                // pending loop on a later Tick.
                var attempt = journal.Save(lease);
                if (attempt.Stage == AttemptStage.Saved)
                    await Start(attempt, new LocalDeadline(clock, asked, lease.LeaseMs), token);
                if (journal.Pending().Count == 0) return 0; // drain within the same process
            }
            return Math.Clamp(claim.PollAfterMs, 2_000, 60_000);
        } finally { serial.Release(); }
    }

    private async Task Start(JournalAttempt attempt, LocalDeadline deadline, CancellationToken token) {
        if (!deadline.Open) { await Recover(attempt, token); return; }
        // ReceivePending is journaled before asking the server, so if the agent crashes after the
        // receipt, Recover treats the job as possibly received.
        attempt = journal.Update(attempt, AttemptStage.ReceivePending);
        var grant = await gateway.Receive(attempt.Lease, token);
        if (!grant.MaySpool) {
            // Falling back to inspect never claims and never deletes/prints.
            var observed = await gateway.Inspect(attempt.Lease, token);
            Journal.ValidateObservation(attempt.Lease, observed);
            // When the job is not finished, the attempt stays at ReceivePending and is looked at
            // again by Recover on a later Tick.
            if (observed.FinishedAt is not null) journal.Update(attempt, AttemptStage.Done, observed: observed);
            return;
        }
        if (grant.Status != "RECEIVED") throw new InvalidDataException("Invalid spool grant.");
        // The deadline is checked again after the round trip; if it has lapsed, NotPrinted UNKNOWN
        // is reported and the printer is not touched.
        if (!deadline.Open || token.IsCancellationRequested) {
            attempt = journal.Update(attempt, AttemptStage.ResultPending, PrintResult.NotPrinted("UNKNOWN"));
            await Report(attempt, token);
            return;
        }
        IPreparedPrint prepared;
        try { prepared = executor.Prepare(attempt.Lease, deadline); }
        catch (PreparationException error) {
            attempt = journal.Update(attempt, AttemptStage.ResultPending, PrintResult.NotPrinted(error.Code));
            await Report(attempt, token);
            return;
        }
        using (prepared) {
            if (!deadline.Open || token.IsCancellationRequested) {
                attempt = journal.Update(attempt, AttemptStage.ResultPending, PrintResult.NotPrinted("UNKNOWN"));
            } else {
                // Executing is saved before printing, so a crash mid-print is recovered as
                // Uncertain and Recover never starts the job again.
                attempt = journal.Update(attempt, AttemptStage.Executing);
                PrintResult result;
                try { result = deadline.Open && !token.IsCancellationRequested ? prepared.Execute() : PrintResult.NotPrinted("UNKNOWN"); }
                catch { result = new PrintResult("UNCERTAIN", "UNKNOWN"); }
                if (!result.IsValid) result = new PrintResult("UNCERTAIN", "UNKNOWN");
                attempt = journal.Update(attempt, AttemptStage.ResultPending, result);
            }
        }
        await Report(attempt, token);
    }

    private async Task Recover(JournalAttempt attempt, CancellationToken token) {
        // Taken before Inspect, so a rebuilt deadline also counts the inspect round trip.
        var asked = clock.GetTimestamp();
        var observed = await gateway.Inspect(attempt.Lease, token);
        Journal.ValidateObservation(attempt.Lease, observed);
        // Once the printer may have run, or the server saw a receipt, the only result that may be
        // reported is uncertain.
        if (attempt.Stage == AttemptStage.Executing || (attempt.Stage == AttemptStage.ReceivePending && observed.ReceivedAt is not null))
            attempt = journal.Update(attempt, AttemptStage.ResultPending, PrintResult.Uncertain, observed);
        if (observed.FinishedAt is not null) { journal.Update(attempt, AttemptStage.Done, observed: observed); return; }
        if (attempt.Stage == AttemptStage.Saved) {
            // A Saved attempt never reached Receive locally, so it may still start if the server's
            // remaining lease allows it.
            var deadline = new LocalDeadline(clock, asked, observed.LeaseMs);
            if (observed.ReceivedAt is null && deadline.Open) { await Start(attempt, deadline, token); return; }
            if (observed.ReceivedAt is not null)
                attempt = journal.Update(attempt, AttemptStage.ResultPending, PrintResult.Uncertain, observed);
            else return; // local deadline passed before receipt; UNKNOWN is server-side
        }
        // A ReceivePending attempt with no server receipt falls through here and stays pending.
        if (attempt.Stage == AttemptStage.ResultPending && observed.ReceivedAt is not null)
            await Report(attempt, token);
    }

    private async Task Report(JournalAttempt attempt, CancellationToken token) {
        // Done is journaled only after the server accepts the result; other gateway errors
        // propagate and leave ResultPending for a later Tick.
        try { await gateway.Result(attempt.Lease, attempt.Result ?? throw new InvalidDataException("Missing saved result."), token); journal.Update(attempt, AttemptStage.Done); }
        catch (GatewayException error) when (error.StatusCode == 409 && !error.IsTransient) {
            var observed = await gateway.Inspect(attempt.Lease, token);
            Journal.ValidateObservation(attempt.Lease, observed);
            if (observed.FinishedAt is not null) journal.Update(attempt, AttemptStage.Done, observed: observed);
        }
    }
}
