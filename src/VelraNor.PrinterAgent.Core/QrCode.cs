using QRCoder;

namespace VelraNor.PrinterAgent.Core;

/// <summary>A QR code as a Code row carries it: its modules, dark as true, row by row, quiet zone included.</summary>
public sealed record QrCode(IReadOnlyList<bool[]> Modules)
{
    public int Size => Modules.Count;

    private static readonly QRCodeGenerator.ECCLevel[] Levels =
        [QRCodeGenerator.ECCLevel.L, QRCodeGenerator.ECCLevel.M, QRCodeGenerator.ECCLevel.Q, QRCodeGenerator.ECCLevel.H];

    /// <summary>Encodes the bytes in byte mode at an error correction level from 0 (L) to 3 (H); data too long for
    /// any version throws.</summary>
    public static QrCode Encode(byte[] data, int errorCorrection)
    {
        // errorCorrection indexes Levels, so a value outside 0..3 throws IndexOutOfRangeException.
        using var generated = QRCodeGenerator.GenerateQrCode(data, Levels[errorCorrection]);
        // The rows are copied into plain arrays before the generated data is disposed.
        var rows = generated.ModuleMatrix.Select(row => Enumerable.Range(0, row.Length).Select(index => row[index]).ToArray()).ToList();
        return new QrCode(rows);
    }
}
