using System.Security.Cryptography;
using System.Text;

namespace BelteVio.Services;

/// <summary>
/// MCP bearer tokens: the program stores only SHA-256 hashes of the tokens
/// and compares in constant time; the old plain token (Config.McpToken) is
/// still accepted as a legacy token.
/// </summary>
public sealed class TokenAuth
{
    /// <summary>Name reported for a match against the old plain token (Config.McpToken).</summary>
    public const string LegacyName = "Legacy-McpToken";

    private readonly List<(string Name, byte[] Hash)> _hashes = [];
    private readonly byte[] _legacy;
    private readonly int _invalid;

    public bool HasAny => _hashes.Count > 0 || _legacy.Length > 0;
    public bool LegacyActive => _legacy.Length > 0;
    public int HashCount => _hashes.Count;
    public int InvalidCount => _invalid;

    public TokenAuth(AppConfig config)
    {
        // Every "*TokenHash" entry is 64 hex characters;
        // keys starting with "Http" are skipped.
        foreach (var kv in config.Extra)
        {
            // Only keys ending in TokenHash count; those starting with Http are skipped even if
            // they match that suffix.
            if (!kv.Key.EndsWith("TokenHash", StringComparison.OrdinalIgnoreCase) ||
                kv.Key.StartsWith("Http", StringComparison.OrdinalIgnoreCase)) continue;
            var hex = kv.Value.Trim();
            // Entries that are not 64 valid hex digits are counted as invalid rather than failing
            // startup.
            if (hex.Length == 64 && TryParseHex(hex, out var bytes))
                _hashes.Add((kv.Key, bytes));
            else _invalid++;
        }
        // A null or empty legacy token gives an empty array, which disables the legacy check.
        _legacy = Encoding.UTF8.GetBytes(config.McpToken ?? "");
    }

    /// <summary>Matched name or null (timing constant over the whole set).</summary>
    public string? Match(string presented)
    {
        if (string.IsNullOrEmpty(presented)) return null;
        var bytes = Encoding.UTF8.GetBytes(presented);
        var hash = SHA256.HashData(bytes);
        string? winner = null;
        // Every hash is compared even after a match, so response time does not reveal which entry
        // or how many matched.
        foreach (var (name, h) in _hashes)
            if (CryptographicOperations.FixedTimeEquals(hash, h) && winner == null) winner = name;
        // FixedTimeEquals returns false on unequal lengths, but the explicit check keeps the
        // legacy path skipped when no legacy token is set.
        if (_legacy.Length > 0 && bytes.Length == _legacy.Length &&
            CryptographicOperations.FixedTimeEquals(bytes, _legacy) && winner == null) winner = LegacyName;
        return winner;
    }

    /// <summary>SHA-256 fingerprint (upper-case hex) of a token, so a token
    /// can be identified without its value.</summary>
    public static string Fingerprint(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>True when the given fingerprint belongs to a configured token
    /// hash or to the legacy token.</summary>
    public bool IsConfigured(string fingerprint) =>
        _hashes.Any(h => Convert.ToHexString(h.Hash) == fingerprint) ||
        (_legacy.Length > 0 && Convert.ToHexString(SHA256.HashData(_legacy)) == fingerprint);

    private static bool TryParseHex(string hex, out byte[] bytes)
    {
        try { bytes = Convert.FromHexString(hex); return true; }
        catch (FormatException) { bytes = []; return false; }
    }
}
