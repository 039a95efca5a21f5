/*
 * Supplies PDFsharp with font files found through the Windows font registry key. ResolveTypeface
 * maps an alias to a family, finds a registry entry for the style and returns the file path as the
 * face name, which GetFont later reads back as bytes. Ensure installs one shared instance once per
 * process.
 */
using PdfSharp.Fonts;
using System.IO;
using System.Collections.Generic;
using Microsoft.Win32;
using System;

namespace BelteVio.Helpers

{
    /// <summary>PDFSharp font resolver that loads TrueType files from the Windows
    /// font folder. Logical names ("Arial Bold", Times New Roman, ...) resolve
    /// through the registry instead of a hardcoded path, so it follows the
    /// system instead of failing on customized Windows versions.</summary>
    public sealed class WinFontResolver : IFontResolver
    {
        private static readonly string FontDir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        /// <summary>
        /// PDF standard names and their short forms map to installed families, compared ignoring
        /// case; unlisted names pass through unchanged.
        /// </summary>
        private static readonly Dictionary<string, string> Alias = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Helvetica"] = "Arial",
            ["Helv"] = "Arial",
            ["Courier"] = "Courier New",
            ["Cour"] = "Courier New",
            ["Times"] = "Times New Roman",
            ["TimesRoman"] = "Times New Roman",
            ["TiRo"] = "Times New Roman",
            ["ZapfDingbats"] = "Wingdings",
            ["ZaDb"] = "Wingdings",
            ["Symbol"] = "Symbol",
        };
        private static readonly object Lock = new();
        private static bool _set;

        /// <summary>
        /// An already set resolver is kept; _set makes every later call return at once, even if
        /// that resolver is of another type.
        /// </summary>
        public static void Ensure()
        {
            lock (Lock)
            {
                if (_set) return;
                if (GlobalFontSettings.FontResolver == null)
                    GlobalFontSettings.FontResolver = new WinFontResolver();
                _set = true;
            }
        }

        /// <summary>
        /// Machine-wide entries are searched before per-user ones.
        /// </summary>
        private static string? FindFile(string family, bool bold, bool italic)
            => FindFile(Registry.LocalMachine, family, bold, italic)
               ?? FindFile(Registry.CurrentUser, family, bold, italic);

        private static string? FindFile(RegistryKey hive, string family, bool bold, bool italic)
        {
            using var k = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts");
            if (k == null) return null;
            // Example: Arial bold italic tries "Arial Bold Italic (TrueType)" first, then "Arial
            // (TrueType)", so a missing style falls back to the regular file.
            string suffix = bold && italic ? " Bold Italic" : bold ? " Bold" : italic ? " Italic" : "";
            foreach (var name in new[] { family + suffix + " (TrueType)", family + " (TrueType)" })
                if (k.GetValue(name) is string file)
                {
                    // Bare file names are joined with the Fonts folder, and a listed file that no
                    // longer exists is skipped.
                    string path = Path.IsPathRooted(file) ? file : Path.Combine(FontDir, file);
                    if (File.Exists(path)) return path;
                }
            return null;
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            string resolved = Alias.TryGetValue(familyName, out var real) ? real : familyName;
            string? file = FindFile(resolved, isBold, isItalic) // requested family and style first
                ?? FindFile("Arial", isBold, isItalic)          // Arial in the same style
                ?? FindFile("Arial", false, false);             // plain Arial as a last fallback
            if (file == null) throw new InvalidOperationException(Loc.L(
                $"Keine passende Schriftart gefunden: '{familyName}' und der Ersatz 'Arial' fehlen. Schriftart in den Windows-Einstellungen installieren.",
                $"No suitable font found: '{familyName}' and the fallback 'Arial' are missing. Install the font in Windows Settings."));
            return new FontResolverInfo(file);
        }

        /// <summary>
        /// faceName is the path that ResolveTypeface put into FontResolverInfo; null is returned if
        /// that file has since vanished.
        /// </summary>
        public byte[]? GetFont(string faceName) => File.Exists(faceName) ? File.ReadAllBytes(faceName) : null;
    }
}
