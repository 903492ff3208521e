using System;
using System.IO;
using System.Text.Json;
using VelraNor.Updates.Core;

internal class Program
{
    static int Main(string[] args)
    {
        try
        {
            switch (args)
            {
                case ["trust", var trustPath]:
                {
                    var trust = read<UpdateTrust>(trustPath, 32_000, "trust-invalid");
                    ReleasePolicy.ValidateTrust(trust);
                    Console.WriteLine(JsonSerializer.Serialize(
                        new
                        {
                            trust.Channel,
                            trust.ManifestUrl,
                            trust.PublisherSha256,
                            Authenticode = ReleasePolicy.RequiresAuthenticode(trust)
                        }, ReleasePolicy.Json));
                    return 0;
                }
                case ["feed", var trustPath, var feedPath]:
                {
                    var trust = read<UpdateTrust>(trustPath, 32_000, "trust-invalid");
                    var feed = File.Exists(feedPath)
                        ? read<FeedOverride>(feedPath, 4_000, "feed-invalid")
                        : null;
                    Console.WriteLine(JsonSerializer.Serialize(new { ManifestUrl = ReleasePolicy.ManifestUrl(trust, feed) }, ReleasePolicy.Json));
                    return 0;
                }
                case ["verify", var trustPath, var feedPath, var manifestPath, var buildValue, var processValue, .. var packagePath]
                    when packagePath.Length <= 1:
                {
                    var trust = read<UpdateTrust>(trustPath, 32_000, "trust-invalid");
                    var manifest = read<SignedRelease>(manifestPath, 64_000, "manifest-invalid");
                    var offer = ReleasePolicy.Verify(
                        trust,
                        feedPath,
                        manifest,
                        buildValue,
                        processValue,
                        DateTimeOffset.UtcNow);
                    if (packagePath is [{ } selectedPackage])
                    {
                        using var package = File.OpenRead(selectedPackage);
                        ReleasePolicy.VerifyPackage(offer, package);
                    }

                    Console.WriteLine(JsonSerializer.Serialize(offer, ReleasePolicy.Json));
                    return 0;
                }
            }
        }
        catch (UpdateRejectedException ex)
        {
            Console.WriteLine(JsonSerializer.Serialize(new { Status = ex.Reason }, ReleasePolicy.Json));
            return ex.Reason == "not-newer" ? 3 : 1;
        }
        catch (ArgumentException)
        {
            return 2;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.WriteLine(JsonSerializer.Serialize(new { Status = "unreadable" }, ReleasePolicy.Json));
            return 1;
        }

        return 2;
    }

    internal static T read<T>(string path, long limit, string reason)
    {
        if (new FileInfo(path).Length > limit)
        {
            throw new UpdateRejectedException(reason);
        }

        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), ReleasePolicy.Json)
                ?? throw new UpdateRejectedException(reason);
        }
        catch (JsonException)
        {
            throw new UpdateRejectedException(reason);
        }
    }
}
