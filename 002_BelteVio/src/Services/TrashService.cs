using System.Collections.Concurrent;
using System.Text.Json;
using BelteVio.Helpers;

namespace BelteVio.Services;

/// <summary>
/// Trash/Recycle-Bin fuer Dateien und Ordner, die beltevio loescht oder ueberschreibt.
/// Retention 30 Tage, Groessenlimits 250 MB je Element / 500 MB gesamt.
/// </summary>
public sealed class TrashService
{
    /// <summary>
    /// Entries whose timestamp is older than this many days are dropped by Purge, which runs at
    /// construction and after each successful Stash.
    /// </summary>
    public const int RetentionDays = 30;
    /// <summary>
    /// Purge compares the sum of the journal sizes against this limit and drops the oldest entries
    /// until the total fits. 500 MB is 524,288,000 bytes.
    /// </summary>
    public const long MaxTotalBytes = 500L * 1024 * 1024;
    /// <summary>
    /// Stash rejects anything above this before copying. A 300 MB folder fails with "300 MB &gt;
    /// 250 MB" because the integer division by 1048576 rounds down.
    /// </summary>
    public const long MaxItemBytes = 250L * 1024 * 1024;

    private readonly LogService _log;
    private readonly string _root = Path.Combine(AppPaths.DataDir, "trash");
    private readonly object _lock = new();
    private List<TrashEntry> _entries = new();
    // Set when the journal could not be read; item folders then are no orphans to delete.
    private bool _journalUnreadable;
    // The entry Undo is restoring; Purge neither drops nor counts it meanwhile.
    private TrashEntry? _restoring;

    public TrashService(LogService log)
    {
        _log = log;
        // Load must run before Purge, or Purge would see an empty list and delete every item
        // folder as an orphan.
        Load();
        Purge();
    }

    private string JournalPath => Path.Combine(_root, "journal.json");

