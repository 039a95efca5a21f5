using System.Text.Json;

namespace BelteVio.Helpers;

public static class JsonHelper
{
    /// <summary>Escapes a string for use between the quotes of a JSON string literal.</summary>
    public static string EscapeJson(string value)
    {
        var quoted = JsonSerializer.Serialize(value ?? "");
        return quoted.Substring(1, quoted.Length - 2);
    }
}
