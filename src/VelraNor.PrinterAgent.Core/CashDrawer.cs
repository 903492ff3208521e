/*
 * Builds and sends a cash-drawer kick. DrawerCommand.Validate checks a leased DRAWER payload,
 * DrawerProfile.Pulse turns a profile into five ESC/POS bytes, and PreparedDrawer writes them once
 * through a raw port while a local deadline is still open. Failures before the port is opened are
 * reported as not printed. Failures after that are reported as uncertain, since the drawer may
 * already have fired.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace VelraNor.PrinterAgent.Core;

public sealed record DrawerProfile(string PrinterName, string Protocol, int Pin, int OnMilliseconds, int OffMilliseconds)
{
    private sealed record Profiles(int SchemaVersion, DrawerProfile[] Queues);
    /// <summary>
    /// The default is pin 0, 50 ms on and 500 ms off, which Pulse encodes as 25 and 250.
    /// </summary>
    public static DrawerProfile Default(string exactName) => new(exactName, "ESC_POS", 0, 50, 500);
    public byte[] Pulse()
    {
        // Both times must be even, on must be 20–500 ms and off 20–510 ms, and on must be shorter
        // than off, so each halved value fits a byte (510 becomes 255).
        if (string.IsNullOrWhiteSpace(PrinterName) || PrinterName.Length > 200 || PrinterName.Any(char.IsControl) ||
            Protocol != "ESC_POS" || Pin is < 0 or > 1 || OnMilliseconds is < 20 or > 500 ||
            OffMilliseconds is < 20 or > 510 || OnMilliseconds >= OffMilliseconds || OnMilliseconds % 2 != 0 || OffMilliseconds % 2 != 0)
            throw new PreparationException("RENDER_FAILED");
        // This is ESC p m t1 t2, where t1 and t2 count 2 ms units.
        return [0x1B, 0x70, (byte)Pin, (byte)(OnMilliseconds / 2), (byte)(OffMilliseconds / 2)];
    }
}

public sealed class PreparedDrawer : IPreparedPrint
{
    private string? name; private byte[]? pulse; private LocalDeadline? deadline; private Func<IRawDrawerPort>? createPort; private bool executed;
    public PreparedDrawer(string exactName, byte[] pulse, LocalDeadline deadline, Func<IRawDrawerPort> createPort)
    {
        name = exactName; this.pulse = pulse; this.deadline = deadline; this.createPort = createPort;
    }
    private bool Fresh() => deadline!.Open;
    public PrintResult Execute()
    {
        if (executed) throw new InvalidOperationException("A drawer command is single use.");
        // The flag is set before any check, so a call that returns early on an expired deadline
        // still cannot be repeated.
        executed = true;
        if (!Fresh()) return PrintResult.NotPrinted("UNKNOWN");
        using IRawDrawerPort port = createPort!();
        bool started = false, submitted = false;
        try
        {
            if (!port.Open(name!)) return PrintResult.NotPrinted("PRINTER_OFFLINE");
            if (!Fresh()) return PrintResult.NotPrinted("UNKNOWN");
            // From here on a job may be under way, so every failure is reported as UNCERTAIN and
            // the finally block aborts the port.
            started = true;
            if (!port.Begin()) return new("UNCERTAIN", "UNKNOWN");
            if (!Fresh()) return new("UNCERTAIN", "UNKNOWN");
            // A short write counts as uncertain; only the full byte count followed by a successful
            // End marks the pulse as spooled.
            if (!port.Write(pulse!, out uint written) || written != pulse!.LongLength || !port.End()) return new("UNCERTAIN", "UNKNOWN");
            submitted = true;
            return PrintResult.Spooled;
        }
        catch { return started ? new("UNCERTAIN", "UNKNOWN") : PrintResult.NotPrinted("PRINTER_OFFLINE"); }
        finally { if (started && !submitted) port.Abort(); }
    }
    public void Dispose() { }
}

public static class DrawerCommand
{
    public static void Validate(PrintLease lease)
    {
        try
        {
            JsonElement payload = lease.Payload;
            DateTimeOffset requestedAt = DateTimeOffset.Parse(payload.GetProperty("requestedAt").GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            DateTimeOffset expiresAt = DateTimeOffset.Parse(payload.GetProperty("expiresAt").GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (payload.GetProperty("schemaVersion").GetInt32() != 1 || payload.GetProperty("kind").GetString() != "DRAWER" ||
                payload.GetProperty("openDrawer").ValueKind != JsonValueKind.True || expiresAt != lease.ExpiresAt || expiresAt <= requestedAt ||
                expiresAt - requestedAt > TimeSpan.FromSeconds(30) || lease.LeaseUntil > expiresAt || lease.LeaseMs > 30_000) throw new FormatException();
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException or FormatException or ArgumentException)
        {
            throw new PreparationException("RENDER_FAILED");
        }
    }
}
