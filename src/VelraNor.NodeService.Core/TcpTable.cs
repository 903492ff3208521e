using System.Buffers.Binary;

namespace VelraNor.NodeService.Core;

public static class TcpTable
{
    private const uint Loopback = 0x0100007F;

    // MIB_TCPTABLE_OWNER_PID: the count, then 24-byte rows of state, local address, local port in network order,
    // remote address, remote port and owning PID. A truncated table yields only its complete rows.
    public static IReadOnlyList<int> ListenerPids(ReadOnlySpan<byte> table, int port)
    {
        // Too short to hold even the count: no listeners.
        if (table.Length < 4) return [];
        var count = BinaryPrimitives.ReadUInt32LittleEndian(table);
        var holders = new List<int>();
        // The count is unsigned, so the index is a long. The loop stops at the first incomplete
        // row.
        for (var i = 0L; i < count; i++)
        {
            // Long arithmetic keeps a huge count from overflowing the offset. Row 2 starts at 4 +
            // 48 = 52.
            var at = 4 + i * 24L;
            if (at + 24 > table.Length) break;
            var row = table.Slice((int)at, 24);
            var localAddr = BinaryPrimitives.ReadUInt32LittleEndian(row[4..]);
            var portBytes = BinaryPrimitives.ReadUInt32LittleEndian(row[8..]);
            // The port sits big-endian in the low two bytes, so they are swapped. Port 47800 is
            // stored as BA B8, read as 0xB8BA, and swapped back to 0xBAB8.
            if ((int)(((portBytes & 0xFF) << 8) | ((portBytes >> 8) & 0xFF)) != port) continue;
            // Only a binding on every address or on the loopback can answer a local connection.
            if (localAddr == 0 || localAddr == Loopback) holders.Add(BinaryPrimitives.ReadInt32LittleEndian(row[20..]));
        }
        return holders;
    }
}
