using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace VelraNor.NodeService.Core;

/// <summary>
/// Asks the local network which shops are there: one question to the finder port, and every answer that comes
/// back within a second, each with the address it came from. The question is broadcast unless the
/// BELDETO_FINDER_ADDRESS setting names where to ask.
/// </summary>
public sealed class NetworkShopFinder(IPAddress target) : IShopFinder
{
    private static readonly TimeSpan Listen = TimeSpan.FromSeconds(1);
    private const int MaxAnswers = 64;

    public async Task<IReadOnlyList<ShopAnswer>> Ask(CancellationToken token)
    {
        // EnableBroadcast is needed for the send to succeed when the target is a broadcast
        // address.
        using var socket = new UdpClient(target.AddressFamily) { EnableBroadcast = true };
        try
        {
            await socket.SendAsync("""{"find":"BeldeTo","protocol":1}"""u8.ToArray(), new IPEndPoint(target, NodeNames.FinderPort), token);
        }
        catch (SocketException)
        {
            // No network to ask on (no cable, no route): no shop answers.
            return [];
        }

        var answers = new List<ShopAnswer>();
        // Linked to the caller's token, so either the one-second window or the caller ends the
        // receive loop.
        using var window = CancellationTokenSource.CreateLinkedTokenSource(token);
        window.CancelAfter(Listen);
        // Only the window running out ends the loop quietly. A cancellation by the caller is
        // passed on.
        try
        {
            // At most 64 answers are kept, so a flood of datagrams cannot grow the list without
            // bound.
            while (answers.Count < MaxAnswers)
            {
                var received = await socket.ReceiveAsync(window.Token);
                // A datagram that fails to parse or fails the checks is dropped, and listening
                // goes on.
                if (Answer(received.Buffer, received.RemoteEndPoint.Address) is { } answer)
                {
                    answers.Add(answer);
                }
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
        }

        return answers;
    }

    // A shop's answer: its name and the pin of its key; anything else is no answer.
    private static ShopAnswer? Answer(byte[] datagram, IPAddress from)
    {
        try
        {
            using var document = JsonDocument.Parse(datagram);
            var name = document.RootElement.GetProperty("name").GetString() ?? "";
            var pin = document.RootElement.GetProperty("pin").GetString();
            // The pin must pass KeyPin.IsPin, and the name must be 1 to 120 characters with no
            // control characters. A null name is read as "" and fails the length check.
            return KeyPin.IsPin(pin) && name.Length is > 0 and <= 120 && !name.Any(char.IsControl)
                ? new ShopAnswer(pin!, name, from) : null;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Malformed JSON, a missing property or a non-string value all count as no answer.
            return null;
        }
    }
}

/// <summary>
/// The join's calls to a shop's server over HTTPS on the API port: the key it shows, whether it proves the pinned
/// key, and the ask itself, trusting exactly the pinned key and nothing else about the certificate.
/// </summary>
public sealed class PinnedServerLink : IServerLink
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(5);

    public async Task<string> SeeKey(IPAddress address, CancellationToken token)
    {
        string? shown = null;
        // The callback accepts any certificate so the key can be read before it is pinned. A
        // failed connection throws before shown is returned.
        await Handshake(address, certificate => { shown = Pin(certificate); return true; }, token);
        return shown!;
    }

    public async Task<bool> Proves(IPAddress address, string pin, CancellationToken token)
    {
        try
        {
            // A certificate with another key fails validation, which shows up as
            // AuthenticationException and gives false.
            await Handshake(address, certificate => Pin(certificate) == pin, token);
            return true;
        }
        catch (Exception ex) when (ex is IOException or SocketException or AuthenticationException
            || (ex is OperationCanceledException && !token.IsCancellationRequested))
        {
            // Network failures and the five-second limit running out count as not proving. A
            // cancellation by the caller is passed on.
            return false;
        }
    }

    public async Task<JoinReply> Ask(IPAddress address, string pin, string body, CancellationToken token)
    {
        // A reply body over 64 KiB makes the read throw.
        using var client = new HttpClient(Handler(pin)) { Timeout = Limit, MaxResponseContentBufferSize = 64 * 1024 };
        var join = new UriBuilder("https", address.ToString(), NodeNames.ApiPort, "/api/v1/pcs/join").Uri;
        using var response = await client.PostAsync(join, new StringContent(body, Encoding.UTF8, "application/json"), token);
        var text = await response.Content.ReadAsStringAsync(token);
        return new JoinReply((int)response.StatusCode, ErrorCode(text), text);
    }

    // A handler that follows no redirect, keeps no cookie and trusts exactly the pinned key.
    public static SocketsHttpHandler Handler(string pin)
    {
        // No proxy is used, so the connection goes straight to the address whose key is pinned.
        var handler = new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false, ConnectTimeout = Limit };
        // Chain and host-name errors are ignored here: the key pin alone decides.
        handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, _, _) =>
            certificate is X509Certificate2 shown && Pin(shown) == pin;
        return handler;
    }

    private static string Pin(X509Certificate2 certificate) => KeyPin.Of(certificate.PublicKey.ExportSubjectPublicKeyInfo());

    private static async Task Handshake(IPAddress address, Func<X509Certificate2, bool> check, CancellationToken token)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        // One five-second limit covers both the TCP connect and the TLS handshake.
        limit.CancelAfter(Limit);
        using var tcp = new TcpClient(address.AddressFamily);
        await tcp.ConnectAsync(address, NodeNames.ApiPort, limit.Token);
        await using var tls = new SslStream(tcp.GetStream());
        // TargetHost is always the fixed shop name. It is not checked against the certificate,
        // because the callback alone decides.
        await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = NodeNames.ShopName,
            RemoteCertificateValidationCallback = (_, certificate, _, _) => certificate is X509Certificate2 shown && check(shown),
        }, limit.Token);
    }

    // The code of a refusal: {"error": {"code": "..."}}.
    private static string? ErrorCode(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            // A body with no "error" object holding a string "code" gives null.
            return document.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object
                && error.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String ? code.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
