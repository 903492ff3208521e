/*
 * Hashes the upper-cased name as UTF-16 with SHA-1 and joins the 20-byte digest as five 32-bit
 * integers after S-1-5-80.
 */
using System.Security.Cryptography;
using System.Text;
namespace VelraNor.PrinterAgent.Core;
/// <summary>Windows service virtual account SID, for example for NT SERVICE\VelraNorPrinterAgent.</summary>
public static class ServiceSid
{
    public static string Of(string service)
    {
        var hash=SHA1.HashData(Encoding.Unicode.GetBytes(service.ToUpperInvariant()));
        return "S-1-5-80-"+string.Join('-',Enumerable.Range(0,5).Select(index=>BitConverter.ToUInt32(hash,index*4).ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }
}
