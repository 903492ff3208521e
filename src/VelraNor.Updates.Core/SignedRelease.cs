using System;

namespace VelraNor.Updates.Core;

/// <summary>A Canonical-JSON release payload with an RSA-PSS signature.</summary>
/// <param name="Payload">UTF-8 Canonical-JSON payload.</param>
/// <param name="Signature">Base64 RSA-PSS (SHA-256) signature over <see cref="Payload"/>.</param>
public sealed record SignedRelease(string Payload, string Signature);

/// <summary>HTTPS package location plus integrity metadata.</summary>
/// <param name="Url">Package download URL.</param>
/// <param name="Bytes">Expected package size.</param>
/// <param name="Sha256">Lowercase hexadecimal SHA-256 digest.</param>
public sealed record ReleasePackage(string Url, long Bytes, string Sha256);

/// <summary>The two independently versioned release payloads.</summary>
/// <param name="Server">Manager Server package.</param>
/// <param name="Cashier">Cashier deployment package.</param>
public sealed record ReleasePackages(ReleasePackage Server, ReleasePackage Cashier);

/// <summary>Canonical manifest shared by the server and client verifier.</summary>
/// <param name="SchemaVersion">Manifest schema marker.</param>
/// <param name="Channel">Named release channel such as stable.</param>
/// <param name="Version">Manager release version.</param>
/// <param name="Runtime">Target framework moniker.</param>
/// <param name="MinProtocol">Minimum supported client protocol.</param>
/// <param name="MaxProtocol">Maximum supported client protocol.</param>
/// <param name="JournalSchema">Journal schema required for this release.</param>
/// <param name="PublishedAt">Timezone-aware publication timestamp.</param>
/// <param name="ExpiresAt">Timezone-aware expiry timestamp.</param>
/// <param name="Packages">Server and Cashier deployment payloads.</param>
public sealed record ReleaseManifest(
    int SchemaVersion,
    string Channel,
    string Version,
    string Runtime,
    int MinProtocol,
    int MaxProtocol,
    int JournalSchema,
    DateTimeOffset PublishedAt,
    DateTimeOffset ExpiresAt,
    ReleasePackages Packages);

/// <summary>A manifest reduced to one applicable package.</summary>
/// <param name="Kind">Server or Cashier.</param>
/// <param name="Version">Release version.</param>
/// <param name="Url">Package download URL.</param>
/// <param name="Bytes">Expected package size.</param>
/// <param name="Sha256">Lowercase hexadecimal SHA-256 digest.</param>
public sealed record ReleaseOffer(
    string Kind,
    string Version,
    string Url,
    long Bytes,
    string Sha256);
