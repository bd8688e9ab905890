/*
 * Drives the static Licence state against a temp folder: trial start and expiry, a run that
 * persists nothing, refusal of bad activation keys, and refreshing the revocation list from a
 * LocalServer. Licence is static, so each test calls Init first to point it at its own folder.
 * Dispose clears the revocations URL environment variable so it cannot carry into later tests.
 */
using System.Buffers.Text;
using System.Text;
using System.Text.Json;
using TaskNest.Core;

namespace TaskNest.Tests;

public sealed class LicenceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("tasknest-licence").FullName;

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TASKNEST_REVOCATIONS_URL", null);
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void TheTrialStartsOnTheFirstStartAndEndsAfterFourteenDays()
    {
        // The first Init with no licence file starts a trial and writes the file.
        Licence.Init(_folder, persist: true);
        Assert.Equal(Licence.State.Trial, Licence.Current);
        Assert.True(File.Exists(Licence.PathIn(_folder)));
        Assert.Null(Licence.UpdateKey);

        // Rewriting the file with a trial start 15 days ago, one past the fourteen days, makes the
        // next Init report Expired, with Revoked still false.
        File.WriteAllText(Licence.PathIn(_folder),
            JsonSerializer.Serialize(new { TrialStarted = DateTime.UtcNow.AddDays(-15) }));
        Licence.Init(_folder, persist: true);
        Assert.Equal(Licence.State.Expired, Licence.Current);
        Assert.False(Licence.Revoked);
    }

    [Fact]
    public void ASandboxRunWritesNothing()
    {
        Licence.Init(_folder, persist: false);
        Assert.Equal(Licence.State.Trial, Licence.Current);
        Assert.Empty(Directory.GetFiles(_folder));
    }

    [Fact]
    public void ActivateRefusesEmptyGarbledAndTamperedKeys()
    {
        Licence.Init(_folder, persist: true);
        // Unlike the garbled key, this one has the TNK1 prefix and three well-formed Base64Url
        // parts holding a JSON payload. It therefore tests refusal beyond the format checks.
        var tampered = "TNK1." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes("""{"Id":"42","Name":"Ada"}"""))
                     + "." + Base64Url.EncodeToString(new byte[64]);
        foreach (var key in new[] { "  ", "hello-world", "TNK1.%%%.!!", tampered })
        {
            var (user, problem) = Licence.Activate(key);
            Assert.Null(user);
            Assert.NotEmpty(problem);
        }
        Assert.Equal(Licence.State.Trial, Licence.Current);
    }

    [Fact]
    public async Task RevocationsAreKeptWhenChangedAndAFailureKeepsTheOldList()
    {
        Licence.Init(_folder, persist: true);
        using var server = new LocalServer();
        server["revoked.json"] = Encoding.UTF8.GetBytes("""["a1", "b2"]""");
        Environment.SetEnvironmentVariable("TASKNEST_REVOCATIONS_URL", server.Url("revoked.json"));
        // The first fetch changes the stored list and returns true. An identical second fetch
        // returns false, and the list is kept in the licence file.
        Assert.True(await Licence.RefreshRevocationsAsync());
        Assert.False(await Licence.RefreshRevocationsAsync());
        Assert.Contains("b2", File.ReadAllText(Licence.PathIn(_folder)));

        // An HTML body and then an unreachable port both return false, and the saved list still
        // contains b2.
        server["revoked.json"] = Encoding.UTF8.GetBytes("<html>");
        Assert.False(await Licence.RefreshRevocationsAsync());
        Environment.SetEnvironmentVariable("TASKNEST_REVOCATIONS_URL", $"http://127.0.0.1:{LocalServer.FreePort()}/revoked.json");
        Assert.False(await Licence.RefreshRevocationsAsync());
        Assert.Contains("b2", File.ReadAllText(Licence.PathIn(_folder)));
    }
}
