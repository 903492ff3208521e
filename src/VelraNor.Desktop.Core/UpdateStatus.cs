using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace VelraNor.Desktop.Core;

/// <summary>The shell's reading of the updater's last status record, kept at
/// <see cref="DefaultPath"/>. None of the fields pass through unchecked: the strip prints
/// them, so versions and reasons must have the shapes the updater writes.</summary>
public sealed partial record UpdateStatus(int SchemaVersion, string Installed, UpdateState State,
                                          string? Available, DateTimeOffset? CheckedAt,
                                          DateTimeOffset UpdatedAt, string? Reason = null,
                                          long? DownloadedBytes = null, long? TotalBytes = null)
{
    public const int MaxBytes = 16 * 1024;

    /// <summary>
    /// Missing required constructor values, a null Installed, or a numeric state all throw
    /// JsonException and so end as null. States must be camelCase names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, false) }
    };

    public static string DefaultPath => Path.Combine(ShellNames.MachineData, "update", "status.json");

    /// <summary>Parses the file as the updater renders it. Null when it will not parse,
    /// is too large, carries another schema, or says something the vocabulary does not
    /// list — the shell never shows a field it cannot read the way the updater writes it.</summary>
    public static UpdateStatus? Parse(ReadOnlySpan<byte> bytes)
    {
        // The size cap is applied here too, so callers of Parse other than Read get the same 16
        // KiB limit.
        if (bytes.Length > MaxBytes) return null;
        try
        {
            var status = JsonSerializer.Deserialize<UpdateStatus>(bytes, Json);
            // Any schema other than 1 is rejected, not guessed at.
            if (status is null || status.SchemaVersion != 1) return null;
            if (!Version4().IsMatch(status.Installed)) return null;
            if (status.Available is not null && !Version4().IsMatch(status.Available)) return null;
            if (status.Reason is not null && !ReasonCode().IsMatch(status.Reason)) return null;
            // Only a named state gets through, so switches over State never see a value outside
            // the enum.
            if (!Enum.IsDefined(status.State)) return null;
            // A progress pair the reader cannot have meant is dropped: half a pair is no
            // number, and an amount downloaded cannot exceed the total.
            return status.TotalBytes is > 0
                && status.DownloadedBytes is >= 0 and var done
                && done <= status.TotalBytes
                ? status
                : status with { DownloadedBytes = null, TotalBytes = null };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Reads and parses the file. Null when it is missing, locked, unreadable or
    /// too large, so the next poll simply looks again.</summary>
    public static UpdateStatus? Read(string path)
    {
        try
        {
            // Sharing read, write and delete lets the updater rewrite or replace the file while
            // the shell holds it open.
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                                            FileShare.ReadWrite | FileShare.Delete);
            // The length is checked before the buffer is allocated, so an oversized file costs no
            // memory.
            if (file.Length > MaxBytes) return null;
            var bytes = new byte[file.Length];
            // If the file shrinks after the length was taken, this throws EndOfStreamException, an
            // IOException, and the read returns null.
            file.ReadExactly(bytes);
            return Parse(bytes);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Missing files and directories surface as IOException subclasses and end here with
            // the access errors.
            return null;
        }
    }

    // Four numbers, one to nine digits each.
    [GeneratedRegex(@"^\d{1,9}\.\d{1,9}\.\d{1,9}\.\d{1,9}$")]
    internal static partial Regex Version4();

    // A reason code: a lowercase letter, then one to forty-seven lowercase letters,
    // digits or dashes.
    [GeneratedRegex("^[a-z][a-z0-9-]{1,47}$")]
    private static partial Regex ReasonCode();
}
