/*
 * Exchanges JSON service requests and responses over a stream. Each message is framed by a
 * four-byte little-endian length followed by the UTF-8 body, and both reading and writing refuse
 * bodies over 4096 bytes.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VelraNor.PrinterAgent.Core;

public sealed record ServiceRequest(int ProtocolVersion, string Command);

public sealed record ServiceResponse(string Status);

public static class ServiceMessages
{
    public static async Task<T> Read<T>(Stream stream, CancellationToken token)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, token);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // The length is checked before the body buffer is allocated, so a corrupt header cannot
        // force a huge allocation. Zero and negative lengths are rejected as well.
        if (length is < 1 or > 4096) throw new InvalidDataException("Invalid service message length.");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, token);
        return JsonSerializer.Deserialize<T>(body, Wire.Json) ?? throw new InvalidDataException("Missing service message.");
    }

    public static async Task Write<T>(Stream stream, T value, CancellationToken token)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json);
        if (body.Length > 4096) throw new InvalidDataException("Service message too large.");
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
        await stream.WriteAsync(header, token);
        await stream.WriteAsync(body, token);
        // Flushing sends the whole framed message to the peer before the caller goes on to wait
        // for a reply.
        await stream.FlushAsync(token);
    }
}
