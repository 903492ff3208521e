/*
 * Declares the contracts the agent core is built against: remote gateways that take a lease or
 * request plus a cancellation token, local platforms that turn a queue name with a ticket, a lease
 * or a deadline into an IPreparedPrint, a raw drawer port, a credential file, and enums for
 * attempt stages and receipt rows.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace VelraNor.PrinterAgent.Core;

/// <summary>
/// Members take the values 0 to 4 in declared order, so inserting a member shifts the values of all
/// later ones.
/// </summary>
public enum AttemptStage
{
    Saved,
    ReceivePending,
    Executing,
    ResultPending,
    Done
}

public interface IDeviceGateway
{
    Task<ClaimResponse> Claim(CancellationToken token);
    Task<ReceiveResponse> Receive(PrintLease lease, CancellationToken token);
    Task<ResultResponse> Result(
        PrintLease lease, PrintResult result, CancellationToken token);
    Task<AttemptResponse> Inspect(
        PrintLease lease, CancellationToken token);
    Task<DiscoveryResponse> Discover(
        DiscoveryReport report, CancellationToken token);
}

public interface IPairingGateway
{
    Task<PairResponse> LocalPair(
        LocalPairRequest request, CancellationToken token);
    Task<long> PairingTime(CancellationToken token);
}

public interface IQueuePlatform
{
    QueueInventory Enumerate();
    IPreparedPrint Prepare(string exactName, Ticket ticket);
}

public interface IPrintExecutor
{
    IPreparedPrint Prepare(PrintLease lease, LocalDeadline deadline);
}

public interface IDrawerQueuePlatform
{
    IPreparedPrint PrepareDrawer(
        string exactName, LocalDeadline deadline);
}

public interface IRawDrawerPort : IDisposable
{
    bool Open(string exactName);
    bool Begin();
    /// <summary>
    /// Success is the return value, and the out count lets a caller compare the bytes written with
    /// pulse.Length.
    /// </summary>
    bool Write(byte[] pulse, out uint written);
    bool End();
    void Abort();
}

/// <summary>
/// Being IDisposable, the object a Prepare call returns is owned by that caller, who must dispose
/// it.
/// </summary>
public interface IPreparedPrint : IDisposable
{
    PrintResult Execute();
}

public interface ICredentialFile
{
    string Path { get; }
    bool Exists { get; }
    DeviceCredential Load();
    void Save(DeviceCredential value);
    void Delete();
}

public enum RowKind
{
    Text,
    Pair,
    Item,
    Rule,
    Code
}

public enum TextSize
{
    Small,
    Normal,
    Large,
    Title,
    Huge
}
