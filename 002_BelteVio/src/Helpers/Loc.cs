using System.Globalization;

namespace BelteVio.Helpers;

/// <summary>
/// Picks between German and English text by the current UI culture; any language other than German
/// gets English. <see cref="Configure"/> can fix the language instead ("de" or "en"; "auto" keeps
/// the culture rule).
/// </summary>
internal static class Loc
{
    private static string? _fixed;

    public static void Configure(string language)
    {
        var lang = (language ?? "").Trim().ToLowerInvariant();
        _fixed = lang is "de" or "en" ? lang : null;
    }

    /// <summary>"de" or "en", as the texts are chosen.</summary>
    public static string Code => L("de", "en");

    public static string L(string de, string en)
    {
        return (_fixed ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) == "de" ? de : en;
    }
}
