/*
 * The paid edition's licence: a 14-day trial from the first start, then a key that the buyer
 * enters. A key is "TNK1.", the buyer's name and id as JSON, and an ECDSA P-256 signature of that
 * JSON, each part base64url; only the public key is held here, so keys are checked offline. The
 * key, the trial's start and the last list of withdrawn key ids live in licence.json in the data
 * folder, and the list is refreshed from the licence server. The state is worked out when asked.
 */
using System.Buffers.Text;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TaskNest.Core;

/// <summary>Whether this copy may use the Pro features, and the links that lead to buying them.</summary>
public static class Licence
{
    public enum State { Trial, Licensed, Expired }

    /// <summary>How long the trial lasts from the first start.</summary>
    public static readonly TimeSpan TrialLength = TimeSpan.FromDays(14);

    /// <summary>Where the payment page lives.</summary>
    public const string PurchaseUrl = "https://pay.tasknest.example/buy";

    private const string KeyPrefix = "TNK1.";
    private const string ContactEmail = "licence@tasknest.example";
    private const string ContactWhatsApp = "0000000000";

    /// <summary>The public half of the signing key; the private half is kept nowhere near this code.</summary>
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEnkogFUqvSMJcqNENlYvt7BGzgXWv+Y3I0a8oggIkygs85iJ8bh7ln3ZAWV2wefCgnDe0C4InOYQaeV3MS0H+rA==";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>What licence.json holds.</summary>
    private sealed class LicenceFile
    {
        public string? Key { get; set; }
        public DateTime? TrialStarted { get; set; }
        public List<string> Revoked { get; set; } = [];
    }

    private sealed record KeyBody(string Id, string Name);

    private static LicenceFile _file = new();
    private static string? _folder;
    private static bool _persist;

    /// <summary>This build is the paid edition; a build with -p:Edition=Free is not.</summary>
    public static bool Paid =>
#if FREE_EDITION
        false;
#else
        true;
#endif

    /// <summary>The address of the list of withdrawn key ids: TASKNEST_REVOCATIONS_URL when set.</summary>
    public static string RevocationsUrl =>
        Environment.GetEnvironmentVariable("TASKNEST_REVOCATIONS_URL") is { Length: > 0 } url
            ? url : "https://licence.tasknest.example/revoked.json";

    /// <summary>Licensed while the saved key checks out and is not withdrawn, else Trial for 14 days from the first start, else Expired.</summary>
    public static State Current
    {
        get
        {
            if (Check(_file.Key) is { } key)
            {
                return _file.Revoked.Contains(key.Id) ? State.Expired : State.Licensed;
            }
            return DateTime.UtcNow - (_file.TrialStarted ?? DateTime.UtcNow) < TrialLength ? State.Trial : State.Expired;
        }
    }

    /// <summary>The saved key checks out but has been withdrawn.</summary>
    public static bool Revoked => Check(_file.Key) is { } key && _file.Revoked.Contains(key.Id);

    /// <summary>The key sent with update requests: the saved one while Licensed, else null.</summary>
    public static string? UpdateKey => Current == State.Licensed ? _file.Key : null;

    /// <summary>
    /// Reads licence.json in the folder. The first start records the trial's start, on disk only
    /// when persist is true.
    /// </summary>
    public static void Init(string folder, bool persist)
    {
        _folder = folder;
        _persist = persist;
        try
        {
            _file = JsonSerializer.Deserialize<LicenceFile>(File.ReadAllText(PathIn(folder))) ?? new LicenceFile();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _file = new LicenceFile();
        }
        _file.Revoked ??= [];
        if (_file.TrialStarted is null)
        {
            _file.TrialStarted = DateTime.UtcNow;
            Save();
        }
    }

    public static string PathIn(string folder) => Path.Combine(folder, "licence.json");

    /// <summary>Checks a key offline and saves it when it checks out; otherwise says what is wrong with it.</summary>
    public static (string? User, string Problem) Activate(string key)
    {
        key = (key ?? "").Trim();
        if (key.Length == 0)
        {
            return (null, "Enter the licence key from your purchase email.");
        }
        if (!key.StartsWith(KeyPrefix, StringComparison.Ordinal))
        {
            return (null, "That isn't a TaskNest licence key.");
        }
        if (Check(key) is not { } body)
        {
            return (null, "That key is damaged. Copy it again from your purchase email, all of it.");
        }
        if (_file.Revoked.Contains(body.Id))
        {
            return (null, "That key has been withdrawn. Write to " + ContactEmail + " if you think this is a mistake.");
        }
        _file.Key = key;
        Save();
        return (body.Name, "");
    }

    /// <summary>
    /// Downloads the list of withdrawn key ids and keeps it when it differs from the last one. A
    /// network or format failure keeps the old list and returns false.
    /// </summary>
    public static async Task<bool> RefreshRevocationsAsync()
    {
        List<string> list;
        try
        {
            list = JsonSerializer.Deserialize<List<string>>(await Http.GetStringAsync(RevocationsUrl)) ?? [];
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            return false;
        }
        if (list.Order().SequenceEqual(_file.Revoked.Order()))
        {
            return false;
        }
        _file.Revoked = list;
        Save();
        return true;
    }

    /// <summary>The payment page, marked as opened from the app.</summary>
    public static string BuyLink() => PurchaseUrl + "?from=app";

    /// <summary>A mailto: link, or a WhatsApp link, with a short message filled in.</summary>
    public static string ContactLink(bool whatsApp)
    {
        var message = Uri.EscapeDataString("Hello, I'd like a TaskNest Pro licence key.");
        return whatsApp
            ? $"https://wa.me/{ContactWhatsApp}?text={message}"
            : $"mailto:{ContactEmail}?subject={Uri.EscapeDataString("TaskNest licence")}&body={message}";
    }

    /// <summary>The buyer's name and id when the key's signature checks out, else null.</summary>
    private static KeyBody? Check(string? key)
    {
        if (key is null || !key.StartsWith(KeyPrefix, StringComparison.Ordinal))
        {
            return null;
        }
        // Current is asked on every pass, so the last key's answer is kept rather than verified again.
        if (_checked.Key == key)
        {
            return _checked.Body;
        }
        var body = Verify(key);
        _checked = (key, body);
        return body;
    }

    private static (string? Key, KeyBody? Body) _checked;

    private static KeyBody? Verify(string key)
    {
        var parts = key[KeyPrefix.Length..].Split('.');
        if (parts.Length != 2)
        {
            return null;
        }
        try
        {
            var payload = Base64Url.DecodeFromChars(parts[0]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            if (!ecdsa.VerifyData(payload, Base64Url.DecodeFromChars(parts[1]), HashAlgorithmName.SHA256))
            {
                return null;
            }
            return JsonSerializer.Deserialize<KeyBody>(payload) is { Id.Length: > 0, Name.Length: > 0 } body ? body : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>Writes licence.json, unless this run keeps the licence in memory.</summary>
    private static void Save()
    {
        if (!_persist || _folder is null)
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(PathIn(_folder), JsonSerializer.Serialize(_file));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The state stays in memory for this run.
        }
    }
}
