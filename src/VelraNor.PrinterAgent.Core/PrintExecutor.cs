using System.Text.Json;

namespace VelraNor.PrinterAgent.Core;

/// <summary>Prepares a lease for its printer: a DRAWER payload as the drawer pulse, every other kind as the ticket it renders.</summary>
public sealed class PrintExecutor(IQueuePlatform queues, IDrawerQueuePlatform drawers) : IPrintExecutor
{
    public IPreparedPrint Prepare(PrintLease lease, LocalDeadline deadline)
    {
        // Only a string kind of exactly DRAWER takes the drawer path; anything else, a missing
        // kind included, goes through Ticket.Render, which rejects it if malformed.
        if (lease.Payload.ValueKind == JsonValueKind.Object && lease.Payload.TryGetProperty("kind", out var kind)
            && kind.ValueKind == JsonValueKind.String && kind.GetString() == "DRAWER")
        {
            DrawerCommand.Validate(lease);
            // The drawer always uses the default profile for the queue.
            return drawers.PrepareDrawer(lease.PrinterKey, deadline);
        }
        return queues.Prepare(lease.PrinterKey, Ticket.Render(lease.Payload));
    }
}

/// <summary>Opens a queue's drawer with its default ESC/POS pulse through a raw port.</summary>
public sealed class DrawerQueue(Func<IRawDrawerPort> createPort) : IDrawerQueuePlatform
{
    public IPreparedPrint PrepareDrawer(string exactName, LocalDeadline deadline)
        => new PreparedDrawer(exactName, DrawerProfile.Default(exactName).Pulse(), deadline, createPort);
}
