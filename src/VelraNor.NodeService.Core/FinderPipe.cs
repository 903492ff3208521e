using System.Buffers.Binary;
using System.Text.Json;

namespace VelraNor.NodeService.Core;

// What the desktop asks the finder over its pipe: STATUS, CHOOSE (with the shop's pin), ASK_AGAIN,
// NOT_THIS_SHOP, JOIN_AGAIN or PEEK.
public sealed record FinderRequest(string Command, string? Pin);

// What the finder answers every request with: its state, the shop it is about, the shops to choose from, and
// the address the server sees this PC at.
public sealed record FinderStatus(string State, string? Shop, IReadOnlyList<FinderShop> Shops, string? Here);

public sealed record FinderShop(string Pin, string Name, string Address);

// One message each way: its length as four bytes, little-endian, then that much JSON.
public static class FinderPipe
{
    /// <summary>
    /// The 64 KiB limit holds both ways: the writer refuses a larger body before sending anything.
    /// </summary>
    private const int MaxBytes = 64 * 1024;

    /// <summary>
    /// Web defaults use camelCase names and match them without case when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task Write<T>(Stream stream, T value, CancellationToken token)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        if (body.Length > MaxBytes) { throw new InvalidDataException("Finder message too large."); }

        var header = new byte[4];
        // The header counts the body's bytes only, not its own four.
        BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
        await stream.WriteAsync(header, 0, header.Length, token);
        await stream.WriteAsync(body, 0, body.Length, token);
        await stream.FlushAsync(token);
    }

    public static async Task<T> Read<T>(Stream stream, CancellationToken token)
    {
        var header = await Exactly(stream, 4, token);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // Zero, negative (top bit set) and oversized lengths are refused before any buffer is
        // allocated.
        if (length is < 1 or > MaxBytes) { throw new InvalidDataException("Invalid finder message length."); }

        // A body of JSON null deserializes to null and is refused.
        return JsonSerializer.Deserialize<T>(await Exactly(stream, length, token), Json)
            ?? throw new InvalidDataException("Missing finder message.");
    }

    private static async Task<byte[]> Exactly(Stream stream, int length, CancellationToken token)
    {
        var buffer = new byte[length];
        for (var read = 0; read < length;)
        {
            // A read may return fewer bytes than asked, so this loops until the buffer is full.
            var count = await stream.ReadAsync(buffer, read, length - read, token);
            // Zero bytes means the other end closed in the middle of a message.
            if (count == 0) { throw new EndOfStreamException(); }

            read += count;
        }

        return buffer;
    }
}
