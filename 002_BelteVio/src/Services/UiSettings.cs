using System.Text.Json;

namespace BelteVio.Services;

/// <summary>
/// Datenträger für die UI-Einstellungen: Deckkraft, aktive Log-Stufen und Fensterlage.
/// <see cref="Default"/> liefert vollständige, verwendbare Standardwerte.
/// </summary>
public record UiSettings(
    double Opacity,
    string[] ActiveLevels,
    bool TopMost,
    int WindowWidth,
    int WindowHeight,
    bool WindowMaximized,
    int WindowLeft,
    int WindowTop)
{
    /// <summary>
    /// Every log level is active by default. The -1 window position values are kept apart from any
    /// real on-screen position.
    /// </summary>
    public static readonly UiSettings Default = new(
        Opacity: 1.0,
        ActiveLevels: new[] { "Debug", "Info", "Warn", "Error", "Success" },
        TopMost: false,
        WindowWidth: 900,
        WindowHeight: 450,
        WindowMaximized: false,
        WindowLeft: -1,
        WindowTop: -1);
}
