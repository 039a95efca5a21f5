using System.Diagnostics;
using System.Text.Json;
using BelteVio.Helpers;

namespace BelteVio.Services;

/// <summary>
/// Starting URLs, programs and scripts (the MCP tools and the HTTP server's custom routes share
/// these), plus the MCP tools for OAuth clients and custom commands.
/// </summary>
public static class AppTools
{
    public const long ScriptMemoryLimit = 2L * 1024 * 1024 * 1024;
    public const int DefaultScriptTimeoutSeconds = 120;

    public static IEnumerable<McpTool> Create(OAuthService oauth, CustomCommandsService commands) =>
    [
        new("oauth_clients", Loc.L("Registrierte OAuth-Clients mit Sitzungen", "Registered OAuth clients with sessions"),
            McpTool.Schema([]), _ => Task.FromResult(Json(oauth.ListClients()))),
        new("oauth_revoke", Loc.L("OAuth-Client und seine Tokens widerrufen (* = alle)", "Revoke an OAuth client and its tokens (* = all)"),
            McpTool.Schema(["client_id"], ("client_id", "string", "client id, * for all")),
            a => Task.FromResult(Json(new { removed = oauth.Revoke(a.Str("client_id")) }))),
        new("custom_commands", Loc.L("Eigene HTTP-Routen auflisten", "List the custom HTTP routes"),
            McpTool.Schema([]), _ => Task.FromResult(Json(commands.GetAll()))),
        new("custom_command_remove", Loc.L("Eigene HTTP-Route entfernen", "Remove a custom HTTP route"),
            McpTool.Schema(["route"], ("route", "string", "route without leading slash")),
            a => Task.FromResult(Json(new { removed = commands.Remove(a.Str("route").TrimStart('/')) }))),
        new("app_start_url", Loc.L("URL mit dem Standardprogramm öffnen", "Open a URL with the default program"),
            McpTool.Schema(["url"], ("url", "string", "http(s) URL")),
            a => Task.FromResult(StartUrl(a.Str("url")))),
        new("app_start_exe", Loc.L("Programm eingeschränkt starten", "Start a program restricted"),
            McpTool.Schema(["path"], ("path", "string", "program path"), ("arguments", "string", "command line arguments"), ("working_dir", "string", "working directory")),
            a => Task.FromResult(StartExe(a.Str("path"), a.OptStr("arguments"), a.OptStr("working_dir")))),
        new("run_script", Loc.L("Skript (ps1, bat, cmd, vbs, py) eingeschränkt ausführen", "Run a script (ps1, bat, cmd, vbs, py) restricted"),
            McpTool.Schema(["path"], ("path", "string", "script path"), ("timeout_seconds", "integer", "default 120")),
            a => Task.Run(() => RunScript(a.Str("path"), a.OptInt("timeout_seconds", DefaultScriptTimeoutSeconds)))),
    ];

    public static string Json(object value) => JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true });

    public static string StartUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new InvalidOperationException(Loc.L("Keine http(s)-URL: ", "Not an http(s) URL: ") + url);
        using var _ = Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        return Loc.L("Geöffnet: ", "Opened: ") + uri.AbsoluteUri;
    }

    public static string StartExe(string path, string? arguments, string? workingDir)
    {
        var commandLine = "\"" + path + "\"" + (string.IsNullOrWhiteSpace(arguments) ? "" : " " + arguments);
        var pid = Restricted(() => RestrictedProcess.Launch(commandLine, workingDir ?? Path.GetDirectoryName(Path.GetFullPath(path)) ?? ""));
        return Json(new { pid });
    }

    public static string RunScript(string path, int timeoutSeconds)
    {
        var quoted = "\"" + path + "\"";
        var commandLine = Path.GetExtension(path).TrimStart('.').ToLowerInvariant() switch
        {
            "ps1" => "powershell.exe -NoProfile -ExecutionPolicy Bypass -File " + quoted,
            "bat" or "cmd" => "cmd.exe /c " + quoted,
            "vbs" => "cscript //nologo " + quoted,
            "py" => "python " + quoted,
            _ => throw new InvalidOperationException(Loc.L("Kein Skript (ps1, bat, cmd, vbs, py): ", "Not a script (ps1, bat, cmd, vbs, py): ") + path),
        };
        var result = Restricted(() => RestrictedProcess.Run(commandLine, Path.GetDirectoryName(Path.GetFullPath(path)) ?? "", null, ScriptMemoryLimit,
            TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds, 1, 3600))));
        return Json(new { exit_code = result.ExitCode, timed_out = result.TimedOut });
    }

    /// <summary>RestrictedProcess needs kernel32 and advapi32; elsewhere this says so instead of a bare loader error.</summary>
    private static T Restricted<T>(Func<T> start)
    {
        try { return start(); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            throw new PlatformNotSupportedException(Loc.L("Eingeschränkter Prozessstart braucht Windows (kernel32/advapi32): ",
                "Restricted process start needs Windows (kernel32/advapi32): ") + ex.Message, ex);
        }
    }
}
