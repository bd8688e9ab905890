/*
 * Tests Updater against a LocalServer that serves a manifest and a build: version comparison,
 * refusal of bad manifests, download with a key header, and deletion of a download whose SHA-256
 * does not match. Check writes a fresh manifest on each call, pointing at the server's
 * TaskNest.exe, and passes KEY-1.
 */
using System.Security.Cryptography;
using System.Text;
using TaskNest.Core;

namespace TaskNest.Tests;

public sealed class UpdaterTests : IDisposable
{
    private static readonly HttpClient Http = new();
    private readonly LocalServer _server = new();
    private readonly string _folder = Directory.CreateTempSubdirectory("tasknest-update").FullName;
    private readonly byte[] _build = Encoding.UTF8.GetBytes("a new TaskNest build");

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// version and hash go into the manifest as given, so tests can feed bad values; current
    /// defaults to 1.0.0.
    /// </summary>
    private Task<UpdateInfo?> Check(string version, string hash, string current = "1.0.0")
    {
        _server["manifest.json"] = Encoding.UTF8.GetBytes(
            $$"""{ "version": "{{version}}", "notes": "Faster.", "url": "{{_server.Url("TaskNest.exe")}}", "sha256": "{{hash}}" }""");
        return Updater.CheckAsync(Http, _server.Url("manifest.json"), Version.Parse(current), CancellationToken.None, "KEY-1");
    }

    /// <summary>
    /// Uppercase hex of the real build's SHA-256.
    /// </summary>
    private string Hash => Convert.ToHexString(SHA256.HashData(_build));

    [Fact]
    public async Task ANewerVersionIsFoundAndDownloadedWithTheKey()
    {
        var info = await Check("1.2", Hash);
        Assert.Equal(new Version(1, 2, 0), info?.Version);
        Assert.Equal("Faster.", info!.Notes);
        _server["TaskNest.exe"] = _build;
        // The file is named from the parsed version, so 1.2 becomes 1.2.0. Every request, manifest
        // and download alike, must have carried the key header.
        var path = await Updater.DownloadAsync(Http, info, _folder, "KEY-1");
        Assert.Equal(Path.Combine(_folder, "TaskNest-1.2.0.exe"), path);
        Assert.Equal(_build, File.ReadAllBytes(path));
        Assert.All(_server.Requests, headers => Assert.Equal("KEY-1", headers[Updater.KeyHeader]));
    }

    [Fact]
    public async Task TheSameVersionIsNoUpdate()
    {
        // 1.0 and 1.0.0 count as the current version, so neither is an update.
        Assert.Null(await Check("1.0.0", Hash));
        Assert.Null(await Check("1.0", Hash));
    }

    [Fact]
    public async Task UntrustworthyManifestsAreRefused()
    {
        // A short hash gives InvalidDataException and an unparsable version gives FormatException.
        // A file URL with an empty hash gives InvalidDataException, and a missing manifest gives
        // HttpRequestException.
        await Assert.ThrowsAsync<InvalidDataException>(() => Check("2.0.0", "abc"));
        await Assert.ThrowsAsync<FormatException>(() => Check("two", Hash));
        _server["manifest.json"] = Encoding.UTF8.GetBytes("""{ "version": "2.0.0", "url": "file:///C:/evil.exe", "sha256": "" }""");
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Updater.CheckAsync(Http, _server.Url("manifest.json"), new Version(1, 0, 0), CancellationToken.None, null));
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            Updater.CheckAsync(Http, _server.Url("missing.json"), new Version(1, 0, 0), CancellationToken.None, null));
    }

    [Fact]
    public async Task ADownloadThatDoesNotMatchItsHashIsDeleted()
    {
        var info = await Check("2.0.0", Hash);
        _server["TaskNest.exe"] = Encoding.UTF8.GetBytes("something else");
        // The served bytes do not hash to the manifest value, so the download throws and leaves no
        // file in the folder.
        await Assert.ThrowsAsync<InvalidDataException>(() => Updater.DownloadAsync(Http, info!, _folder, null));
        Assert.Empty(Directory.GetFiles(_folder));
    }
}
