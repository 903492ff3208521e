/*
 * Parses and validates a pairing file into a server origin, a shared secret, an optional key pin
 * and an optional PC id. LocalPairRequest is the request body built from it.
 */
using System.Text.Json;

namespace VelraNor.PrinterAgent.Core;

public sealed record MachinePairing(string Server,string Secret,string? KeyPin=null,string? PcId=null)
{
    public const int MaxBytes=4096;
    public static MachinePairing Parse(ReadOnlySpan<byte> json)
    {
        // An empty input or one larger than 4096 bytes is rejected before any parsing.
        if(json.Length is 0 or>MaxBytes)throw new InvalidDataException("Invalid pairing file.");
        using var document=JsonDocument.Parse(json.ToArray());var root=document.RootElement;
        if(root.ValueKind!=JsonValueKind.Object||!root.TryGetProperty("schemaVersion",out var version)||version.ValueKind!=JsonValueKind.Number||version.GetInt32()!=1
            ||!root.TryGetProperty("server",out var server)||server.ValueKind!=JsonValueKind.String
            ||!root.TryGetProperty("secret",out var secret)||secret.ValueKind!=JsonValueKind.String||!Pairing.IsSecret(secret.GetString()))
            throw new InvalidDataException("Invalid pairing file.");
        var origin=DeviceGateway.ValidateOrigin(server.GetString()!);
        var keyPin=Text(root,"keyPin");var pc=Text(root,"pcId");
        // An https origin requires a valid pin, and any other scheme must carry no pin at all.
        if(origin.Scheme=="https"?!ServerPin.IsPin(keyPin):keyPin!=null)throw new InvalidDataException("Invalid pairing file.");
        if(pc!=null&&!DeviceCredential.IsDeviceId(pc))throw new InvalidDataException("Invalid pairing file.");
        // Path, query and fragment are dropped, so Server keeps only the scheme and authority.
        return new(origin.GetLeftPart(UriPartial.Authority),secret.GetString()!,keyPin,pc);
    }
    /// <summary>
    /// A missing property gives null, while a present property that is not a string throws.
    /// </summary>
    private static string? Text(JsonElement root,string name)=>root.TryGetProperty(name,out var value)?value.ValueKind==JsonValueKind.String?value.GetString():throw new InvalidDataException("Invalid pairing file."):null;
}
public sealed record LocalPairRequest(int ProtocolVersion,string Credential,string Name,long IssuedAt,string Proof,[property:System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]string? PcId=null);
