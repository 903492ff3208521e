/*
 * Groups a lease with its attempt stage, local result and observed attempt response.
 */
namespace VelraNor.PrinterAgent.Core;
public sealed record JournalAttempt(PrintLease Lease, AttemptStage Stage, PrintResult Result, AttemptResponse Observed);
