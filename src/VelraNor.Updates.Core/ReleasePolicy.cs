using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelraNor.Updates.Core;

/// <summary>Trust gate. The only place that decides whether an update is acceptable.</summary>
public static class ReleasePolicy
{
    public const string Preview = "preview";
    public const string Stable = "stable";
    public const string Server = "server";
    public const string Cashier = "cashier";

    // Release filenames carry the product.
    private const string ServerFile = "BeldeToServer-";
    private const string CashierFile = "BeldeToCashier-";

    // One options instance so signing and verifying can never disagree.
    // Unknown members are rejected; the nullable annotations reject explicit
    // nulls in non-nullable members.
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>Whether the Authenticode leg becomes mandatory for this channel.</summary>
    public static bool RequiresAuthenticode(UpdateTrust trust) =>
        trust.Channel == Stable;

    /// <summary>Throws when the build-time facts themselves are malformed.</summary>
    public static void ValidateTrust(UpdateTrust trust)
    {
        if (trust.Channel is not (Preview or Stable))
        {
            throw new UpdateRejectedException(RejectReason.TrustInvalid);
        }
        // The channel is passed in so that a stable manifest URL must be https.
        Endpoint(trust.ManifestUrl, trust.Channel, RejectReason.TrustInvalid);

        // A stable build cannot run without its publisher pin. Preview must carry
        // none — its packages are deliberately unsigned.
        if (trust.Channel == Stable
            ? trust.PublisherSha256 is not { Length: >= 1 and <= 3 }
                || trust.PublisherSha256.Any(value => !HexDigest(value))
            : trust.PublisherSha256 is not null)
        {
            throw new UpdateRejectedException(RejectReason.TrustInvalid);
        }

        // Proves the key imports and is 3072-bit before anything else runs.
        using var key = ImportKey(trust.PublicKeyPem);
    }

    /// <summary>The single manifest endpoint setting cannot redirect trust.</summary>
    public static string ManifestUrl(UpdateTrust trust, FeedOverride? feed)
    {
        // Trust is validated even when an override is supplied, so a bad build never returns a
        // URL.
        ValidateTrust(trust);
        if (feed is null)
        {
            return trust.ManifestUrl;
        }
        // The override replaces only the location, never the signing trust.
        return Endpoint(feed.ManifestUrl, trust.Channel, RejectReason.FeedInvalid).AbsoluteUri;
    }

