namespace VelraNor.Updates.Core;

/// <summary>
/// The installation's update channel, fixed when the build is created and
/// required to match the signed manifest.
/// </summary>
/// <param name="Channel">Named release channel such as stable.</param>
/// <param name="ManifestUrl">HTTPS URL of the signed manifest feed.</param>
/// <param name="PublicKeyPem">Trusted RSA public key in PEM form.</param>
/// <param name="PublisherSha256">Executable signer certificate thumbprints.</param>
public sealed record UpdateTrust(
    string Channel,
    string ManifestUrl,
    string PublicKeyPem,
    string[]? PublisherSha256 = null);

/// <summary>
/// The installation's operator-controlled manifest feed.
/// </summary>
/// <param name="ManifestUrl">HTTPS URL of the signed manifest feed.</param>
public sealed record FeedOverride(string ManifestUrl);
