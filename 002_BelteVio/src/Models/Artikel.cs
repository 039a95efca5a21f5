namespace BelteVio.Models;

/// <summary>One news item as the parsers of NachrichtenService read it from a source.</summary>
public class Artikel
{
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Url { get; set; } = "";
    public string ImageUrl { get; set; } = "";
    public string Source { get; set; } = "";
    public string Category { get; set; } = "";
    public string Region { get; set; } = "";
    public DateTimeOffset Published { get; set; }
}
