/*
 * Checks an update server for a build newer than the running one and, when one is offered,
 * downloads and verifies its payload. RunAsync parses the current version, fetches and
 * deserializes the manifest, and compares versions. It then streams the payload into a fresh
 * temporary folder and hashes it. Only a matching hash keeps that folder and yields Available with
 * a path. Network, JSON, format and argument failures, and timeouts not caused by the caller's
 * token, yield Reachable false with the current version.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace RdpMAN.Services;

/// <summary>The outcome of an update server probe.</summary>
public sealed record UpdateCheck(bool Reachable, bool Available, Version Version, string PayloadPath);

/// <summary>
/// Reads manifest.json (version, payload file name, its SHA-256) from the update address, which
/// RDPMAN_UPDATE_URL overrides, and downloads a newer payload into a temporary folder. A payload
/// whose hash differs is deleted and not offered.
/// </summary>
public static class UpdateProbe
{
    private const string DefaultAddress = "https://updates.example/rdpman/";
    /// <summary>
    /// One client is shared by every probe; hitting the 30-second limit raises
    /// TaskCanceledException, which the catch treats as an unreachable server.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly ILogger Log = AppLog.Named(nameof(UpdateProbe));

    public static async Task<UpdateCheck> RunAsync(string versionLabel, CancellationToken cancellationToken = default)
    {
        // Removing the word Build lets a label like "Build 2.4.1" parse as 2.4.1; a label that
        // still fails to parse throws here, outside the try, so the caller sees it.
        var current = Version.Parse(versionLabel.Replace("Build", "").Trim());
        var address = Environment.GetEnvironmentVariable("RDPMAN_UPDATE_URL");
        // Forcing exactly one trailing slash makes relative URIs resolve beneath the root:
        // ".../rdpman" would otherwise resolve manifest.json as a sibling of rdpman.
        var root = new Uri((string.IsNullOrWhiteSpace(address) ? DefaultAddress : address).TrimEnd('/') + "/");
        string? folder = null;
        try
        {
            var manifest = JsonSerializer.Deserialize<Manifest>(
                await Http.GetStringAsync(new Uri(root, "manifest.json"), cancellationToken), JsonSerializerOptions.Web)!;
            var offered = Version.Parse(manifest.Version);
            // An equal version counts as no update.
            if (offered <= current)
            {
                Log.LogInformation("Guncelleme yok surum={Version} sunucu={Offered}", current, offered);
                return new UpdateCheck(true, false, offered, "");
            }

            // Only the file name is used, so the manifest cannot place the payload elsewhere.
            var name = Path.GetFileName(manifest.Payload);
            folder = Directory.CreateTempSubdirectory("rdpman-update-").FullName;
            var path = Path.Combine(folder, name);
            await using (var body = await Http.GetStreamAsync(new Uri(root, Uri.EscapeDataString(name)), cancellationToken))
            await using (var file = File.Create(path))
                await body.CopyToAsync(file, cancellationToken);
            string hash;
            await using (var file = File.OpenRead(path))
                hash = Convert.ToHexString(await SHA256.HashDataAsync(file, cancellationToken));
            if (!hash.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                Log.LogWarning("Guncelleme paketinin ozeti tutmadi surum={Offered} dosya={Payload}", offered, name);
                return new UpdateCheck(true, false, offered, "");
            }
            Log.LogInformation("Guncelleme indirildi surum={Offered} dosya={Path}", offered, path);
            // Clearing the folder stops the finally block from deleting the verified payload that
            // the caller now owns.
            folder = null;
            return new UpdateCheck(true, true, offered, path);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or FormatException or ArgumentException
                                   || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            Log.LogWarning("Guncelleme denetlenemedi adres={Address} hata={Message}", root, ex.Message);
            return new UpdateCheck(false, false, current, "");
        }
        finally
        {
            // Anything but a verified payload leaves nothing behind.
            if (folder != null) Directory.Delete(folder, true);
        }
    }

    private sealed record Manifest(string Version, string Payload, string Sha256);
}
