using BelteVio.Helpers;
using BelteVio.Services;

namespace BelteVio.UI;

/// <summary>
/// Status caption for both server endpoints: form title, button label and
/// tray tooltip read the same, "HTTP :3000 | MCP :3010" or "HTTP off | MCP :3010".
/// </summary>
public static class ServerCaption
{
    /// <summary>
    /// Returns the HTTP endpoint text, or a localised "off" when HTTP is disabled. Port formatting
    /// follows the current culture.
    /// </summary>
    public static string Http(AppConfig config) => config.HttpEnabled
        ? $"HTTP :{config.HttpPort}"
        : Loc.L("HTTP aus", "HTTP off");

    /// <summary>
    /// MCP has no enabled flag here, so its port is always shown.
    /// </summary>
    public static string Mcp(AppConfig config) => $"MCP :{config.McpPort}";

    /// <summary>An em dash separates the application name from the endpoints, a bar separates both endpoints.</summary>
    public static string Title(AppConfig config) => $"elroMex — {Http(config)} | {Mcp(config)}";
}
