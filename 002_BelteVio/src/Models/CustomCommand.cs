namespace BelteVio.Models;

/// <summary>
/// A route of the HTTP server with what it starts; stored as JSON in custom_commands.json.
/// Type is "app_start_url", "app_start_exe" or "run_script"; Target is the URL, program or script.
/// </summary>
public class CustomCommand
{
    public string Route { get; set; } = "";
    public string Type { get; set; } = "";
    public string Target { get; set; } = "";
    public string Label { get; set; } = "";
    public string Category { get; set; } = "custom";
}
