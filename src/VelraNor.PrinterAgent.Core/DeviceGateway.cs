/*
 * Calls the device API over HTTP: pairing goes out unauthenticated, while job claim, receive,
 * result, attempt inspection and printer discovery carry the device credential. Every call goes
 * through Send, which serializes the body with Wire.Json, turns a non-success status into a
 * GatewayException with a checked error code and any Retry-After wait, and deserializes the reply.
 * The server string must be a bare origin before the client is built.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace VelraNor.PrinterAgent.Core;

public sealed class DeviceGateway : IDeviceGateway, IPairingGateway, IDisposable
{
    private readonly HttpClient client;
    private readonly DeviceCredential? credential;
    /// <summary>
    /// Only this constructor sets a credential; a gateway built from a server string alone can pair
    /// but throws on authenticated calls.
    /// </summary>
    public DeviceGateway(DeviceCredential credential, HttpMessageHandler? handler = null) : this(credential.Server, handler) => this.credential = credential;
    public DeviceGateway(string server, HttpMessageHandler? handler = null)
    {
        Uri origin = ValidateOrigin(server);
        // The base address ends in a slash, so relative paths such as jobs/claim resolve beneath
        // /api/v1/devices/; redirects and cookies are off and replies are capped at 8 MiB.
        client = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = new Uri(origin, "/api/v1/devices/"), Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 8 * 1024 * 1024 };
    }
    public static Uri ValidateOrigin(string server)
    {
        if (!Uri.TryCreate(server, UriKind.Absolute, out Uri? origin) || origin.Scheme is not ("https" or "http") ||
            (origin.Scheme == "http" && !origin.IsLoopback) || origin.UserInfo.Length != 0 || origin.AbsolutePath != "/" ||
            origin.Query.Length != 0 || origin.Fragment.Length != 0)
            throw new ArgumentException("Use an HTTPS server origin (HTTP is restricted to loopback development).");
        return origin;
    }
    public Task<PairResponse> LocalPair(LocalPairRequest request, CancellationToken token) => Send<PairResponse>(
        HttpMethod.Post, request.PcId is null ? "local-pair" : "pc-pair", request, token, authenticated: false);
    public async Task<long> PairingTime(CancellationToken token)
        => (await Send<PairingTimeResponse>(HttpMethod.Get, "pc-pair/time", null, token, false)).IssuedAt;
    public Task<ClaimResponse> Claim(CancellationToken token) => Send<ClaimResponse>(HttpMethod.Post, "jobs/claim", new { }, token);
    public Task<ReceiveResponse> Receive(PrintLease lease, CancellationToken token) => Send<ReceiveResponse>(HttpMethod.Post, $"jobs/{Escape(lease.JobId)}/receive", new { leaseToken = lease.LeaseToken }, token);
    public Task<ResultResponse> Result(PrintLease lease, PrintResult result, CancellationToken token)
        => Send<ResultResponse>(HttpMethod.Post, $"jobs/{Escape(lease.JobId)}/result", new { leaseToken = lease.LeaseToken, outcome = result.Outcome, code = result.Code }, token);
    public Task<AttemptResponse> Inspect(PrintLease lease, CancellationToken token) => Send<AttemptResponse>(HttpMethod.Get, $"jobs/{Escape(lease.JobId)}/attempts/{Escape(lease.LeaseToken)}", null, token);
    public Task<DiscoveryResponse> Discover(DiscoveryReport report, CancellationToken token) => Send<DiscoveryResponse>(HttpMethod.Post, "printers", report, token);
    /// <summary>
    /// Escaping keeps a job id or lease token inside one path segment, so a slash in it cannot
    /// change the route.
    /// </summary>
    private static string Escape(string value) => Uri.EscapeDataString(value);
    private async Task<T> Send<T>(HttpMethod method, string path, object? body, CancellationToken token, bool authenticated = true)
    {
        using HttpRequestMessage request = new(method, path);
        if (authenticated)
        {
            if (credential is null) throw new InvalidOperationException("This gateway holds no credential.");
            // The bearer value is the device id and secret joined by a dot.
            request.Headers.Authorization = new("Bearer", $"{credential.DeviceId}.{credential.Secret}");
            request.Headers.Add("X-VelraNor-Protocol", "1");
        }
        if (body is not null) request.Content = JsonContent.Create(body, options: Wire.Json);
        using HttpResponseMessage response = await client.SendAsync(request, token);
        if (!response.IsSuccessStatusCode)
        {
            string code = "REQUEST_FAILED";
            try { using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
                // The server's error.code is kept only if it is a string of at most 80 ASCII
                // letters, digits or underscores; anything else leaves REQUEST_FAILED.
                if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("error", out JsonElement error) && error.ValueKind == JsonValueKind.Object && error.TryGetProperty("code", out JsonElement errorCode) && errorCode.ValueKind == JsonValueKind.String) { string? value = errorCode.GetString(); code = value is null || value.Length > 80 || !value.All(entry => char.IsAsciiLetterOrDigit(entry) || entry == '_') ? code : value; }
            } catch (JsonException) { }
            // Retry-After may give a delay or a date; a date becomes the time left from now, which
            // is negative if it has passed.
            TimeSpan? wait = response.Headers.RetryAfter?.Delta ?? (response.Headers.RetryAfter?.Date is { } retryDate ? retryDate - DateTimeOffset.UtcNow : null);
            throw new GatewayException((int)response.StatusCode, code, wait);
        }
        // A body that deserializes to null raises an error instead of being returned.
        return await response.Content.ReadFromJsonAsync<T>(Wire.Json, token) ?? throw new InvalidDataException("Empty gateway response.");
    }
    public void Dispose() => client.Dispose();
}
