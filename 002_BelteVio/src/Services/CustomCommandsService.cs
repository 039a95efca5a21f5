/*
 * Keeps a list of custom commands keyed by route, loaded from a JSON file in the data folder when
 * the service is built and rewritten in full after each change. Lookup, removal and add-or-replace
 * match routes case-insensitively under one lock, and GetAll hands out a copy. ImportFromMd builds
 * a command from a markdown file's bold fields but does not store it; storing it takes a separate
 * AddOrUpdate call.
 */
using System.Text.Json;
using BelteVio.Helpers;
using BelteVio.Models;

namespace BelteVio.Services;

public class CustomCommandsService
{
    private readonly string _filePath;
    private readonly LogService _log;
    /// <summary>
    /// Load replaces this list as a whole; reads and changes elsewhere go through _lock.
    /// </summary>
    private List<CustomCommand> _commands = [];
    private readonly object _lock = new();

    public CustomCommandsService(LogService log)
    {
        _log       = log;
        _filePath  = Path.Combine(AppPaths.DataDir, "custom_commands.json");
        // Loading runs inside the constructor, so a missing or unreadable file leaves an empty
        // list and a logged message instead of an exception.
        Load();
    }

    // ── API ───────────────────────────────────────────────────────────────────

    public CustomCommand? FindByRoute(string route)
    {
        // Returns the first match. AddOrUpdate drops same-route entries before adding, so normally
        // there is at most one.
        lock (_lock)
            return _commands.FirstOrDefault(c =>
                c.Route.Equals(route, StringComparison.OrdinalIgnoreCase));
    }

    public bool Remove(string route)
    {
        bool removed;
        lock (_lock)
            removed = _commands.RemoveAll(c =>
                c.Route.Equals(route, StringComparison.OrdinalIgnoreCase)) > 0;

        if (removed)
        {
            Save();
            _log.Info(Loc.L($"[CustomCommands] Route '/{route}' entfernt",
                      $"[CustomCommands] Route '/{route}' removed"));
        }
        return removed;
    }

    public List<CustomCommand> GetAll()
    {
        lock (_lock)
            return _commands.ToList();
    }

    public void AddOrUpdate(CustomCommand cmd)
    {
        lock (_lock)
        {
            // Replacing works by remove-then-add, so an updated command moves to the end of the
            // list.
            _commands.RemoveAll(c =>
                c.Route.Equals(cmd.Route, StringComparison.OrdinalIgnoreCase));
            _commands.Add(cmd);
        }
        Save();
        _log.Info(Loc.L($"[CustomCommands] Route '/{cmd.Route}' gespeichert ({cmd.Type} → {cmd.Target})",
                  $"[CustomCommands] Route '/{cmd.Route}' saved ({cmd.Type} → {cmd.Target})"));
    }

    // ── Import vom Aktions-Ordner ─────────────────────────────────────────────

    /// <summary>
    /// Liest eine Claude-Aktions-Datei (.md) mit **Funktion:** und **Prozess:**
    /// und gibt einen fertigen CustomCommand zurück.
    /// Gibt Success=false bei Fehler mit Grund zurück.
    /// </summary>
    public (bool Success, CustomCommand? Cmd, string? Error) ImportFromMd(string mdPath)
    {
        try
        {
            string content = System.IO.File.ReadAllText(mdPath, System.Text.Encoding.UTF8);

            // **Funktion:** route
            var fnMatch = System.Text.RegularExpressions.Regex.Match(
                content, @"\*\*(?:Funktion|Function):\*\*\s*(\S+)");
            if (!fnMatch.Success)
                return (false, null, Loc.L("Kein '**Funktion:**' Feld gefunden.",
                                           "No '**Function:**' field found."));
            string route = fnMatch.Groups[1].Value.Trim();

            // **Prozess:** `exe path`
            var procMatch = System.Text.RegularExpressions.Regex.Match(
                content, @"\*\*(?:Prozess|Process):\*\*\s*`([^`]+)`");
            if (!procMatch.Success)
                return (false, null, Loc.L("Kein '**Prozess:**' Feld gefunden.",
                                           "No '**Process:**' field found."));
            string prozess = procMatch.Groups[1].Value.Trim();

            // **Label:** Name (optional)
            var labelMatch = System.Text.RegularExpressions.Regex.Match(
                content, @"\*\*Label:\*\*\s*(.+)");
            string label = labelMatch.Success ? labelMatch.Groups[1].Value.Trim() : route;

            // Typ erkennen anhand der Prozess-Endung
            string type;
            // URLs win first. Otherwise the extension decides: "run.PS1" lowers to "ps1" and
            // becomes run_script, while "notepad.exe" or a path with no extension becomes
            // app_start_exe.
            if (prozess.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                prozess.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                type = "app_start_url";
            else
            {
                string extension = System.IO.Path.GetExtension(prozess).TrimStart('.').ToLowerInvariant();
                bool isScript = extension is "ps1" or "vbs" or "bat" or "cmd" or "py";
                type = isScript ? "run_script" : "app_start_exe";
            }

            // Kategorie = Ordnername der Markdown-Datei
            string category = System.IO.Path.GetFileName(
                System.IO.Path.GetDirectoryName(mdPath)) ?? "custom";

            var cmd = new CustomCommand
            {
                Route    = route,
                Type     = type,
                Target   = prozess,
                Label    = label,
                Category = string.IsNullOrWhiteSpace(category) ? "custom" : category
            };

            _log.Info("[CustomCommands] ImportFromMd: " + route + " → " + prozess);
            // On success the error slot is an empty string, not null.
            return (true, cmd, "");
        }
        catch (Exception ex)
        {
            _log.Error(Loc.L("[CustomCommands] ImportFromMd Fehler: ",
                             "[CustomCommands] ImportFromMd error: ") + ex.Message);
            // Any exception, including a failed file read, turns into a failure carrying the
            // exception's message.
            return (false, null, ex.Message);
        }
    }

    // ── Persistenz ────────────────────────────────────────────────────────────

    private void Load()
    {
        try
        {
            if (!File.Exists(_filePath)) return;
            string json = File.ReadAllText(_filePath);
            var list = JsonSerializer.Deserialize<List<CustomCommand>>(json);
            // JSON that deserializes to null, such as the literal null, keeps the current empty
            // list.
            if (list != null) { lock (_lock) _commands = list; }
            _log.Info(Loc.L($"[CustomCommands] {_commands.Count} Befehl(e) geladen",
                      $"[CustomCommands] {_commands.Count} command(s) loaded"));
        }
        catch (Exception ex)
        {
            _log.Error(Loc.L("[CustomCommands] Ladefehler: ", "[CustomCommands] Load error: ") + ex.Message);
        }
    }

    private void Save()
    {
        try
        {
            // Serialization and the file write run under one lock, so the last change made is
            // the last one written. A write failure is logged and swallowed, leaving memory and
            // file out of step until the next successful save.
            lock (_lock)
                File.WriteAllText(_filePath, JsonSerializer.Serialize(_commands, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            _log.Error(Loc.L("[CustomCommands] Speicherfehler: ", "[CustomCommands] Save error: ") + ex.Message);
        }
    }
}
