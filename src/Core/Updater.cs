/*
 * Finds and fetches a newer build. The manifest is JSON (version, notes, url, sha256) fetched with
 * the licence key in a request header; it is trusted only with an http(s) download address and a
 * 64-digit SHA-256. The download goes to a temporary name, is hashed as it arrives, and is renamed
 * to TaskNest-VERSION.exe only when the hash matches.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace TaskNest.Core;

/// <summary>A newer build, as its manifest describes it.</summary>
public sealed record UpdateInfo(Version Version, string Notes, Uri Download, string Sha256);

/// <summary>Checks for updates and downloads them, for licensed copies of the paid edition.</summary>
public static class Updater
{
    /// <summary>The request header that carries the licence key.</summary>
    public const string KeyHeader = "X-TaskNest-Key";

    /// <summary>TASKNEST_UPDATE_URL when set, else the published manifest.</summary>
    public static string ManifestUrl =>
        Environment.GetEnvironmentVariable("TASKNEST_UPDATE_URL") is { Length: > 0 } url
            ? url : "https://updates.tasknest.example/manifest.json";

    /// <summary>Updates need a valid licence key.</summary>
    public static bool CanCheck => Licence.UpdateKey is not null;

    private sealed class Manifest
    {
        public string? Version { get; set; }
        public string? Notes { get; set; }
        public string? Url { get; set; }
        public string? Sha256 { get; set; }
    }

    /// <summary>
    /// The newer build the manifest offers, or null when it is not newer than current. Throws
    /// HttpRequestException for a failed request, JsonException or FormatException for a malformed
    /// body or version, and InvalidDataException for content that can't be trusted.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync(HttpClient http, string manifestUrl, Version current,
                                                     CancellationToken token, string? licenceKey)
    {
        using var request = Request(manifestUrl, licenceKey);
        using var response = await http.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        var manifest = JsonSerializer.Deserialize<Manifest>(await response.Content.ReadAsStringAsync(token),
                           new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                       ?? throw new JsonException("The update manifest is empty.");
        if (!System.Version.TryParse(manifest.Version, out var parsed))
        {
            throw new FormatException($"The update manifest's version '{manifest.Version}' is not a version.");
        }
        if (!Uri.TryCreate(manifest.Url, UriKind.Absolute, out var download) || download.Scheme is not ("https" or "http"))
        {
            throw new InvalidDataException("The update manifest has no http(s) download address.");
        }
        if (manifest.Sha256 is not { Length: 64 } hash || !hash.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("The update manifest's SHA-256 is not 64 hex digits.");
        }
        // 1.2 and 1.2.0 are the same build; filling in the build number lets them compare equal.
        var version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0));
        return version > current ? new UpdateInfo(version, manifest.Notes ?? "", download, hash.ToLowerInvariant()) : null;
    }

    /// <summary>
    /// Downloads the build into folder and returns its path. A file whose SHA-256 differs from the
    /// manifest's is deleted and InvalidDataException thrown.
    /// </summary>
    public static async Task<string> DownloadAsync(HttpClient http, UpdateInfo info, string folder, string? licenceKey)
    {
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, $"TaskNest-{info.Version}.exe");
        var temp = target + ".part";
        using var request = Request(info.Download.ToString(), licenceKey);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        byte[] hash;
        await using (var file = File.Create(temp))
        {
            await response.Content.CopyToAsync(file);
            file.Position = 0;
            hash = await SHA256.HashDataAsync(file);
        }
        if (!Convert.ToHexString(hash).Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(temp);
            throw new InvalidDataException($"The download of TaskNest {info.Version} doesn't match its SHA-256.");
        }
        File.Move(temp, target, overwrite: true);
        return target;
    }

    private static HttpRequestMessage Request(string url, string? licenceKey)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (licenceKey is not null)
        {
            request.Headers.Add(KeyHeader, licenceKey);
        }
        return request;
    }
}
