/*
 * Runs a command-line update check: the first argument picks trust, feed or verify, and each
 * command loads size-capped JSON files through Read, passes them to ReleasePolicy and prints a
 * JSON result. Rejections, argument errors and file errors become a printed status and an exit
 * code rather than an unhandled exception.
 */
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
            // Exit codes are 0 on success, 3 when a release is rejected as NotNewer, 1 for other
            // rejections and unreadable files, and 2 for an ArgumentException or an argument list
            // that matches no case.
            switch (args)
            {
                case ["trust", var trustPath]:
                {
                    var trust = Read<UpdateTrust>(trustPath, 32_000, RejectReason.TrustInvalid);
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
                    var trust = Read<UpdateTrust>(trustPath, 32_000, RejectReason.TrustInvalid);
                    // A missing feed file is not an error, and ReleasePolicy.ManifestUrl then gets
                    // a null override.
                    var feed = File.Exists(feedPath)
                        ? Read<FeedOverride>(feedPath, 4_000, RejectReason.FeedInvalid)
                        : null;
                    Console.WriteLine(JsonSerializer.Serialize(new { ManifestUrl = ReleasePolicy.ManifestUrl(trust, feed) }, ReleasePolicy.Json));
                    return 0;
                }
                // The package path is optional, and two or more extra paths match no case, so they
                // end with exit code 2.
                case ["verify", var trustPath, var feedUrl, var manifestPath, var installedVersion, var kind, .. var packagePaths]
                    when packagePaths.Length <= 1:
                {
                    var trust = Read<UpdateTrust>(trustPath, 32_000, RejectReason.TrustInvalid);
                    var manifest = Read<SignedRelease>(manifestPath, 64_000, RejectReason.ManifestInvalid);
                    var offer = ReleasePolicy.Verify(
                        trust,
                        feedUrl,
                        manifest,
                        installedVersion,
                        kind,
                        DateTimeOffset.UtcNow);
                    // Without a package only the manifest is checked; with one, the package stream
                    // is checked against the offer before anything is printed, so a failure prints
                    // only a rejection status.
                    if (packagePaths is [{ } packagePath])
                    {
                        using var package = File.OpenRead(packagePath);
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
            return ex.Reason == RejectReason.NotNewer ? 3 : 1;
        }
        catch (ArgumentException)
        {
            // Unlike the other failure paths, this one prints nothing.
            return 2;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.WriteLine(JsonSerializer.Serialize(new { Status = RejectReason.Unreadable }, ReleasePolicy.Json));
            return 1;
        }

        return 2;
    }

    internal static T Read<T>(string path, long limit, string reason)
    {
        // The size is checked before any bytes are read; for a missing file FileInfo.Length throws
        // FileNotFoundException, which Main reports as Unreadable.
        if (new FileInfo(path).Length > limit)
        {
            throw new UpdateRejectedException(reason);
        }

        try
        {
            // A JSON null literal and malformed JSON both turn into the caller's rejection reason.
            return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), ReleasePolicy.Json)
                ?? throw new UpdateRejectedException(reason);
        }
        catch (JsonException)
        {
            throw new UpdateRejectedException(reason);
        }
    }
}
