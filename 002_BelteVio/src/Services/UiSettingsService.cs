/*
 * Reads and writes the window settings as a JSON file in the data folder. Load never throws: a
 * missing, empty or broken file and any read error all give UiSettings.Default, and out-of-range
 * values are replaced one field at a time. Save writes to a temp file and then moves it over the
 * target; any error is logged and swallowed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelteVio.Services;

/// <summary>
/// Persistiert die UI-Einstellungen. Speicherort: ui_settings.json im Datenordner.
/// </summary>
public class UiSettingsService
{
    private static readonly string FilePath = Path.Combine(Helpers.AppPaths.DataDir, "ui_settings.json");

    /// <summary>
    /// Used by Save only; Load deserializes with the default options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    private readonly LogService _log;

    public UiSettingsService(LogService log)
    {
        _log = log;
    }

    /// <summary>Fehlende oder unlesbare Datei ergibt UiSettings.Default.</summary>
    public UiSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return UiSettings.Default;

            var json = File.ReadAllText(FilePath);
            var settings = JsonSerializer.Deserialize<UiSettings>(json);
            // A file that holds the JSON literal null deserializes to null and lands here.
            if (settings is null)
            {
                _log.Warn(Helpers.Loc.L("[UiSettings] Datei leer oder unlesbar, Standardwerte werden verwendet", "[UiSettings] File empty or unreadable, using defaults"));
                return UiSettings.Default;
            }
            // Ungueltige Werte aus manuell editierter JSON auf Standard zurueckfallen lassen.
            if (settings.Opacity < 0.1 || settings.Opacity > 1.0)
                settings = settings with { Opacity = UiSettings.Default.Opacity };
            // An empty or missing level list falls back to the defaults, so at least the default
            // levels stay active.
            if (settings.ActiveLevels is null || settings.ActiveLevels.Length == 0)
                settings = settings with { ActiveLevels = UiSettings.Default.ActiveLevels };
            _log.Debug(Helpers.Loc.L($"[UiSettings] geladen: Opacity={settings.Opacity:P0}, TopMost={settings.TopMost}, Groesse={settings.WindowWidth}x{settings.WindowHeight}, Pos=({settings.WindowLeft},{settings.WindowTop})", $"[UiSettings] loaded: Opacity={settings.Opacity:P0}, TopMost={settings.TopMost}, Size={settings.WindowWidth}x{settings.WindowHeight}, Pos=({settings.WindowLeft},{settings.WindowTop})"));
            return settings;
        }
        catch (Exception ex)
        {
            _log.Warn(Helpers.Loc.L("[UiSettings] Ladefehler: ", "[UiSettings] Load error: ") + ex.Message);
            return UiSettings.Default;
        }
    }

    /// <summary>Atomar: Schreiben in .tmp, dann Move mit Ueberschreiben.</summary>
    public void Save(UiSettings settings)
    {
        try
        {
            var tmpPath = FilePath + ".tmp";
            var json = JsonSerializer.Serialize(settings, JsonOpts);
            File.WriteAllText(tmpPath, json);
            // With overwrite the old file is replaced in one move, so an earlier failed write
            // leaves only the temp file behind.
            File.Move(tmpPath, FilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            // The caller gets no signal of the failure; the earlier file, if any, stays in place.
            _log.Warn(Helpers.Loc.L("[UiSettings] Speicherfehler: ", "[UiSettings] Save error: ") + ex.Message);
        }
    }
}