    /// <summary>
    /// The offer this machine may act on — or the precise reason there is none.
    /// </summary>
    public static ReleaseOffer Verify(
        UpdateTrust trust,
        string manifestUrl,
        SignedRelease release,
        string currentVersion,
        string kind,
        DateTimeOffset now)
    {
        ValidateTrust(trust);
        // A malformed installed version is a caller error, not a manifest rejection, so it throws
        // ArgumentException.
        if (!FourPart(currentVersion, out var installed))
        {
            throw new ArgumentException("Installed version must have four parts.", nameof(currentVersion));
        }
        if (kind is not (Server or Cashier))
        {
            throw new UpdateRejectedException(RejectReason.KindMismatch);
        }
        var feed = Endpoint(manifestUrl, trust.Channel, RejectReason.FeedInvalid);
        // Caps both fields before decoding, so oversized input never gets decoded. Base64 expands
        // by 4/3, so 32,000 characters decode to at most 24,000 bytes.
        if (release.Payload.Length > 32_000 || release.Signature.Length > 2048)
        {
            throw new UpdateRejectedException(RejectReason.ManifestInvalid);
        }

        byte[] payload, signature;
        try
        {
            payload = Convert.FromBase64String(release.Payload);
            signature = Convert.FromBase64String(release.Signature);
        }
        catch (FormatException)
        {
            throw new UpdateRejectedException(RejectReason.SignatureInvalid);
        }

        using (var key = ImportKey(trust.PublicKeyPem))
        {
            // The signature covers the raw payload bytes and is checked before JSON parsing, so
            // the parser only ever sees bytes the publisher key signed.
            if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pss))
            {
                throw new UpdateRejectedException(RejectReason.SignatureInvalid);
            }
        }

        // Strict mapping: unknown members and bad types are rejected, so an old
        // client cannot half-apply a manifest from a newer one.
        ReleaseManifest manifest;
        try
        {
            // A JSON literal null deserializes to null and is treated as an invalid manifest.
            manifest = JsonSerializer.Deserialize<ReleaseManifest>(payload, Json)
                ?? throw new UpdateRejectedException(RejectReason.ManifestInvalid);
        }
        catch (JsonException)
        {
            throw new UpdateRejectedException(RejectReason.ManifestInvalid);
        }
        // Only schema version 2 is understood. Any other number is Incompatible rather than
        // invalid.
        if (manifest.SchemaVersion != 2)
        {
            throw new UpdateRejectedException(RejectReason.Incompatible);
        }
        if (manifest.Channel != trust.Channel)
        {
            // Same key either way, so a preview token must not cross this line.
            throw new UpdateRejectedException(RejectReason.ChannelMismatch);
        }
        if (!FourPart(manifest.Version, out var offered))
        {
            throw new UpdateRejectedException(RejectReason.ManifestInvalid);
        }
        // An equal version is also rejected, so the same build is never offered again.
        if (offered <= installed)
        {
            throw new UpdateRejectedException(RejectReason.NotNewer);
        }
        // The manifest's protocol range must be well-formed (1 <= Min <= Max) and must include
        // protocol 1. For example, Min=1, Max=3 passes, while Min=2, Max=3 is Incompatible.
        if (manifest.Runtime != "win-x64"
            || manifest.MinProtocol > 1 || manifest.MaxProtocol < 1
            || manifest.MinProtocol < 1 || manifest.MaxProtocol < manifest.MinProtocol
            || manifest.JournalSchema != 1)
        {
            throw new UpdateRejectedException(RejectReason.Incompatible);
        }
        // The validity window must be positive and at most 30 days. For example, published on day
        // 0 and expiring on day 31 is rejected.
        if (manifest.ExpiresAt <= manifest.PublishedAt
            || manifest.ExpiresAt - manifest.PublishedAt > TimeSpan.FromDays(30))
        {
            throw new UpdateRejectedException(RejectReason.ManifestInvalid);
        }
        // Publisher clock within reason; expiry is the real rollback bound.
        if (manifest.PublishedAt > now.AddMinutes(5))
        {
            throw new UpdateRejectedException(RejectReason.NotYetValid);
        }
        if (manifest.ExpiresAt <= now)
        {
            throw new UpdateRejectedException(RejectReason.Expired);
        }

        // Both entries are validated before the kind is chosen, so a manifest that
        // is malformed in its other half is rejected no matter which product asks.
        CheckPackage(manifest.Packages.Server, ServerFile, feed, trust.Channel);
        CheckPackage(manifest.Packages.Cashier, CashierFile, feed, trust.Channel);
        var entry = kind == Server ? manifest.Packages.Server : manifest.Packages.Cashier;
        return new ReleaseOffer(kind, manifest.Version, entry.Url, entry.Bytes, entry.Sha256);
    }

    private static void CheckPackage(
        ReleasePackage entry,
        string filePrefix,
        Uri feed,
        string channel)
    {
        // Package URLs get the same scheme rules as the feed, with OriginMismatch as the reason.
        var url = Endpoint(entry.Url, channel, RejectReason.OriginMismatch);

        // The advertised endpoint is the exact release origin: scheme, host:port, .exe.
        if (url.Scheme != feed.Scheme || url.IdnHost != feed.IdnHost
            || url.Port != feed.Port
            || !url.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateRejectedException(RejectReason.OriginMismatch);
        }

        // The bytes must be the product the trusted manifest said they were. Without
        // this, a correctly signed server package could be installed as the cashier.
        var name = url.Segments[^1];
        // The comparison is ordinal and case-sensitive, so the filename prefix must match exactly.
        if (!name.StartsWith(filePrefix, StringComparison.Ordinal))
        {
            throw new UpdateRejectedException(RejectReason.KindMismatch);
        }
        // 536,870,912 bytes is 512 MiB (512 × 1024 × 1024), the largest package accepted.
        if (entry.Bytes is < 1 or > 536_870_912 || !HexDigest(entry.Sha256))
        {
            throw new UpdateRejectedException(RejectReason.ManifestInvalid);
        }
    }

    /// <summary>Streams the package and requires byte length and SHA-256 to match.</summary>
    public static void VerifyPackage(ReleaseOffer offer, Stream stream)
    {
        // Seeking is required to read Length and rewind. A size mismatch rejects the stream before
        // any hashing work.
        if (!stream.CanSeek || stream.Length != offer.Bytes)
        {
            throw new UpdateRejectedException(RejectReason.PackageMismatch);
        }
        // HashData reads from the current position, so the stream is rewound to hash the whole
        // package.
        stream.Position = 0;

        // Comparing hex strings would make the digest comparison content-dependent.
        var actual = SHA256.HashData(stream);
        // CheckPackage guarantees 64 hex characters, so Sha256 decodes to 32 bytes, the same
        // length as the SHA-256 output.
        if (!CryptographicOperations.FixedTimeEquals(actual, Convert.FromHexString(offer.Sha256)))
        {
            throw new UpdateRejectedException(RejectReason.PackageMismatch);
        }
    }

    private static RSA ImportKey(string pem)
    {
        // ImportFromPem would also accept a private key, so any PEM mentioning a private key is
        // refused as trust material.
        if (pem.Contains("PRIVATE", StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateRejectedException(RejectReason.TrustInvalid);
        }
        var key = RSA.Create();
        try
        {
            key.ImportFromPem(pem.AsSpan());
        }
        catch (Exception exception) when (exception is ArgumentException or CryptographicException)
        {
            // The key is disposed here because it is never handed to the caller.
            key.Dispose();
            throw new UpdateRejectedException(RejectReason.TrustInvalid);
        }
        if (key.KeySize < 3072)
        {
            // Keys that import but are shorter than 3072 bits are refused. The key is disposed for
            // the same reason.
            key.Dispose();
            throw new UpdateRejectedException(RejectReason.TrustInvalid);
        }
        return key;
    }

    private static Uri Endpoint(string text, string channel, string reason)
    {
        // Plain http is accepted only on the preview channel. The raw-text check rejects any '#'
        // at all, whatever Uri reports as the fragment.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || uri.Scheme != "https"
                && (channel != Preview || uri.Scheme != "http")
            || uri.IdnHost.Length == 0 || uri.UserInfo.Length != 0
            || uri.Fragment.Length != 0 || uri.Query.Length != 0
            || text.Contains('#'))
        {
            throw new UpdateRejectedException(reason);
        }
        return uri;
    }

    /// <summary>Exactly four non-negative parts, nothing else.</summary>
    private static bool FourPart(string text, out Version version) =>
        Version.TryParse(text, out version!)
        && version.Build >= 0 && version.Revision >= 0
        && text.Split('.').Length == 4;

    /// <summary>
    /// 64 hex characters equal the 32 bytes of a SHA-256 digest. Either letter case passes.
    /// </summary>
    private static bool HexDigest(string value) =>
        value.Length == 64 && value.All(Uri.IsHexDigit);
}

/// <summary>Machine-readable rejection reasons. Deliberately not localized.</summary>
public static class RejectReason
{
    public const string TrustInvalid = "trust-invalid";
    public const string FeedInvalid = "feed-invalid";
    public const string Unreadable = "unreadable";
    public const string SignatureInvalid = "signature-invalid";
    public const string ManifestInvalid = "manifest-invalid";
    public const string ChannelMismatch = "channel-mismatch";
    public const string NotNewer = "not-newer";
    public const string Incompatible = "incompatible";
    public const string NotYetValid = "not-yet-valid";
    public const string Expired = "expired";
    public const string OriginMismatch = "origin-mismatch";
    public const string PackageMismatch = "package-mismatch";
    public const string KindMismatch = "kind-mismatch";
}