    private void Load()
    {
        try
        {
            // A missing journal leaves the list empty. An unreadable one is logged and leaves the
            // list empty too, but then PurgeOrphans keeps the existing item folders.
            if (File.Exists(JournalPath))
                _entries = JsonSerializer.Deserialize<List<TrashEntry>>(File.ReadAllText(JournalPath)) ?? [];
        }
        catch (Exception ex) { _journalUnreadable = true; _log.Error(Loc.L("[Trash] Journal nicht lesbar: ", "[Trash] Journal not readable: ") + ex.Message); }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(_root);
            File.WriteAllText(JournalPath, JsonSerializer.Serialize(_entries));
        }
        catch (Exception ex) { _log.Error(Loc.L("[Trash] Journal-Schreibfehler: ", "[Trash] Journal write error: ") + ex.Message); }
    }

    public static long DirSize(string dir)
    {
        // This sums file lengths only and includes every subdirectory. An empty folder counts as 0
        // bytes.
        return new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
    }

    /// <summary>
    /// Nimmt Vorherstand von path. action "backup" kopiert (Original bleibt), "stash" verschiebt.
    /// </summary>
    public (string? id, string error) Stash(string path, string action)
    {
        lock (_lock)
        {
            try
            {
                // A path that is neither a folder nor a file returns an error tuple without
                // throwing and without creating an item folder.
                bool isDir = Directory.Exists(path);
                if (!isDir && !File.Exists(path)) return (null, Loc.L("nicht gefunden: ", "not found: ") + path);

                long size = isDir ? DirSize(path) : new FileInfo(path).Length;
                if (size > MaxItemBytes)
                    return (null, Loc.L($"zu gross fuer Trash ({size / 1048576} MB > {MaxItemBytes / 1048576} MB)", $"too large for trash ({size / 1048576} MB > {MaxItemBytes / 1048576} MB)"));

                // The id is the first 8 hex characters of a GUID, which also names the item
                // folder. Lookups in Undo and PurgeOrphans ignore case.
                string id = Guid.NewGuid().ToString("N")[..8];
                string itemDir = Path.Combine(_root, "items", id);
                // Trailing separators are trimmed first, because Path.GetFileName of "C:\x\" would
                // return an empty string.
                string stored = Path.Combine(itemDir, Path.GetFileName(path.TrimEnd('\\', '/')));
                Directory.CreateDirectory(Path.GetDirectoryName(stored)!);

                string? hash = null;
                if (isDir)
                {
                    if (action == "backup") CopyDir(path, stored);
                    // Directory.Move cannot cross volumes; from another drive the folder is copied
                    // and then deleted.
                    else if (string.Equals(Path.GetPathRoot(Path.GetFullPath(path)), Path.GetPathRoot(stored), StringComparison.OrdinalIgnoreCase)) Directory.Move(path, stored);
                    else { CopyDir(path, stored); Directory.Delete(path, true); }
                }
                else
                {
                    if (action == "backup") File.Copy(path, stored);
                    else File.Move(path, stored);
                    // Only files up to 50 MB are hashed, and the hash is read from the stored
                    // copy. Folders and larger files keep a null hash.
                    if (size <= 50 * 1024 * 1024)
                    {
                        using var fs = File.OpenRead(stored);
                        // The 32-byte SHA-256 becomes 64 hex characters, and only the first 16 are
                        // kept.
                        hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs))[..16];
                    }
                }
                _entries.Add(new TrashEntry(id, DateTimeOffset.Now, action, path, stored, isDir, size, hash));
                // Purge runs after the Add, so the new entry counts toward the total. Being the
                // newest, it is dropped last.
                Purge();
                Save();
                _log.Info($"[Trash] {action}: {path} -> {id}");
                return (id, null);
            }
            catch (Exception ex) { return (null, ex.Message); }
        }
    }

    public List<TrashEntry> List() { lock (_lock) return _entries.OrderByDescending(e => e.T).ToList(); }

    /// <summary>
    /// Stellt aus dem Trash wieder her. Existiert das Original (nur mit force), wird die
    /// aktuelle Version VORHER gesichert (dann ist der Vorgang selbst wieder rueckgaengig machbar).
    /// </summary>
    public string Undo(string id, bool force)
    {
        TrashEntry e;
        bool occupied;
        lock (_lock)
        {
            // The lookup ignores case, matching the HashSet comparer in PurgeOrphans.
            e = _entries.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (e == null) return Loc.L("Fehler: ID nicht gefunden: ", "Error: ID not found: ") + id;
            // If the stored data is gone, the entry is removed and the journal saved, so the dead
            // id no longer appears in List.
            if (!File.Exists(e.Stored) && !Directory.Exists(e.Stored))
            {
                _entries.Remove(e); Save();
                return Loc.L("Fehler: gespeicherte Daten fehlen (Retention?)", "Error: stored data is missing (retention?)");
            }
            // The occupied check and the restore are done under separate locks. Between them the
            // lock is released, because Stash takes it again and runs inside the try.
            occupied = File.Exists(e.Original) || Directory.Exists(e.Original);
            if (occupied && !force)
                return Loc.L("Fehler: Originalpfad belegt: ", "Error: original path is occupied: ") + e.Original
                     + Loc.L(" (force=true zum Ueberschreiben; aktuelle Version wird vorher gesichert)", " (use force=true to overwrite; the current version is backed up first)");
            _restoring = e;
        }

        string? extra = null;
        try
        {
            if (occupied)
            {
                // The current version is stashed first, so the restore itself can be undone. When
                // the backup fails, the current version stays and nothing is restored.
                var (backupId, backupError) = Stash(e.Original, "backup");
                extra = backupId != null ? Loc.L(" (aktuelle Version gesichert als ", " (current version backed up as ") + backupId + ")" : Loc.L(" (Sicherung fehlgeschlagen: ", " (backup failed: ") + backupError + ")";
                if (backupId == null) return Loc.L("Fehler: nicht wiederhergestellt: ", "Error: not restored: ") + e.Original + extra;
                if (Directory.Exists(e.Original)) Directory.Delete(e.Original, true);
                else File.Delete(e.Original);
            }
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(e.Original)!);
                if (e.IsDir)
                {
                    // A "backup" entry is copied back and a "stash" entry is moved back, mirroring
                    // how Stash stored it. The item folder is deleted right after in both cases.
                    if (e.Action == "backup") CopyDir(e.Stored, e.Original);
                    else Directory.Move(e.Stored, e.Original);
                }
                else
                {
                    if (e.Action == "backup") File.Copy(e.Stored, e.Original);
                    else File.Move(e.Stored, e.Original);
                }
                _entries.Remove(e);
                try { Directory.Delete(Path.GetDirectoryName(e.Stored)!, true); } catch (Exception ex) { Swallow.Log(ex); }
                Save();
            }
        }
        catch (Exception ex) { return Loc.L("Fehler: ", "Error: ") + ex.Message; }
        finally { lock (_lock) _restoring = null; }
        _log.Info("[Trash] undo " + id + ": " + e.Original);
        return Loc.L("Wiederhergestellt: ", "Restored: ") + e.Original + extra;
    }

    private static void CopyDir(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        // Overwrite is true here, so copying into an existing destination replaces same-named
        // files and keeps any extra files.
        foreach (var f in Directory.GetFiles(src)) File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
        foreach (var d in Directory.GetDirectories(src)) CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
    }

    /// <summary>Alte Eintraege + hart ueber dem Gesamtlimit entfernen (aelteste zuerst).</summary>
    private void Purge()
    {
        var cutoff = DateTimeOffset.Now.AddDays(-RetentionDays);
        // ToList takes a snapshot, because Drop removes entries from the list being enumerated.
        foreach (var e in _entries.Where(e => e.T < cutoff && e != _restoring).ToList()) Drop(e);
        // Orphans are removed before the size pass, but they never count toward the total because
        // the total comes from the journal only.
        PurgeOrphans();
        var counted = _entries.Where(e => e != _restoring).ToList();
        long total = counted.Sum(e => e.Size);
        // This walks oldest first and stops once the total fits. A single entry never exceeds the
        // limit, because Stash caps items at 250 MB.
        foreach (var e in counted.OrderBy(e => e.T))
        {
            if (total <= MaxTotalBytes) break;
            total -= e.Size;
            Drop(e);
            _log.Info(Loc.L($"[Trash] Groessenlimit {MaxTotalBytes / 1048576} MB: {e.Id} endgueltig geloescht", $"[Trash] Size limit {MaxTotalBytes / 1048576} MB: {e.Id} permanently deleted"));
        }
    }

    /// <summary>
    /// Ordner ohne Journal-Eintrag werden nie angezeigt und nie entsorgt - sonst waeren
    /// solche Reste fuer immer ein Platzfresser.
    /// </summary>
    private void PurgeOrphans()
    {
        var itemsRoot = Path.Combine(_root, "items");
        if (!Directory.Exists(itemsRoot) || _journalUnreadable) return;
        var known = _entries.Select(e => e.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var dir in Directory.GetDirectories(itemsRoot))
        {
            if (!known.Contains(Path.GetFileName(dir)))
            {
                try { Directory.Delete(dir, true); _log.Info(Loc.L("[Trash] Waise entfernt: ", "[Trash] Orphan removed: ") + Path.GetFileName(dir)); }
                catch (Exception ex) { Swallow.Log(ex); }
            }
        }
    }

    private void Drop(TrashEntry e)
    {
        // Deleting the folder may fail, but the entry is still removed. Any leftover folder is
        // later caught by PurgeOrphans.
        try { Directory.Delete(Path.GetDirectoryName(e.Stored)!, true); } catch (Exception ex) { Swallow.Log(ex); }
        _entries.Remove(e);
    }
}
