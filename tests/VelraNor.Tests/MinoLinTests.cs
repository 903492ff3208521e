/*
 * Drives the MinoLin release tool in two ways: as a separate dotnet process, and through
 * ReleasePolicy directly. Each test gets a throwaway RSA key and a random package. Trust and
 * Payload build a valid preview-channel trust file and manifest by default, and each optional
 * argument bends one fact. Sign wraps a payload as a SignedRelease, Write stores JSON in the temp
 * folder, and MinoLin runs one command and returns its exit code and trimmed stdout. Every test
 * gets its own folder, key and package bytes, and Dispose removes them.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VelraNor.Updates.Core;

namespace VelraNor.Tests;

public sealed class MinoLinTests : IDisposable
{
    /// <summary>
    /// The preview feed. Trust derives other channels' URLs from it by replacing "preview", so
    /// Trust(ReleasePolicy.Stable) points at .../stable/manifest.json.
    /// </summary>
    private const string Feed = "https://updates.example.com/preview/manifest.json";
    private readonly string folder = Directory.CreateTempSubdirectory("minolin-").FullName;
    /// <summary>
    /// A fresh 3072-bit key per test. The trust test below shows a 2048-bit key is refused, so this
    /// is the size that passes ValidateTrust.
    /// </summary>
    private readonly RSA key = RSA.Create(3072);
    /// <summary>
    /// Payload records these bytes' length and lowercase SHA-256 hex for both packages, so a file
    /// holding them matches and any other 2048 random bytes do not.
    /// </summary>
    private readonly byte[] package = RandomNumberGenerator.GetBytes(2048);

    public void Dispose()
    {
        key.Dispose();
        Directory.Delete(folder, recursive: true);
    }

    private UpdateTrust Trust(string channel = ReleasePolicy.Preview, string[]? pins = null) =>
        new(channel, Feed.Replace("preview", channel), key.ExportSubjectPublicKeyInfoPem(), pins);

    private string Payload(string channel = ReleasePolicy.Preview, string host = "updates.example.com",
        DateTimeOffset? published = null, DateTimeOffset? expires = null, string cashierFile = "BeldeToCashier-1.2.0.0.exe")
    {
        // Published a minute in the past so the default manifest is already valid when verified
        // against the current time; expiry defaults to seven days after publishing.
        var at = published ?? DateTimeOffset.UtcNow.AddMinutes(-1);
        var sha = Convert.ToHexStringLower(SHA256.HashData(package));
        return JsonSerializer.Serialize(new ReleaseManifest(2, channel, "1.2.0.0", "win-x64", 1, 1, 1, at,
            expires ?? at.AddDays(7), new ReleasePackages(
                new ReleasePackage($"https://{host}/{channel}/BeldeToServer-1.2.0.0.exe", package.Length, sha),
                new ReleasePackage($"https://{host}/{channel}/{cashierFile}", package.Length, sha))),
            ReleasePolicy.Json);
    }

    private SignedRelease Sign(string payload)
    {
        var bytes = Encoding.UTF8.GetBytes(payload);
        // The signature is RSA-PSS over SHA-256 of the UTF-8 payload bytes, and both payload and
        // signature are carried as base64.
        return new SignedRelease(Convert.ToBase64String(bytes),
            Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)));
    }

    private string Write(string name, object value) => Write(name, JsonSerializer.Serialize(value, ReleasePolicy.Json));

    private string Write(string name, string text)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    private static (int Code, string Output) MinoLin(params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        // Runs MinoLin.dll from the test output folder under dotnet, adding each argument as its
        // own entry so nothing needs quoting.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MinoLin.dll"));
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Stdout is read to the end before WaitForExit, since waiting first could block once the
        // child fills the redirected pipe.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Trim());
    }

    [Fact]
    public void The_three_commands_accept_a_signed_release_and_its_package()
    {
        var trust = Write("trust.json", Trust());
        var manifest = Write("manifest.json", Sign(Payload()));
        var packageFile = Path.Combine(folder, "BeldeToCashier-1.2.0.0.exe");
        File.WriteAllBytes(packageFile, package);

        var checkedTrust = MinoLin("trust", trust);
        Assert.Equal(0, checkedTrust.Code);
        // A preview trust with no pins reports that Authenticode is not required.
        Assert.Contains("\"authenticode\":false", checkedTrust.Output);

        // The override file named here does not exist, so feed falls back to the trust file's
        // manifest URL; the next lines show an existing override replacing it.
        Assert.Equal((0, $$"""{"manifestUrl":"{{Feed}}"}"""), MinoLin("feed", trust, Path.Combine(folder, "none.json")));
        var moved = Write("feed.json", """{"manifestUrl":"https://mirror.example.com/manifest.json"}""");
        Assert.Contains("mirror.example.com", MinoLin("feed", trust, moved).Output);

        var offer = MinoLin("verify", trust, Feed, manifest, "1.1.0.0", "cashier", packageFile);
        Assert.Equal(0, offer.Code);
        var parsed = JsonSerializer.Deserialize<ReleaseOffer>(offer.Output, ReleasePolicy.Json)!;
        Assert.Equal(("cashier", "1.2.0.0", package.Length), (parsed.Kind, parsed.Version, parsed.Bytes));
        Assert.EndsWith("/BeldeToCashier-1.2.0.0.exe", parsed.Url);
    }

    [Fact]
    public void Verify_says_why_it_refuses_and_exits_with_its_code()
    {
        var trust = Write("trust.json", Trust());
        var manifest = Write("manifest.json", Sign(Payload()));
        var other = Path.Combine(folder, "other.exe");
        File.WriteAllBytes(other, RandomNumberGenerator.GetBytes(2048));

        // Exit codes seen here: 3 when the installed version equals the offered one, 1 when the
        // package differs from the signed hash, and 2 for a malformed version or an unknown
        // command.
        Assert.Equal((3, """{"status":"not-newer"}"""), MinoLin("verify", trust, Feed, manifest, "1.2.0.0", "cashier"));
        Assert.Equal((1, """{"status":"package-mismatch"}"""),
            MinoLin("verify", trust, Feed, manifest, "1.1.0.0", "cashier", other));
        Assert.Equal(2, MinoLin("verify", trust, Feed, manifest, "1.1", "cashier").Code);
        Assert.Equal(2, MinoLin("sign", trust).Code);
    }

    public static TheoryData<string> Refusals => new()
    {
        RejectReason.SignatureInvalid, RejectReason.Expired, RejectReason.NotYetValid, RejectReason.ChannelMismatch,
        RejectReason.OriginMismatch, RejectReason.KindMismatch, RejectReason.FeedInvalid,
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void The_trust_gate_refuses_a_release_that_breaks_a_rule(string reason)
    {
        var now = DateTimeOffset.UtcNow;
        // Each case changes exactly one fact of an otherwise valid release, so the thrown reason
        // names that fact. The signature case swaps the payload after signing. The time cases
        // place the validity window wholly before or after now. The kind case gives the cashier
        // slot a server file name.
        var release = reason switch
        {
            RejectReason.SignatureInvalid => Sign(Payload()) with { Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(Payload().Replace("1.2.0.0", "9.2.0.0"))) },
            RejectReason.Expired => Sign(Payload(published: now.AddDays(-8), expires: now.AddDays(-1))),
            RejectReason.NotYetValid => Sign(Payload(published: now.AddHours(1))),
            RejectReason.ChannelMismatch => Sign(Payload(channel: ReleasePolicy.Stable)),
            RejectReason.OriginMismatch => Sign(Payload(host: "elsewhere.example.com")),
            RejectReason.KindMismatch => Sign(Payload(cashierFile: "BeldeToServer-1.2.0.0.exe")),
            _ => Sign(Payload()),
        };
        // Only the FeedInvalid case changes the feed, to a URL with a query string; its release is
        // the valid default.
        var feed = reason == RejectReason.FeedInvalid ? "https://updates.example.com/manifest.json?x=1" : Feed;

        // now is passed in so the time checks are judged against the same instant the payloads
        // were built from.
        var refused = Assert.Throws<UpdateRejectedException>(() =>
            ReleasePolicy.Verify(Trust(), feed, release, "1.1.0.0", ReleasePolicy.Cashier, now));
        Assert.Equal(reason, refused.Reason);
    }

    [Fact]
    public void A_trust_file_is_refused_when_its_facts_are_wrong()
    {
        var pin = new string('a', 64);
        // A stable trust with a pin is accepted and requires Authenticode; the list below shows it
        // refused without one.
        ReleasePolicy.ValidateTrust(Trust(ReleasePolicy.Stable, [pin]));
        Assert.True(ReleasePolicy.RequiresAuthenticode(Trust(ReleasePolicy.Stable, [pin])));

        using var small = RSA.Create(2048);
        // Each entry breaks one rule and must give TrustInvalid: stable without pins, preview with
        // pins, a 2048-bit key, a private key PEM in place of a public one, and a plain http
        // manifest URL.
        foreach (var trust in new[]
                 {
                     Trust(ReleasePolicy.Stable),
                     Trust(ReleasePolicy.Preview, [pin]),
                     Trust() with { PublicKeyPem = small.ExportSubjectPublicKeyInfoPem() },
                     Trust() with { PublicKeyPem = key.ExportRSAPrivateKeyPem() },
                     Trust(ReleasePolicy.Stable, [pin]) with { ManifestUrl = "http://updates.example.com/stable/manifest.json" },
                 })
        {
            Assert.Equal(RejectReason.TrustInvalid,
                Assert.Throws<UpdateRejectedException>(() => ReleasePolicy.ValidateTrust(trust)).Reason);
        }

        // A plain http feed override is refused as FeedInvalid, not TrustInvalid, because the
        // trust it is checked against is valid.
        Assert.Equal(RejectReason.FeedInvalid, Assert.Throws<UpdateRejectedException>(() =>
            ReleasePolicy.ManifestUrl(Trust(ReleasePolicy.Stable, [pin]), new FeedOverride("http://mirror.example.com/m.json"))).Reason);
    }
}
