using System.Drawing;

namespace BelteVio.UI;

/// <summary>
/// Industrial-minimal dark scheme. Central, so the rest of the code only
/// references the Theme.* colours.
/// </summary>
public static class Theme
{
    // Form.Opacity applies to the window as a whole, every colour keeps its full alpha.
    public const double WindowOpacity = 0.88;

    /// <summary>
    /// Falls back to Consolas when JetBrains Mono is not installed.
    /// </summary>
    public static Font MonoFont(float size = 9f) => SafeFont("JetBrains Mono", size);
    /// <summary>
    /// If Segoe UI is missing, this also falls back to Consolas, a monospaced font.
    /// </summary>
    public static Font UiFont(float size = 9f) => SafeFont("Segoe UI", size);

    // System.Drawing.Font silently falls back to a substitute font when the installed
    // set doesn't include the requested family — JetBrains Mono isn't part of Windows's standard set.
    // Checks the actual face name against the request and falls back to Consolas otherwise.
    private static Font SafeFont(string name, float size)
    {
        var font = new Font(name, size, GraphicsUnit.Point);
        // Font.Name reports the family actually used after substitution, so a mismatch means the
        // request was not met.
        if (font.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            return font;
        // The substituted font is disposed before the fallback is created, so no GDI handle leaks.
        font.Dispose();
        return new Font("Consolas", size, GraphicsUnit.Point);
    }

    // Blue industrial-minimal scheme.
    // Log-viewer colours provide contrast against the window frame.
    public static readonly Color FormBack = Color.FromArgb(0x09, 0x14, 0x28);
    /// <summary>
    /// Darker than FormBack, so the log area stands out from the window. RowAlt equals FormBack for
    /// the striped rows.
    /// </summary>
    public static readonly Color LogBack = Color.FromArgb(0x05, 0x0D, 0x1F);
    public static readonly Color RowAlt = Color.FromArgb(0x09, 0x14, 0x28);
    public static readonly Color RowHover = Color.FromArgb(0x0D, 0x1E, 0x3A);
    public static readonly Color Border = Color.FromArgb(0x12, 0x29, 0x4F);
    public static readonly Color CyanBorder = Color.FromArgb(0x0B, 0x3F, 0x5D);
    public static readonly Color DetailBack = Color.FromArgb(0x0D, 0x1E, 0x3A);
    public static readonly Color Text = Color.FromArgb(0xF0, 0xF4, 0xFF);
    public static readonly Color TextMuted = Color.FromArgb(0x88, 0x99, 0xBB);
    public static readonly Color ChromeBack = Color.FromArgb(0x05, 0x0D, 0x1F);
    public static readonly Color ControlBack = Color.FromArgb(0x09, 0x14, 0x28);
    public static readonly Color ControlHot = Color.FromArgb(0x0D, 0x1E, 0x3A);
    public static readonly Color Selection = Color.FromArgb(0x0D, 0x1E, 0x3A);
    public static readonly Color Accent = Color.FromArgb(0x00, 0xD4, 0xFF);
    public static readonly Color Cyan = Color.FromArgb(0x00, 0xD4, 0xFF);
    public static readonly Color Gold = Color.FromArgb(0xF0, 0xC0, 0x40);
    public static readonly Color Success = Color.FromArgb(0x00, 0xFF, 0xAA);
    public static readonly Color Warning = Color.FromArgb(0xF0, 0xC0, 0x40);
    public static readonly Color Danger = Color.FromArgb(0xFF, 0x55, 0x77);
}
