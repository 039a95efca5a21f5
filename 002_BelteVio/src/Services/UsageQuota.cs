using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelteVio.Helpers;

namespace BelteVio.Services;

/// <summary>
/// Zweiter Speicherort für den Nutzungsstand neben der Datei.
/// </summary>
public interface IQuotaMirror
{
    byte[] Read();
    void Write(byte[] data);
}

public sealed class RegistryQuotaMirror : IQuotaMirror
{
    /// <summary>
    /// Changing this path or the value name below leaves the existing mirror unread, so only the
    /// file copy would count.
    /// </summary>
    private const string Key = @"Software\RaldaZo-Ware\beltevioWindows_full";

    public byte[] Read()
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Key);
        return key?.GetValue("Usage") as byte[];
    }

    public void Write(byte[] data)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Key);
        key.SetValue("Usage", data, Microsoft.Win32.RegistryValueKind.Binary);
    }
}

/// <summary>
/// Monatlicher Nutzungszähler mit Obergrenze. Der Stand wird verschlüsselt in einer Datei
/// gespeichert und zusätzlich über einen <see cref="IQuotaMirror"/> gespiegelt.
/// </summary>
public sealed class UsageQuota
{
    public const int MonthlyLimit = 10000;

    private readonly object _lock = new();
    private readonly string _file;
    private readonly IQuotaMirror _mirror;
    private readonly Func<DateTime> _utcNow;
    private readonly Action<string> _warn;
    private string _month = "";
    private int _used;
    private bool _writeFailed;

    /// <summary>
    /// This is the production wiring. The other constructor lets the clock, mirror and warning sink
    /// be swapped out.
    /// </summary>
    public UsageQuota(LogService log)
        : this(Path.Combine(AppPaths.DataDir, "usage.dat"), new RegistryQuotaMirror(),
               () => DateTime.UtcNow, log.Warn)
    {
    }

    public UsageQuota(string file, IQuotaMirror mirror, Func<DateTime> utcNow, Action<string> warn)
    {
        _file = file;
        _mirror = mirror;
        _utcNow = utcNow;
        _warn = warn;

        // Beide Fassungen lesen, die jüngere gewinnt. Ist die Spiegelung nicht erreichbar,
        // bleibt der dateiseitige Zähler gültig.
        Merge(Decode(ReadFile()));
        // The mirror is merged second, so on a tie in month the higher count of either copy wins.
        try { Merge(Decode(_mirror?.Read())); }
        catch (Exception ex) { _warn("[UsageQuota] " + ex.Message); }
    }

    /// <summary>Aktueller Stand des Monats: Monat und bisher verbrauchte Nutzungen.</summary>
    public (string Month, int Used) Current
    {
        get
        {
            lock (_lock)
            {
                Roll();
                return (_month, _used);
            }
        }
    }

    /// <summary>
    /// Zählt eine Nutzung. Liefert false, wenn das Monatslimit erreicht ist und die Nutzung
    /// nicht unbegrenzt erlaubt ist.
    /// </summary>
    public bool TryConsume(bool unlimited)
    {
        lock (_lock)
        {
            Roll();
            // Unlimited calls are still counted, but they are never refused.
            if (!unlimited && _used >= MonthlyLimit) return false;
            // The count saturates at int.MaxValue instead of wrapping to a negative value.
            if (_used < int.MaxValue) _used++;
            Save();
            return true;
        }
    }

    private void Roll()
    {
        var now = _utcNow();
        var month = Name(now);
        // Ordinal comparison is valid because the invariant "yyyy-MM" format has a fixed width.
        // For example, "2025-03" sorts after "2025-02".
        if (string.CompareOrdinal(month, _month) > 0)
        {
            // Neuer Kalenderzeitraum, der Zähler läuft von vorn an.
            _month = month;
            _used = 0;
        }
        else if (string.CompareOrdinal(_month, Name(now.AddMonths(1))) > 0)
        {
            // Der gemerkte Monat liegt mehr als einen Monat in der Zukunft: den aktuellen
            // Monat übernehmen, den Zähler aber behalten.
            _month = month;
        }
    }

    private static string Name(DateTime t) => t.ToString("yyyy-MM", CultureInfo.InvariantCulture);

    /// <summary>
    /// The later month replaces the stored state. Within the same month the larger count wins, so
    /// deleting one copy does not lower the count.
    /// </summary>
    private void Merge((string Month, int Used)? other)
    {
        if (other == null) return;
        var cmp = string.CompareOrdinal(other.Value.Month, _month);
        if (cmp > 0)
        {
            _month = other.Value.Month;
            _used = other.Value.Used;
        }
        else if (cmp == 0 && other.Value.Used > _used)
        {
            _used = other.Value.Used;
        }
    }

    private byte[] ReadFile()
    {
        try { return File.Exists(_file) ? File.ReadAllBytes(_file) : null; }
        catch (Exception ex) { _warn("[UsageQuota] " + ex.Message); return null; }
    }

    /// <summary>
    /// Changing these bytes makes both stored copies undecryptable, and the count would then start
    /// again at zero.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("beltevio.usage.v1");

    private static (string Month, int Used)? Decode(byte[] data)
    {
        if (data == null || data.Length == 0) return null;
        try
        {
            // CurrentUser scope means only the same Windows user can decrypt the data.
            var plain = ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
            using var doc = JsonDocument.Parse(plain);
            var month = doc.RootElement.GetProperty("m").GetString() ?? "";
            var used = doc.RootElement.GetProperty("u").GetInt32();
            // Length 7 matches "yyyy-MM". Negative counts are rejected, and rejected data is
            // treated like absent data.
            return month.Length == 7 && used >= 0 ? (month, used) : null;
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException
            or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    private void Save()
    {
        byte[] plain;
        try
        {
            // Bewusst anonym: nur Monat und Zählerstand.
            plain = ProtectedData.Protect(
                JsonSerializer.SerializeToUtf8Bytes(new { m = _month, u = _used }),
                Entropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException ex) { Report(ex); return; }

        var failed = false;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            // Writing to a temp file and then moving it means a crash never leaves a half-written
            // usage.dat.
            var tmp = _file + ".tmp";
            File.WriteAllBytes(tmp, plain);
            File.Move(tmp, _file, overwrite: true);
        }
        catch (Exception ex) { Report(ex); failed = true; }

        // Ein Fehler der Spiegelung zählt wie ein Fehler beim Schreiben der Datei.
        try { _mirror?.Write(plain); }
        catch (Exception ex) { Report(ex); failed = true; }

        // The failure flag is cleared only after both the file and the mirror were written.
        if (!failed) _writeFailed = false;
    }

    private void Report(Exception ex)
    {
        // This warns once per failure streak instead of once on every consumed use.
        if (!_writeFailed)
            _warn(Loc.L("[UsageQuota] Zähler nicht speicherbar: ",
                        "[UsageQuota] Counter cannot be saved: ") + ex.Message);
        _writeFailed = true;
    }
}
