/*
 * Gives .NET Framework 4.8 what newer libraries supply: its own GeneratedRegexAttribute so the
 * [GeneratedRegex] declarations compile, bodies for those partial regex methods, a rune
 * enumerator, and a DER encoder for a public key's SubjectPublicKeyInfo.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

// net48 only: what Polyfill and System.Text.Json do not bring.
namespace System.Text.RegularExpressions
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None) : Attribute
    {
        public string Pattern => pattern;
        public RegexOptions Options => options;
    }
}

namespace VelraNor.Desktop.Core
{
    public static partial class Relauncher
    {
        /// <summary>
        /// Any case; a drive letter, colon and backslash, then a path with no quote, *, ?, &lt;,
        /// &gt; or | that ends in \BeldeTo.exe.
        /// </summary>
        private static partial Regex ShellPath() => new(@"^[A-Za-z]:\\[^""*?<>|]*\\BeldeTo\.exe$", RegexOptions.IgnoreCase);
    }

    public sealed partial record UpdateStatus
    {
        internal static partial Regex Version4() => new(@"^\d{1,9}\.\d{1,9}\.\d{1,9}\.\d{1,9}$");

        /// <summary>
        /// A lowercase letter then 1 to 47 more, so codes are 2 to 48 characters long.
        /// </summary>
        private static partial Regex ReasonCode() => new("^[a-z][a-z0-9-]{1,47}$");
    }

    internal static class Net48
    {
        // The text's Unicode scalar values: a surrogate pair is one.
        public static IEnumerable<int> EnumerateRunes(this string value)
        {
            for (var index = 0; index < value.Length; index++)
            {
                var pair = char.IsSurrogatePair(value, index);
                // The index++ skips the low surrogate, so "a😀" yields 0x61 then 0x1F600; a lone
                // surrogate is yielded as it stands.
                yield return pair ? char.ConvertToUtf32(value, index++) : value[index];
            }
        }

        // The DER SubjectPublicKeyInfo: the algorithm (its OID and parameters) and the key as a bit string.
        public static byte[] ExportSubjectPublicKeyInfo(this PublicKey key)
        {
            var algorithm = Der(0x30, [.. CryptoConfig.EncodeOID(key.Oid.Value), .. key.EncodedParameters.RawData]);
            // The 0 before the key is the bit string's count of unused bits.
            return Der(0x30, [.. algorithm, .. Der(0x03, [0, .. key.EncodedKeyValue.RawData])]);
        }

        private static byte[] Der(byte tag, byte[] content)
        {
            var length = content.Length;
            // Under 128 the length is one byte; otherwise 0x81 or 0x82 gives how many length bytes
            // follow, so 300 becomes 82 01 2C.
            byte[] size = length < 0x80 ? [(byte)length]
                : length < 0x100 ? [0x81, (byte)length]
                : [0x82, (byte)(length >> 8), (byte)length];
            return [tag, .. size, .. content];
        }
    }
}
