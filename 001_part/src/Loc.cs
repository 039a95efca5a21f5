using System.Globalization;

/// <summary>
/// Picks between German and English text by the current UI culture; any language other than German
/// gets English.
/// </summary>
internal static class Loc
{
    public static string L(string de, string en)
    {
        return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? de : en;
    }
}
