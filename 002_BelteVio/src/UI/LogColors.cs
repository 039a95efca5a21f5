using BelteVio.Services;

namespace BelteVio.UI;

/// <summary>
/// Colours of the log rows: level text and accent, row tint, source badges.
/// All of them derive from <see cref="Theme"/>.
/// </summary>
public static class LogColors
{
    /// <summary>
    /// Badge colours for sources. The order is fixed, because a source's colour is picked by
    /// index from a hash of its name.
    /// </summary>
    private static readonly Color[] SourcePalette =
    [
        Theme.Cyan,
        Theme.Gold,
        Theme.Success,
        Blend(Theme.Cyan, Theme.Text, 0.5),
        Blend(Theme.Danger, Theme.Gold, 0.5),
        Blend(Theme.Cyan, Theme.Success, 0.5),
        Blend(Theme.Danger, Theme.Text, 0.55),
        Blend(Theme.Gold, Theme.Text, 0.5),
    ];

    /// <summary>
    /// Mixes two colours. amountOfA is the share of <paramref name="a"/>: 1.0 gives a, 0.0 gives
    /// b, 0.15 gives a light tint of a over b. Alpha is taken from b.
    /// </summary>
    public static Color Blend(Color a, Color b, double amountOfA)
    {
        var t = Math.Max(0.0, Math.Min(1.0, amountOfA));
        int Mix(int x, int y) => (int)Math.Round(x * t + y * (1 - t));
        return Color.FromArgb(b.A, Mix(a.R, b.R), Mix(a.G, b.G), Mix(a.B, b.B));
    }

    /// <summary>
    /// Row background for a level: warnings and errors get a faint tint over
    /// <paramref name="baseBack"/>, every other level keeps it unchanged.
    /// </summary>
    public static Color RowBackground(LogLevel level, Color baseBack) => level switch
    {
        LogLevel.Error => Blend(Theme.Danger, baseBack, 0.08),
        LogLevel.Warn => Blend(Theme.Warning, baseBack, 0.05),
        _ => baseBack,
    };

    /// <summary>Text colour of the level tag.</summary>
    public static Color LevelColor(LogLevel level) => level switch
    {
        LogLevel.Debug => Theme.TextMuted,
        LogLevel.Info => Theme.Cyan,
        LogLevel.Warn => Theme.Warning,
        LogLevel.Error => Theme.Danger,
        LogLevel.Success => Theme.Success,
        _ => Theme.Text,
    };

    /// <summary>
    /// Colour of the accent strip at the row's left edge; debug and info are toned down so
    /// warnings and errors stand out.
    /// </summary>
    public static Color LevelAccent(LogLevel level) => level switch
    {
        LogLevel.Debug => Theme.Border,
        LogLevel.Info => Blend(Theme.Cyan, Theme.LogBack, 0.45),
        _ => LevelColor(level),
    };

    /// <summary>
    /// One colour per source name, the same in every run: FNV-1a over the upper-cased name
    /// instead of string.GetHashCode, which is randomised per process on newer runtimes.
    /// </summary>
    public static Color SourceColor(string source)
    {
        unchecked
        {
            var hash = 2166136261u;
            foreach (var ch in source.ToUpperInvariant())
            {
                hash ^= ch;
                hash *= 16777619u;
            }
            return SourcePalette[hash % (uint)SourcePalette.Length];
        }
    }
}
