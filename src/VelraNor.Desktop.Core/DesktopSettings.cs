/*
 * Reads and writes the per-user connection.json and reads an optional machine-wide defaults file,
 * both as schema version 1 JSON. Load throws on bad user data, while LoadMachineDefaults turns any
 * read, parse or validation failure into null. Save and the defaults path both store Server as
 * OriginPolicy's Origin.AbsoluteUri.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelraNor.Desktop.Core;

public sealed record DesktopSettings(int SchemaVersion, string Server, string? KeyPin = null)
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names, the Respect flags make a
    /// missing Server or a null non-nullable value fail parsing, and a null KeyPin is left out when
    /// writing.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    
    public static DesktopSettings? Load(string directory)
    {
        var file = Path.Combine(directory, "connection.json");
        if (!File.Exists(file)) return null;
        var settings = JsonSerializer.Deserialize<DesktopSettings>(File.ReadAllBytes(file), Json)
            ?? throw new InvalidDataException("Missing connection settings.");
        if (settings.SchemaVersion != 1) throw new InvalidDataException("Unsupported connection settings.");
        // The object is built only so that its construction checks Server, and it is then
        // discarded.
        _ = new OriginPolicy(settings.Server);
        return settings;
    }
    public static DesktopSettings? LoadMachineDefaults(string path, Func<string, bool> trusted)
    {
        try
        {
            var file = new FileInfo(path);
            // The cheap checks run first, and the 4096-byte cap bounds how much gets read.
            if (!file.Exists || file.Length > 4096 || !trusted(path)) return null;
            var defaults = JsonSerializer.Deserialize<DesktopSettings>(File.ReadAllBytes(path), Json);
            if (defaults is not { SchemaVersion: 1 }) return null;
            if (defaults.KeyPin is not null && !NodeService.Core.KeyPin.IsPin(defaults.KeyPin)) return null;
            return defaults with { Server = new OriginPolicy(defaults.Server).Origin.AbsoluteUri };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return null; // Defaults that cannot be read count as none.
        }
    }
    public void Save(string directory)
    {
        if (SchemaVersion != 1) throw new InvalidDataException("Unsupported connection settings.");
        var canonical = new OriginPolicy(Server);
        Directory.CreateDirectory(directory);
        var file = Path.Combine(directory, "connection.json");
        // Writing to a side file and then moving it over the old one means an interrupted save
        // leaves the previous connection.json in place.
        using (var stream = new FileStream(file + ".new", FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            JsonSerializer.Serialize(stream, this with { Server = canonical.Origin.AbsoluteUri }, Json);
            stream.Flush(flushToDisk: true);
        }
        File.Move(file + ".new", file, overwrite: true);
    }
}
