using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using BelteVio.Helpers;

namespace BelteVio.Services;

/// <summary>
/// The HTTP server of the custom commands (HttpEnabled): GET or POST /&lt;route&gt; with HttpToken runs
/// the stored command through the same handlers as the MCP tools.
/// </summary>
public sealed class HttpCommandServer : IDisposable
{
    private readonly AppConfig _config;
    private readonly LogService _log;
    private readonly CustomCommandsService _commands;
    private HttpListener? _listener;

    public HttpCommandServer(AppConfig config, LogService log, CustomCommandsService commands)
    {
        _config = config; _log = log; _commands = commands;
    }

    public bool Start()
    {
        _listener = McpServer.Listen(_config.HttpPort, _config.AllowRemote, _log, "HTTP");
        if (_listener == null) return false;
        _ = McpServer.AcceptLoopAsync(_listener, HandleAsync, _log);
        _log.Info($"[HTTP] http://localhost:{_config.HttpPort}/");
        return true;
    }

    private Task HandleAsync(HttpListenerContext ctx)
    {
        var header = ctx.Request.Headers["Authorization"] ?? "";
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : ctx.Request.QueryString["token"] ?? "";
        if (!TokenMatches(token))
        {
            _log.Warn("[HTTP] 401 " + RequestLog.ClientIp(ctx));
            ErrorPageService.Write(ctx.Response, 401);
            ctx.Response.Close();
            return Task.CompletedTask;
        }
        var route = Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath.Trim('/'));
        var command = ctx.Request.HttpMethod is "GET" or "POST" ? _commands.FindByRoute(route) : null;
        if (command == null)
        {
            ErrorPageService.Write(ctx.Response, 404);
            ctx.Response.Close();
            return Task.CompletedTask;
        }
        _log.Info($"[HTTP] /{command.Route} → {command.Type} {command.Target}");
        try
        {
            var message = command.Type switch
            {
                "app_start_url" => AppTools.StartUrl(command.Target),
                "app_start_exe" => AppTools.StartExe(command.Target, null, null),
                "run_script" => AppTools.RunScript(command.Target, AppTools.DefaultScriptTimeoutSeconds),
                _ => throw new InvalidOperationException(Loc.L("Unbekannter Typ: ", "Unknown type: ") + command.Type),
            };
            McpServer.WriteJson(ctx, 200, new JsonObject { ["ok"] = true, ["message"] = message });
        }
        catch (Exception ex)
        {
            _log.Warn($"[HTTP] /{command.Route}: {ex.Message}");
            McpServer.WriteJson(ctx, 500, new JsonObject { ["ok"] = false, ["message"] = ex.Message });
        }
        return Task.CompletedTask;
    }

    /// <summary>Constant-time comparison; an empty HttpToken refuses everything.</summary>
    private bool TokenMatches(string presented)
    {
        var expected = Encoding.UTF8.GetBytes(_config.HttpToken);
        var actual = Encoding.UTF8.GetBytes(presented);
        return expected.Length > 0 && expected.Length == actual.Length && CryptographicOperations.FixedTimeEquals(expected, actual);
    }

    public void Dispose()
    {
        try { _listener?.Close(); } catch (Exception ex) { Swallow.Log(ex); }
    }
}
