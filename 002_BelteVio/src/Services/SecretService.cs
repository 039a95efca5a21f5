/*
 * Keeps named secrets in one JSON file, where each entry holds a DPAPI-encrypted value as base64
 * plus metadata: creation time, allowed tools, lower-cased hosts, a note and the plaintext length.
 * Every store operation takes the same lock and reloads the whole file, so Set and Delete run a
 * load-modify-save cycle and List and TryGet see the file's current state. Save writes a temporary
 * file and then moves it over the target. Generate is static and does not touch the store.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using BelteVio.Helpers;

namespace BelteVio.Services;

/// <summary>
/// Credential store: encrypted at rest (Windows DPAPI, current user, with a fixed
/// application entropy against cross-app reading) in data\secrets.json. Values are
/// never written to the log.
/// </summary>
public sealed class SecretService
{
    private readonly LogService _log;
    private readonly string _file = Path.Combine(AppPaths.DataDir, "secrets.json");
    private readonly object _lock = new();
    // Fixed application entropy + CurrentUser scope: another local
    // process/user cannot read the store, and plaintext never lands on disk.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("elroMex-secrets-v1");

    /// <summary>
    /// Used when Set receives a null or empty tools array, and when a stored entry has no "tools"
    /// field.
    /// </summary>
    public static readonly string[] DefaultTools = ["http_request", "ssh_exec", "db_query"];

    public SecretService(LogService log) { _log = log; }

    /// <summary>
    /// A missing file yields an empty store; an unreadable or unparsable one throws, so no Save
    /// overwrites the entries it still holds.
    /// </summary>
    private JsonObject Load()
    {
        try
        {
            if (!File.Exists(_file)) return new JsonObject();
            return JsonNode.Parse(File.ReadAllText(_file))?.AsObject() ?? new JsonObject();
        }
        catch (Exception ex)
        {
            _log.Error(Loc.L("[Secrets] Datei nicht lesbar: ", "[Secrets] File not readable: ") + ex.Message);
            throw;
        }
    }

    private void Save(JsonObject o)
    {
        // Load tolerates a missing file, so the first Save may have to create the data directory.
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        var tmp = _file + ".tmp";
        File.WriteAllText(tmp, o.ToJsonString(new() { WriteIndented = true }));
        // Moving the finished temporary file with overwrite replaces the store in one step; a
        // failed write leaves the previous file in place.
        File.Move(tmp, _file, true);
    }

    /// <summary>
    /// Example: "db.prod_1" passes, while "", a 65-character name, or one containing a space or "/"
    /// fails; Set does not call this itself.
    /// </summary>
    public static bool ValidName(string n) => n.Length is > 0 and <= 64 &&
        n.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    public void Set(string name, string value, string[] tools, string[] hosts, string note)
    {
        // Encryption runs before taking the lock, so DPAPI work does not block other callers.
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
        lock (_lock)
        {
            var o = Load();
            // An existing entry of the same name is replaced entirely, including its creation
            // time.
            o[name] = new JsonObject
            {
                ["v"] = Convert.ToBase64String(cipher),
                ["created"] = DateTimeOffset.Now.ToString("o"),
                ["tools"] = new JsonArray((tools is { Length: > 0 } ? tools : DefaultTools).Select(x => JsonValue.Create(x)).ToArray()),
                ["hosts"] = new JsonArray((hosts ?? []).Select(x => JsonValue.Create(x.ToLowerInvariant())).ToArray()),
                ["note"] = note,
                ["len"] = value.Length
            };
            Save(o);
        }
        _log.Info(Loc.L("[Secrets] gespeichert: ", "[Secrets] stored: ") + name);
    }

    public bool Delete(string name)
    {
        lock (_lock)
        {
            var o = Load();
            // An unknown name returns false without saving or logging.
            if (!o.Remove(name)) return false;
            Save(o);
        }
        _log.Info(Loc.L("[Secrets] geloescht: ", "[Secrets] deleted: ") + name);
        return true;
    }

    public List<SecretMeta> List()
    {
        lock (_lock)
            return Load().Select(kv => Meta(kv.Key, kv.Value!.AsObject()))
                .OrderBy(m => m.Name).ToList();
    }

    /// <summary>
    /// Missing fields fall back to defaults: created becomes MinValue, tools DefaultTools, hosts
    /// empty, note "" and len 0.
    /// </summary>
    private static SecretMeta Meta(string name, JsonObject e) => new(
        name,
        DateTimeOffset.TryParse(e["created"]?.GetValue<string>(), out var c) ? c : DateTimeOffset.MinValue,
        e["tools"]?.AsArray().Select(x => x!.GetValue<string>()).ToArray() ?? DefaultTools,
        e["hosts"]?.AsArray().Select(x => x!.GetValue<string>()).ToArray() ?? [],
        e["note"]?.GetValue<string>() ?? "",
        e["len"]?.GetValue<int>() ?? 0);

    /// <summary>Decrypts a stored value and returns it with its metadata.</summary>
    public bool TryGet(string name, out string value, out SecretMeta? meta)
    {
        value = "";
        meta = null;
        lock (_lock)
        {
            // An exception from Load is not caught here and reaches the caller; a missing or
            // non-object entry returns false.
            if (Load()[name] is not JsonObject e) return false;
            try
            {
                // Invalid base64, or data that this user and entropy cannot unprotect, throws and
                // is logged and reported as false.
                var plain = ProtectedData.Unprotect(Convert.FromBase64String(e["v"]!.GetValue<string>()), Entropy, DataProtectionScope.CurrentUser);
                value = Encoding.UTF8.GetString(plain);
                meta = Meta(name, e);
                return true;
            }
            catch (Exception ex)
            {
                _log.Error(Loc.L("[Secrets] Entschluesseln fehlgeschlagen: ", "[Secrets] Decryption failed: ") + name + " (" + ex.Message + ")");
                return false;
            }
        }
    }

    /// <summary>Generates a random secret (crypto-secure).</summary>
    public static string Generate(int length, string charset)
    {
        // Example: a request for 4 becomes 8, and 1000 becomes 256.
        length = Math.Clamp(length, 8, 256);
        // For hex, length 9 draws 5 bytes and gives 10 characters, which are cut to 9; base64url
        // of length bytes yields about 4/3 as many characters, so the slice fits; any other
        // charset picks each character uniformly with GetInt32.
        return charset switch
        {
            "hex" => Convert.ToHexString(RandomNumberGenerator.GetBytes((length + 1) / 2)).ToLowerInvariant()[..length],
            "base64url" => Convert.ToBase64String(RandomNumberGenerator.GetBytes(length))
                .Replace('+', '-').Replace('/', '_').TrimEnd('=')[..length],
            _ => new string(Enumerable.Range(0, length).Select(_ =>
                "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789"[RandomNumberGenerator.GetInt32("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789".Length)]).ToArray())
        };
    }
}
