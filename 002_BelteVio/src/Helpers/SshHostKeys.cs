using System.IO;
using System.Collections.Generic;
using System.Text.Json;
using Renci.SshNet;

namespace BelteVio.Helpers;

/// <summary>SSH host-key management (trust on first use). Shared by the SSH and SFTP
/// tools. Without a pinned fingerprint the first key presented is remembered and every
/// later attempt to a mismatching key is rejected.</summary>
public static class SshHostKeys
{
    private static readonly object Gate = new();

    /// <summary>Learned host keys per endpoint (TOFU), kept next to the other data files.</summary>
    public static string StorePath => Path.Combine(AppPaths.DataDir, "known_hosts.json");

    /// <summary>Registers the host-key check of a client.</summary>
    public static void Verify(BaseClient client, string host, int port, string pinned, Action<string> log)
    {
        // The endpoint key is the lower-cased host plus port, so "Srv:22" and "srv:22" share one
        // stored entry.
        client.HostKeyReceived += (_, e) => e.CanTrust = IsTrusted($"{host.ToLowerInvariant()}:{port}", e.FingerPrintSHA256, pinned, StorePath, log);
    }

    /// <summary>Pinned fingerprint in the .env: exact match required. Without one the first
    /// key of an endpoint is remembered (TOFU); a later mismatch rejects the connection.</summary>
    public static bool IsTrusted(string endpoint, string fingerprint, string pinned, string storePath, Action<string> log)
    {
        // Serialises the read-modify-write of the store file within this process.
        lock (Gate)
        {
            // Any non-empty pinned value disables the store completely; it is neither read nor
            // written.
            if (pinned.Length > 0)
            {
                // Both sides are normalized, so "SHA256:abc=" and "abc" count as equal.
                var match = Normalize(pinned) == Normalize(fingerprint);
                if (!match)
                    log(Loc.L(
                        $"[SSH] Host-Schluessel von {endpoint} passt nicht zum Fingerprint in der .env (erhalten SHA256:{fingerprint})",
                        $"[SSH] Host key of {endpoint} does not match the fingerprint in .env (received SHA256:{fingerprint})"));
                return match;
            }
            Dictionary<string, string> known;
            try
            {
                known = File.Exists(storePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(storePath)) ?? new()
                    : new();
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                // An unreadable or corrupt store rejects the connection instead of starting from
                // an empty store, which would silently re-learn every host.
                log(Loc.L(
                    $"[SSH] {storePath} nicht lesbar, Verbindung abgelehnt: {ex.Message}",
                    $"[SSH] cannot read {storePath}, connection rejected: {ex.Message}"));
                return false;
            }
            if (known.TryGetValue(endpoint, out var prints))
            {
                // Stored fingerprints are compared exactly, without Normalize.
                if (prints == fingerprint) return true;
                log(Loc.L(
                    $"[SSH] WARNUNG: Host-Schluessel von {endpoint} hat sich geaendert (neu SHA256:{fingerprint}). Verbindung abgelehnt. War die Aenderung gewollt, Eintrag in {storePath} loeschen.",
                    $"[SSH] WARNING: host key of {endpoint} changed (new SHA256:{fingerprint}). Connection rejected. If the change is expected, delete the entry in {storePath}."));
                return false;
            }
            // Only reached for an endpoint never seen before; the whole dictionary is rewritten.
            known[endpoint] = fingerprint;
            File.WriteAllText(storePath, JsonSerializer.Serialize(known, new JsonSerializerOptions { WriteIndented = true }));
            log(Loc.L($"[SSH] Erster Kontakt mit {endpoint}: Host-Schluessel SHA256:{fingerprint} gemerkt", $"[SSH] First contact with {endpoint}: remembered host key SHA256:{fingerprint}"));
            return true;
        }
    }

    /// <summary>Compares fingerprints ignoring the SHA256: prefix and padding.</summary>
    private static string Normalize(string fingerprint)
        => (fingerprint.Trim().StartsWith("SHA256:", StringComparison.OrdinalIgnoreCase) ? fingerprint.Trim()[7..] : fingerprint.Trim()).TrimEnd('=');
}
