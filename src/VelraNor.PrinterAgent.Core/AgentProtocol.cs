/*
 * Defines the JSON messages exchanged with the print server and the local lease deadline that the
 * engine checks before each risky step.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelraNor.PrinterAgent.Core;

public static class Wire {
    // Enum follows the wire constant; no JsonNamingPolicy.
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) {
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        Converters = { new JsonStringEnumConverter() }
    };
}
public sealed record PrintLease(int ProtocolVersion, string JobId, string LeaseToken, DateTimeOffset LeaseUntil,
    string PrinterKey, JsonElement Payload, DateTimeOffset ExpiresAt, long LeaseMs);

// Deadline measured on the local monotonic clock from the time the job was asked for.
public sealed class LocalDeadline {
    private static readonly TimeSpan Margin = TimeSpan.FromSeconds(2);
    private readonly TimeProvider clock;
    private readonly long askedAt;
    private readonly long leaseMs;

    public LocalDeadline(TimeProvider clock, long askedAt, long leaseMs) {
        this.clock = clock; this.askedAt = askedAt; this.leaseMs = leaseMs;
    }

    /// <summary>
    /// Open while elapsed time plus the 2 s margin stays under the lease length: with LeaseMs
    /// 30000, 27.5 s elapsed is open and 28 s is closed.
    /// </summary>
    public bool Open => clock.GetElapsedTime(askedAt) + Margin < TimeSpan.FromMilliseconds(leaseMs);
}
public sealed record ClaimResponse(PrintLease? Job, int PollAfterMs);
public sealed record ReceiveResponse(string Status, bool MaySpool);
public sealed record ResultResponse(string Status, bool Replayed);
public sealed record AttemptResponse(string JobId, string Status, string LeaseToken,
    DateTimeOffset LeaseUntil, DateTimeOffset? ReceivedAt, DateTimeOffset? FinishedAt,
    string? Outcome, string? Code, long LeaseMs);
