namespace VelraNor.PrinterAgent.Core;

/// <summary>The PC's print queues as the platform sees them, and whether that list is complete.</summary>
public sealed record QueueInventory(bool Complete, IReadOnlyList<PrinterObservation> Printers);
