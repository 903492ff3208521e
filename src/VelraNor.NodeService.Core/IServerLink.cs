using System.Net;

namespace VelraNor.NodeService.Core;

/// <summary>
/// The calls a PC makes to the shop's server while joining it.
/// </summary>
public interface IServerLink
{
    /// <summary>
    /// Each call names the server by address and takes a cancellation token.
    /// </summary>
    Task<string> SeeKey(IPAddress address, CancellationToken token);

    Task<bool> Proves(IPAddress address, string pin, CancellationToken token);

    Task<JoinReply> Ask(IPAddress address, string pin, string body, CancellationToken token);
}
