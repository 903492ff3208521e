using System.Net;

namespace VelraNor.NodeService.Core;

/// <summary>
/// A shop server's answer on the network: the pin of its key, the shop's name, and
/// the address it answered from.
/// </summary>
public sealed record ShopAnswer(string Pin, string Name, IPAddress Address);

/// <summary>
/// The server's answer to a join request: the HTTP status, the error code of a
/// refusal, and the body.
/// </summary>
public sealed record JoinReply(int Status, string? ErrorCode, string? Body);
