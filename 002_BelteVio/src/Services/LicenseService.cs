/*
 * Keeps an optional subscription licence for this PC. A subscription ID is sent with a hashed
 * device ID to a licensing service, and the ECDSA-signed token that comes back is checked against
 * an embedded public key, held in memory and saved to a JSON file. IsUnlimited is the answer
 * callers use; it is worked out from the token's issue and expiry times against an injectable
 * clock. Activation, deactivation, on-demand renewal and the background timer each send their
 * request while holding one semaphore, so only one of them is in flight at a time. A subscription
 * ID without a valid token is still kept, so later refreshes can retry it.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BelteVio.Helpers;
using Microsoft.Win32;
using Timer = System.Threading.Timer;

namespace BelteVio.Services;

/// <summary>
/// Optionales Abo gegen den eigenen Lizenzdienst.
/// </summary>
public sealed class LicenseService : IDisposable
{
    public const string ServiceUrl = "https://licensing.example/mcp-abo/";
    public const string SubscribeUrl = "https://licensing.example/mcp-abo/index.html";
    public const string PriceText = "1,79 EUR";

    /// <summary>
    /// Accepted IDs are "I-" followed by 8 to 24 uppercase letters or digits. The minimum length
    /// guarantees MaskedSubscription can take the last four characters.
    /// </summary>
    private static readonly Regex SubscriptionPattern = new("^I-[A-Z0-9]{8,24}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A token that is still valid is refreshed once it was issued more than this long ago.
    /// </summary>
    private static readonly TimeSpan RefreshAfter = TimeSpan.FromHours(12);
    /// <summary>
    /// Minimum gap between network attempts, counted from the start of the last attempt, whether it
    /// succeeded or not.
    /// </summary>
    private static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(10);

    /// <summary>
    /// In-memory licence state. Payload and Signature are kept so Save can write them back, while
    /// Expires and Issued come from the verified payload. A record with an empty payload and
    /// MinValue times means an ID is known but has no valid token.
    /// </summary>
    private sealed record Stored(string Subscription, string Payload, string Signature,
        DateTimeOffset Expires, DateTimeOffset Issued);

    private readonly HttpClient _http;
    private readonly string _file;
    private readonly string _publicKey;
    private readonly string _device;
    private readonly string _url;
    /// <summary>
    /// Clock used by every validity check; the two-parameter constructor passes the real UTC clock.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    private readonly Action<string> _warn;
    /// <summary>
    /// Serialises network requests and the updates of _stored and the file that follow them.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Timer _timer;
    /// <summary>
    /// Replaced as a whole immutable record; readers copy it into a local first, so that all their
    /// checks see the same instance.
    /// </summary>
    private volatile Stored? _stored;
    /// <summary>
    /// Set at the start of each RequestAsync call and read by TryRenewAsync and RefreshIfDueAsync
    /// for the retry window.
    /// </summary>
    private DateTimeOffset _lastAttempt = DateTimeOffset.MinValue;

    /// <summary>
    /// Uses a licence file in the app data directory, the embedded key, this machine's device ID,
    /// the UTC clock and the log's warning method. Only this constructor starts the timer; the
    /// seven-parameter one leaves _timer null.
    /// </summary>
    public LicenseService(LogService log, HttpClient http) : this(Path.Combine(AppPaths.DataDir, "license.json"),
        http,
        "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEyKiQ6KxSzh9Zy/35ZUNv4XY5Gqe9\nArBlKXaZLf1pgYF1qLkfKAaeb/X3Bn7gUkpN5e5FvSBdVS0bc7d6m89F1w==\n-----END PUBLIC KEY-----",
        DeviceId(), ServiceUrl, () => DateTimeOffset.UtcNow, log.Warn)
    {
        // Erste Prüfung kurz nach dem Start, danach alle 15 Minuten.
        _timer = new Timer(_ => _ = RefreshIfDueAsync(), null, TimeSpan.FromSeconds(3), TimeSpan.FromMinutes(15));
    }

    public LicenseService(string file, HttpClient http, string publicKeyPem, string deviceId, string serviceUrl,
        Func<DateTimeOffset> now, Action<string> warn)
    {
        _file = file; _http = http; _publicKey = publicKeyPem; _device = deviceId; _url = serviceUrl;
        _now = now; _warn = warn;
        // Load runs last because Verify needs _publicKey, _device and _now, all assigned above.
        _stored = Load();
    }

    /// <summary>False, solange noch kein Public Key in den Build eingebettet ist.</summary>
    public bool Configured => _publicKey.Length > 0;

    public bool IsUnlimited
    {
        get
        {
            var s = _stored;
            // Valid means a token exists, has not expired, and the clock is at most one day before
            // its issue time. Example: for a token issued at 12:00, a clock reading 13:00 the day
            // before passes, one reading 11:00 the day before fails. A remembered ID with MinValue
            // expiry is never valid.
            return s is not null && s.Expires > _now() && _now() >= s.Issued.AddDays(-1);
        }
    }

    /// <summary>
    /// Also true for an ID kept without a valid token.
    /// </summary>
    public bool HasSubscription => _stored is not null;

    /// <summary>
    /// Versucht bei nicht mehr gültigem Token eine Erneuerung und wartet dabei höchstens kurz
    /// auf eine gerade laufende.
    /// </summary>
    public async Task<bool> TryRenewAsync()
    {
        // There is nothing to renew without a stored ID or a key, or while the token is still
        // valid; the current validity is returned unchanged.
        if (_stored is null || !Configured || IsUnlimited) return IsUnlimited;
        // Eigenes Zeitlimit, damit der Aufrufer nicht unbegrenzt wartet.
        if (!await _gate.WaitAsync(TimeSpan.FromSeconds(25)).ConfigureAwait(false)) return IsUnlimited;
        try
        {
            // Eine parallele Erneuerung kann inzwischen erfolgreich gewesen sein; das 10-Minuten-Wiederholfenster gilt weiter.
            if (!IsUnlimited && _stored is { } s && _now() - _lastAttempt >= RetryAfter)
            {
                // The result message is discarded; callers learn the outcome only from IsUnlimited
                // below.
                await RequestAsync(s.Subscription).ConfigureAwait(false);
            }
        }
        catch (Exception ex) { _warn($"[License] {ex.Message}"); }
        finally { _gate.Release(); }
        // Read again after the attempt, so a token obtained here or by a parallel call is
        // reported.
        return IsUnlimited;
    }

    public DateTimeOffset? ValidUntil => _stored?.Expires;
    public string? MaskedSubscription
    {
        // Example: "I-ABCD1234WXYZ" shows as "I-...WXYZ".
        get { var s = _stored; return s is null ? null : "I-..." + s.Subscription[^4..]; }
    }
    public string Device => _device;

    /// <summary>
    /// Builds an ID per machine and per user. It hashes the Windows MachineGuid from the 64-bit
    /// registry view (falling back to the computer name) together with the user's SID (falling back
    /// to the user name) using SHA-256.
    /// </summary>
    public static string DeviceId()
    {
        var machine = "";
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machine = key?.GetValue("MachineGuid") as string ?? "";
        }
        catch (Exception ex) { Swallow.Log(ex); }
        // Reached when the key is missing, holds no string, or reading it threw.
        if (machine.Length == 0) machine = Environment.MachineName;
        string? sid = null;
        // Mono has no Windows SIDs and throws here; the user name then stands in as for a null SID.
        try { sid = WindowsIdentity.GetCurrent().User?.Value; }
        catch (NotImplementedException ex) { Swallow.Log(ex); }
        var user = sid ?? Environment.UserName;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"beltevio|{machine}|{user}"));
        // The hash gives 64 hex characters; keeping the first 32 leaves 16 bytes of it,
        // lowercased, and this value is what is sent as "dev".
        return Convert.ToHexString(hash)[..32].ToLowerInvariant();
    }

    /// <summary>Aktiviert eine Abo-ID auf diesem Rechner. Gibt bei Fehler die genaue Meldung zurück.</summary>
    public async Task<(bool Ok, string Message)> ActivateAsync(string subscriptionId)
    {
        // Trims and upper-cases the input, so " i-abcd1234 " is checked as "I-ABCD1234".
        var sub = (subscriptionId ?? "").Trim().ToUpperInvariant();
        if (!SubscriptionPattern.IsMatch(sub))
            return (false, Loc.L("Ungültige Abo-ID. Sie beginnt mit I- und steht in PayPal unter dem Abonnement.",
                "Invalid subscription ID. It starts with I- and is shown in PayPal with the subscription."));
        if (!Configured)
            return (false, Loc.L("Das Abo ist in diesem Build noch nicht freigeschaltet.",
                "Subscriptions are not enabled in this build yet."));
        // Unlike TryRenewAsync, this waits without a time limit and ignores the retry window, so
        // an explicit activation queues behind a running refresh rather than giving up.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await RequestAsync(sub).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Gibt den Geräteplatz beim Dienst und auf diesem Rechner wieder frei.</summary>
    public async Task<(bool Ok, string Message)> DeactivateAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var s = _stored;
            if (s is null)
                return (false, Loc.L("Auf diesem PC ist kein Abo aktiviert.", "No subscription is activated on this PC."));
            try
            {
                // Only the status is used; the response body is ignored.
                var (status, _) = await PostAsync("deactivate.php", s.Subscription).ConfigureAwait(false);
                if (status != 200)
                    return (false, Loc.L("Der Dienst hat die Freigabe abgelehnt. Bitte später erneut versuchen.",
                        "The service refused the release. Please try again later."));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                return (false, Loc.L("Lizenzdienst nicht erreichbar: ", "License service unreachable: ") + ex.Message);
            }
            // Local state and file are removed only after the service confirmed the release with
            // status 200; any failure keeps them so the user can retry.
            Clear();
            return (true, Loc.L("Abo auf diesem PC entfernt, der Geräteplatz ist wieder frei.",
                "Subscription removed from this PC, the device slot is free again."));
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Timer callback. Every exception goes into the warning log, because the timer discards the
    /// returned task.
    /// </summary>
    public async Task RefreshIfDueAsync()
    {
        try
        {
            var s = _stored;
            if (s is null || !Configured) return;
            var now = _now();
            // A valid token is left alone until it is 12 hours old; an expired token or a
            // remembered ID skips this check. Example: a valid token issued 8 hours ago returns
            // here, one issued 13 hours ago goes on.
            if (IsUnlimited && now - s.Issued < RefreshAfter) return;
            if (now - _lastAttempt < RetryAfter) return;
            // Zero timeout: if another operation holds the gate, this tick is skipped and a later
            // one retries.
            if (!await _gate.WaitAsync(0).ConfigureAwait(false)) return;
            try { await RequestAsync(s.Subscription).ConfigureAwait(false); }
            finally { _gate.Release(); }
        }
        catch (Exception ex) { _warn($"[License] {ex.Message}"); }
    }

    /// <summary>
    /// Posts {"sub","dev"} as JSON to the service base URL plus the endpoint name, and returns the
    /// status and body for any status code rather than throwing on errors.
    /// </summary>
    private async Task<(int Status, string Body)> PostAsync(string endpoint, string sub)
    {
        // One 20-second limit covers both sending and reading the body; when it runs out, the
        // cancellation reaches the caller as an exception.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var body = JsonSerializer.Serialize(new { sub, dev = _device });
        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using var res = await _http.PostAsync(_url + endpoint, content, cts.Token).ConfigureAwait(false);
        var text = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
        // Bodies longer than 8192 characters are cut; for example, a 10000-character body keeps
        // only its first 8192 characters.
        return ((int)res.StatusCode, text.Length > 8192 ? text[..8192] : text);
    }

    /// <summary>
    /// Every caller holds _gate. Sends an activation, maps error codes to messages, and on success
    /// verifies and stores the signed token.
    /// </summary>
    private async Task<(bool Ok, string Message)> RequestAsync(string sub)
    {
        // Stamped before the request, so a failed or timed-out attempt also starts the 10-minute
        // retry window.
        _lastAttempt = _now();
        try
        {
            var (status, text) = await PostAsync("activate.php", sub).ConfigureAwait(false);
            // The body is parsed before the status is checked, so a non-JSON body, even on an
            // error status, ends in the catch below.
            using var json = JsonDocument.Parse(text);
            var root = json.RootElement;
            if (status != 200)
            {
                // A missing or null "error" yields an empty code, which Explain turns into the
                // generic message naming the status.
                var code = root.TryGetProperty("error", out var e) ? e.GetString() ?? "" : "";
                // Abo-ID ohne Token behalten: bei noch nicht verbuchter Zahlung für spätere Versuche,
                // bei einem inaktiven gespeicherten Abo anstelle des bisherigen Tokens.
                if (status == 403
                    && (code == "inactive" && _stored?.Subscription == sub || code == "pending"))
                    Remember(sub);
                // Other errors leave _stored and the file untouched, so a valid token survives,
                // for example, a rate limit.
                return (false, Explain(code, status));
            }
            var payload = root.GetProperty("payload").GetString() ?? "";
            var signature = root.GetProperty("signature").GetString() ?? "";
            // The outer "payload" and "signature" fields count only if Verify accepts them for
            // this subscription and device.
            var stored = Verify(sub, payload, signature);
            if (stored is null)
                return (false, Loc.L("Antwort des Lizenzdienstes ist nicht gültig signiert.",
                    "The license service response is not validly signed."));
            // Memory is updated first, then the file; a failed save is only logged, so the token
            // still counts for this run.
            _stored = stored;
            Save(stored);
            return (true, Loc.L($"Abo aktiv: unbegrenzte Tool-Aufrufe (geprüft bis {stored.Expires.LocalDateTime:dd.MM.yyyy}).",
                $"Subscription active: unlimited tool calls (verified until {stored.Expires.LocalDateTime:yyyy-MM-dd})."));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // These exception types become a failure message; any other type propagates to the
            // caller.
            _warn($"[License] {ex.Message}");
            return (false, Loc.L("Lizenzdienst nicht erreichbar oder fehlerhaft: ", "License service unreachable or faulty: ") + ex.Message);
        }
    }

    /// <summary>
    /// MinValue times make IsUnlimited false while HasSubscription stays true, so timer refreshes
    /// keep asking the service.
    /// </summary>
    private void Remember(string sub)
    {
        // Nur die Abo-ID ohne gültigen Token, damit spätere Erneuerungsversuche die Zahlung abwarten.
        var s = new Stored(sub, "", "", DateTimeOffset.MinValue, DateTimeOffset.MinValue);
        _stored = s;
        Save(s);
    }

    /// <summary>
    /// Maps the service's error codes to localized text; an unknown or empty code falls back to a
    /// message naming the HTTP status.
    /// </summary>
    private static string Explain(string code, int status) => code switch
    {
        "pending" => Loc.L("Die erste Zahlung ist bei PayPal noch nicht verbucht. Die App fragt automatisch erneut; in einigen Minuten ist das Abo aktiv.",
            "PayPal has not booked the first payment yet. The app retries automatically; the subscription will be active in a few minutes."),
        "inactive" => Loc.L("PayPal meldet dieses Abo nicht als aktiv.", "PayPal does not report this subscription as active."),
        "unknown" => Loc.L("Abo-ID bei PayPal nicht gefunden.", "Subscription ID not found at PayPal."),
        "device_limit" => Loc.L("Das Abo ist bereits auf 3 PCs aktiv. Dort zuerst entfernen.", "The subscription is already active on 3 PCs. Remove it there first."),
        "rate_limit" => Loc.L("Zu viele Versuche. Bitte in einer Stunde erneut versuchen.", "Too many attempts. Please try again in an hour."),
        "not_configured" => Loc.L("Der Lizenzdienst ist noch nicht eingerichtet.", "The license service is not set up yet."),
        _ => Loc.L($"Lizenzdienst antwortet mit Fehler {status}.", $"License service answered with error {status}."),
    };

    /// <summary>
    /// Returns null instead of throwing for any rejected token. That covers bad Base64, a failing
    /// ECDSA/SHA-256 check, missing fields, another subscription or device, a mode other than
    /// "live", an expiry not after now, or an issue time more than a day ahead.
    /// </summary>
    private Stored? Verify(string sub, string payload, string signature)
    {
        try
        {
            var raw = Convert.FromBase64String(payload);
            using var ec = ECDsa.Create();
            ec.ImportFromPem(_publicKey);
            // Der Dienst signiert im DER-Format.
            if (!ec.VerifyData(raw, Convert.FromBase64String(signature), HashAlgorithmName.SHA256,
                    System.Security.Cryptography.DSASignatureFormat.Rfc3279DerSequence)) return null;
            using var json = JsonDocument.Parse(raw);
            var root = json.RootElement;
            if (root.GetProperty("sub").GetString() != sub) return null;
            if (root.GetProperty("dev").GetString() != _device) return null;
            if (root.GetProperty("mode").GetString() != "live") return null;
            // "iat" and "exp" are Unix seconds.
            var issued = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("iat").GetInt64());
            var expires = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("exp").GetInt64());
            // The one-day tolerance matches IsUnlimited, which accepts clocks up to a day before
            // the issue time.
            if (expires <= _now() || issued > _now().AddDays(1)) return null;
            return new Stored(sub, payload, signature, expires, issued);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException
            or KeyNotFoundException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Runs once from the constructor. Without a key nothing is loaded, and an ID that fails the
    /// pattern yields no state. A token that no longer verifies, for example because it expired,
    /// still keeps the ID so the timer can renew it.
    /// </summary>
    private Stored? Load()
    {
        try
        {
            if (!Configured || !File.Exists(_file)) return null;
            using var json = JsonDocument.Parse(File.ReadAllText(_file));
            var root = json.RootElement;
            var sub = root.GetProperty("subscription").GetString() ?? "";
            var payload = root.GetProperty("payload").GetString() ?? "";
            var signature = root.GetProperty("signature").GetString() ?? "";
            if (!SubscriptionPattern.IsMatch(sub)) return null;
            return Verify(sub, payload, signature)
                ?? new Stored(sub, "", "", DateTimeOffset.MinValue, DateTimeOffset.MinValue);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
            or KeyNotFoundException or InvalidOperationException)
        {
            _warn($"[License] {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Writes a .tmp file and moves it over the target, so the licence file is replaced whole. Only
    /// the ID, payload and signature are written; Load reads the times again from the verified
    /// payload.
    /// </summary>
    private void Save(Stored s)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new { subscription = s.Subscription, payload = s.Payload, signature = s.Signature }));
            File.Move(tmp, _file, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _warn($"[License] {ex.Message}"); }
    }

    /// <summary>
    /// _stored is cleared before the delete, so even if deletion fails the licence is gone for this
    /// run, though Load may find the old file at the next start.
    /// </summary>
    private void Clear()
    {
        _stored = null;
        try { File.Delete(_file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _warn($"[License] {ex.Message}"); }
    }

    public void Dispose()
    {
        // _timer is null when the seven-parameter constructor was used.
        _timer?.Dispose();
        _gate.Dispose();
    }
}
