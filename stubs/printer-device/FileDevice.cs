// Stand-in for the printing device (Windows print queues, a receipt printer and its cash drawer port): each
// folder under the device folder is a ready print queue; a print writes the ticket's lines to a new file in its
// queue's folder, a drawer pulse writes the pulse's bytes there.
using VelraNor.PrinterAgent.Core;

namespace VelraNor.PrinterAgent.Example;

public sealed class FilePrinters(string folder) : IQueuePlatform
{
    public QueueInventory Enumerate() =>
        new(true, Directory.GetDirectories(folder).Select(path => new PrinterObservation(Path.GetFileName(path), "READY")).ToList());

    public IPreparedPrint Prepare(string exactName, Ticket ticket) => new FilePrint(Path.Combine(folder, exactName), ticket.Lines);

    private sealed class FilePrint(string queue, IReadOnlyList<string> lines) : IPreparedPrint
    {
        public PrintResult Execute()
        {
            if (!Directory.Exists(queue)) return PrintResult.NotPrinted("PRINTER_OFFLINE");
            File.WriteAllLines(Path.Combine(queue, $"print-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}.txt"), lines);
            return PrintResult.Spooled;
        }

        public void Dispose() { }
    }
}

public sealed class FileDrawerPort(string folder) : IRawDrawerPort
{
    private string? queue;
    private MemoryStream? bytes;

    public bool Open(string exactName)
    {
        queue = Path.Combine(folder, exactName);
        return Directory.Exists(queue);
    }

    public bool Begin()
    {
        bytes = new MemoryStream();
        return true;
    }

    public bool Write(byte[] pulse, out uint written)
    {
        bytes!.Write(pulse);
        written = (uint)pulse.Length;
        return true;
    }

    public bool End()
    {
        File.WriteAllBytes(Path.Combine(queue!, $"drawer-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}.bin"), bytes!.ToArray());
        return true;
    }

    public void Abort() => bytes = null;

    public void Dispose() { }
}
