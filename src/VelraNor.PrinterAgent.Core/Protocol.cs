namespace VelraNor.PrinterAgent.Core;

/// <summary>The agent's report of what could be observed about a print.</summary>
public sealed record PrintResult(string Outcome, string Code)
{
    public static readonly PrintResult Spooled = new("SPOOLED", "OK");
    /// <summary>
    /// Recovery's result when it cannot tell whether a print happened.
    /// </summary>
    public static readonly PrintResult Uncertain = new("UNCERTAIN", "AGENT_CRASH");

    /// <summary>
    /// The code must be an allowed non-OK value, or IsValid rejects the pair.
    /// </summary>
    public static PrintResult NotPrinted(string code) => new("NOT_PRINTED", code);

    /// <summary>True only for an outcome/code pair the agent is allowed to produce.</summary>
    public bool IsValid =>
        Outcome is "SPOOLED" or "NOT_PRINTED" or "UNCERTAIN"
        && Code is "OK" or "PRINTER_OFFLINE" or "PAPER_OUT"
            or "SPOOLER_UNAVAILABLE" or "RENDER_FAILED" or "AGENT_CRASH" or "UNKNOWN"
        && (Outcome == "SPOOLED") == (Code == "OK");
}

// ---- Discovery ------------------------------------------------------------

public sealed record PrinterObservation(string Name, string State);

public sealed record DiscoveryReport(
    int Sequence,
    bool Complete,
    IReadOnlyList<PrinterObservation> Printers);

public sealed record DiscoveryResponse(bool Accepted, int Sequence);

public sealed record PairResponse(
    string DeviceId,
    string RestaurantId,
    string? LocationId,
    int ProtocolVersion,
    bool Replayed,
    string? NodeProof);

public sealed record PairingTimeResponse(long IssuedAt);

public sealed record DeviceCredential(string DeviceId, string Secret, string Server)
{
    /// <summary>
    /// 1 to 100 ASCII letters, digits, '-' or '_', so an id never contains the '.' that joins it to
    /// the secret in the bearer token.
    /// </summary>
    public static bool IsDeviceId(string value) =>
        value is { Length: >= 1 and <= 100 } && value.All(c =>
            char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}

// ---- Limits / errors ------------------------------------------------------

/// <summary>An HTTP-layer failure as seen by the poll loop's giving-up rule.</summary>
public sealed class GatewayException : Exception
{
    /// <summary>
    /// Code may be null; retryAfter is null when no Retry-After was sent.
    /// </summary>
    public GatewayException(int statusCode, string? code, TimeSpan? retryAfter)
        : base($"The server answered {statusCode} {code}.")
    {
        StatusCode = statusCode;
        Code = code;
        RetryAfter = retryAfter;
    }

    public int StatusCode { get; }
    public string? Code { get; }
    public TimeSpan? RetryAfter { get; }

    /// <summary>426 upgrade required and 401/403 are not transient —
    /// revocation or an old payload shape tells an admin to look, so the agent stops.</summary>
    public bool StopsAgent => StatusCode is 401 or 403 or 426;

    /// <summary>Only a 401 or a per-device 403 means the secret itself is unusable.
    /// A restaurant-suspension 403 says nothing about the device, so it must never
    /// be handled as an ordinary device-scoped revocation.</summary>
    public bool CredentialRefused =>
        StatusCode == 401 ||
        (StatusCode == 403 && Code == "DEVICE_REVOKED");

    public bool IsTransient =>
        StatusCode is 408 or 429 || StatusCode >= 500 ||
        (StatusCode == 409 && Code == "ORDER_BUSY");
}
