using BelteVio.Helpers;

namespace BelteVio.Services;

/// <summary>
/// The MCP tools for weather (Bright Sky) and regional news.
/// </summary>
public static class InfoTools
{
    public static IEnumerable<McpTool> Create(WetterService wetter, NachrichtenService nachrichten) =>
    [
        new("wetter", Loc.L("Wetter: Stundenwerte und Tagesminimum/-maximum der Temperatur", "Weather: hourly values and daily temperature min/max"),
            McpTool.Schema(["lat", "lon"], ("lat", "number", "latitude"), ("lon", "number", "longitude"), ("tage", "integer", "days ahead, default 1")),
            a => wetter.FetchWetterAsync(a.Num("lat"), a.Num("lon"), a.OptInt("tage", 1))),
        new("nachrichten", Loc.L("Regionale Nachrichten, neueste zuerst", "Regional news, newest first"),
            McpTool.Schema([], ("max_alter_stunden", "integer", "maximum age in hours, default 24"), ("quellen", "array", "filter words for the source URLs")),
            async a => AppTools.Json(await nachrichten.FetchAllAsync(a.OptInt("max_alter_stunden", 24), a.OptStrArray("quellen")))),
        new("nachrichten_quellen", Loc.L("Zustand der Nachrichtenquellen", "Health of the news sources"),
            McpTool.Schema([], ("max_alter_stunden", "integer", "age for the recent count, default 24")),
            async a => AppTools.Json(await nachrichten.HealthAsync(a.OptInt("max_alter_stunden", 24)))),
    ];
}
