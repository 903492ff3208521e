/*
 * Runs the local pairing handshake with the pairing file's secret as HMAC key. Request proves this
 * machine knows the secret. Accept then checks the server's node proof before issuing a
 * DeviceCredential bound to the pending secret and the paired server.
 */
using System.Security.Cryptography;
using System.Text;

namespace VelraNor.PrinterAgent.Core;

public static class Pairing
{
    /// <summary>
    /// Forty-three characters is the unpadded base64url length of 32 bytes, which is what NewSecret
    /// produces.
    /// </summary>
    public static bool IsSecret(string? value)=> value is {Length:43}&&value.All(c=>char.IsAsciiLetterOrDigit(c)||c is('-' or '_'));
    public static string NewSecret()=>Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+','-').Replace('/','_');
    public static string Proof(string secret,string credential,long issuedAt,string name)
    {
        // A versioned label and the fields are joined with newlines, so the proof covers the
        // credential, the issue time in milliseconds and the name.
        return Hmac(secret,"velranor-local-pair-v1\n"+credential+"\n"+issuedAt.ToString(System.Globalization.CultureInfo.InvariantCulture)+"\n"+name);
    }
    public static string NodeProof(string secret,string deviceId,string credential)
        =>Hmac(secret,"velranor-local-pair-node-v1\n"+deviceId+"\n"+credential);
    /// <summary>
    /// Drops control characters, keeps at most 120, and trims. An empty result falls back to "This
    /// PC".
    /// </summary>
    public static string ComputerName(string? raw)
        =>new string((raw??"").Where(c=>!char.IsControl(c)).Take(120).ToArray()).Trim() is {Length:>0} value ? value : "This PC";
    public static LocalPairRequest Request(DeviceCredential pending,MachinePairing machine,string name,DateTimeOffset now)
    {var issued=now.ToUnixTimeMilliseconds();return new(1,pending.Secret,name,issued,Proof(machine.Secret,pending.Secret,issued,name),machine.PcId);}
    public static DeviceCredential Accept(DeviceCredential pending,MachinePairing machine,PairResponse response)
    {
        // A missing proof compares as empty, and the fixed-time comparison hides how many leading
        // bytes matched.
        if(response.ProtocolVersion!=1||!DeviceCredential.IsDeviceId(response.DeviceId)||string.IsNullOrEmpty(response.RestaurantId)||string.IsNullOrEmpty(response.LocationId)
            ||!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(response.NodeProof??""),Encoding.ASCII.GetBytes(NodeProof(machine.Secret,response.DeviceId,pending.Secret))))
            throw new InvalidDataException("The server could not prove it is this PC's server.");
        return new(response.DeviceId,pending.Secret,machine.Server);
    }
    /// <summary>
    /// HMAC-SHA256 output encoded as base64url without padding.
    /// </summary>
    private static string Hmac(string secret,string message)=>Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret),Encoding.UTF8.GetBytes(message))).TrimEnd('=').Replace('+','-').Replace('/','_');
}
