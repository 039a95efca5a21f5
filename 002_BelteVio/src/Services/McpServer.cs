using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BelteVio.Helpers;

namespace BelteVio.Services;

/// <summary>
/// One MCP tool: its name, description, JSON schema and handler. The handler's text is the result;
/// an exception's message comes back as the tool's error (a McpParamsException as invalid params).
/// </summary>
public sealed record McpTool(string Name, string Description, JsonObject InputSchema, Func<JsonElement, Task<string>> Handler)
{
    /// <summary>Schema of an object with the given properties, (name, JSON type, description).</summary>
    public static JsonObject Schema(string[] required, params (string Name, string Type, string Description)[] properties)
    {
        var props = new JsonObject();
        foreach (var (name, type, description) in properties)
            props[name] = new JsonObject { ["type"] = type, ["description"] = description };
        return new JsonObject
        {
            ["type"] = "object",
            ["properties"] = props,
            ["required"] = new JsonArray(required.Select(r => (JsonNode)JsonValue.Create(r)!).ToArray()),
        };
    }
}

/// <summary>A tool's arguments do not fit its schema: answered as JSON-RPC invalid params (-32602).</summary>
public sealed class McpParamsException(string message) : Exception(message);

/// <summary>Reads tool arguments; a missing or mistyped one throws McpParamsException.</summary>
public static class McpArgs
{
    public static string Str(this JsonElement a, string name)
        => a.OptStr(name) is { Length: > 0 } s ? s : throw new McpParamsException(Loc.L("Argument fehlt: ", "Missing argument: ") + name);

    public static string? OptStr(this JsonElement a, string name)
        => Get(a, name) is { } v ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()) : null;

    public static double Num(this JsonElement a, string name)
        => Get(a, name) is { ValueKind: JsonValueKind.Number } v ? v.GetDouble()
            : throw new McpParamsException(Loc.L("Zahl erwartet: ", "Number expected: ") + name);

    public static int OptInt(this JsonElement a, string name, int def)
        => Get(a, name) is { } v ? (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i
            : throw new McpParamsException(Loc.L("Ganzzahl erwartet: ", "Integer expected: ") + name)) : def;

    public static bool OptBool(this JsonElement a, string name, bool def)
        => Get(a, name) is { } v ? v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new McpParamsException(Loc.L("true/false erwartet: ", "true/false expected: ") + name),
        } : def;

    public static string[] OptStrArray(this JsonElement a, string name)
        => Get(a, name) is { ValueKind: JsonValueKind.Array } v ? v.EnumerateArray().Select(x => x.ToString()).ToArray() : [];

    private static JsonElement? Get(JsonElement a, string name)
        => a.ValueKind == JsonValueKind.Object && a.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? v : null;
}

/// <summary>
/// MCP over HTTP on McpPort at /mcp: JSON-RPC by POST, the notification stream by GET (server-sent
/// events). Every request passes OAuthService first; /mcp needs a bearer token known to TokenAuth
/// or OAuthService.
/// </summary>
public sealed class McpServer : IDisposable
{
    private const string FallbackProtocol = "2025-06-18";
    private const int MaxBody = 4 * 1024 * 1024;
    private static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(15);

    private readonly AppConfig _config;
    private readonly LogService _log;
    private readonly TokenAuth _auth;
    private readonly OAuthService _oauth;
    private readonly NotifyStreamHub _hub;
    private readonly UsageQuota _quota;
    private readonly LicenseService _license;
    private readonly Dictionary<string, McpTool> _tools;
    private readonly CancellationTokenSource _stop = new();
    private HttpListener? _listener;

    public McpServer(AppConfig config, LogService log, TokenAuth auth, OAuthService oauth, NotifyStreamHub hub,
        UsageQuota quota, LicenseService license, IEnumerable<McpTool> tools)
    {
        _config = config; _log = log; _auth = auth; _oauth = oauth; _hub = hub; _quota = quota; _license = license;
        _tools = tools.ToDictionary(t => t.Name, StringComparer.Ordinal);
    }

    /// <summary>Starts listening; false when the port is taken or access is refused.</summary>
    public bool Start()
    {
        _listener = Listen(_config.McpPort, _config.AllowRemote, _log, "MCP");
        if (_listener == null) return false;
        _log.NewLogEntry += Broadcast;
        _ = AcceptLoopAsync(_listener, HandleAsync, _log);
        _log.Info($"[MCP] {_config.McpUrl} ({_tools.Count} Tools)");
        return true;
    }

    /// <summary>HttpListener on localhost only (all a non-elevated Windows account may register), or on all addresses with AllowRemote; null when it cannot start.</summary>
    internal static HttpListener? Listen(int port, bool allowRemote, LogService log, string name)
    {
        var listener = new HttpListener();
        if (allowRemote) listener.Prefixes.Add($"http://+:{port}/");
        else listener.Prefixes.Add($"http://localhost:{port}/");
        try
        {
            listener.Start();
            return listener;
        }
        catch (Exception ex) when (ex is HttpListenerException or SocketException or UnauthorizedAccessException)
        {
            log.Error(Loc.L($"[{name}] Port {port} nicht verfügbar: ", $"[{name}] Port {port} not available: ") + ex.Message);
            listener.Close();
            return null;
        }
    }

    internal static async Task AcceptLoopAsync(HttpListener listener, Func<HttpListenerContext, Task> handle, LogService log)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(async () =>
            {
                try { await handle(ctx).ConfigureAwait(false); }
                catch (Exception ex)
                {
                    log.Warn("[HTTP] " + ctx.Request.Url?.AbsolutePath + ": " + ex.Message);
                    try { ctx.Response.Abort(); } catch (Exception inner) { Swallow.Log(inner); }
                }
            });
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        if (await _oauth.TryHandleAsync(ctx).ConfigureAwait(false)) return;
        if (ctx.Request.Url!.AbsolutePath.TrimEnd('/') != "/mcp")
        {
            ErrorPageService.Write(ctx.Response, 404);
            ctx.Response.Close();
            return;
        }
        var header = ctx.Request.Headers["Authorization"] ?? "";
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
        var caller = _auth.Match(token) ?? _oauth.Match(token);
        if (caller == null)
        {
            ctx.Response.AddHeader("WWW-Authenticate", _oauth.Enabled ? $"Bearer resource_metadata=\"{_oauth.ResourceMetadataUrl}\"" : "Bearer");
            WriteJson(ctx, 401, new JsonObject { ["error"] = "unauthorized", ["error_description"] = Loc.L("Bearer-Token fehlt oder ist ungültig", "Bearer token missing or invalid") });
            return;
        }
        if (ctx.Request.HttpMethod == "GET" && (ctx.Request.Headers["Accept"] ?? "").Contains("text/event-stream"))
        {
            await StreamAsync(ctx).ConfigureAwait(false);
            return;
        }
        if (ctx.Request.HttpMethod != "POST")
        {
            ctx.Response.AddHeader("Allow", "GET, POST");
            ErrorPageService.Write(ctx.Response, 405);
            ctx.Response.Close();
            return;
        }
        var reply = await RpcAsync(await ReadBodyAsync(ctx).ConfigureAwait(false), caller).ConfigureAwait(false);
        if (reply == null)
        {
            ctx.Response.StatusCode = 202;
            ctx.Response.Close();
            return;
        }
        WriteJson(ctx, 200, reply);
    }

    private static async Task<string> ReadBodyAsync(HttpListenerContext ctx)
    {
        // At most MaxBody characters; a longer body is cut and then fails to parse.
        using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        var body = new StringBuilder();
        var buffer = new char[8192];
        int n;
        while (body.Length < MaxBody && (n = await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0) body.Append(buffer, 0, n);
        return body.ToString();
    }

    /// <summary>Answers one JSON-RPC message; null for a notification (no id).</summary>
    internal async Task<JsonObject?> RpcAsync(string body, string caller)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(body); }
        catch (JsonException) { return Error(null, -32700, "Parse error"); }
        using (doc)
        {
            var msg = doc.RootElement;
            if (msg.ValueKind != JsonValueKind.Object || !msg.TryGetProperty("method", out var m) || m.ValueKind != JsonValueKind.String)
                return Error(msg.ValueKind == JsonValueKind.Object && msg.TryGetProperty("id", out var bad) ? JsonNode.Parse(bad.GetRawText()) : null, -32600, "Invalid Request");
            if (!msg.TryGetProperty("id", out var idElement)) return null;
            var id = JsonNode.Parse(idElement.GetRawText());
            var p = msg.TryGetProperty("params", out var pe) ? pe : default;
            switch (m.GetString())
            {
                case "initialize":
                    return Result(id, new JsonObject
                    {
                        ["protocolVersion"] = p.ValueKind == JsonValueKind.Object ? p.OptStr("protocolVersion") ?? FallbackProtocol : FallbackProtocol,
                        ["capabilities"] = new JsonObject { ["tools"] = new JsonObject(), ["logging"] = new JsonObject() },
                        ["serverInfo"] = new JsonObject { ["name"] = "BelteVio", ["version"] = typeof(McpServer).Assembly.GetName().Version!.ToString() },
                    });
                case "ping":
                    return Result(id, new JsonObject());
                case "tools/list":
                    return Result(id, new JsonObject
                    {
                        ["tools"] = new JsonArray(_tools.Values.Select(t => (JsonNode)new JsonObject
                        {
                            ["name"] = t.Name,
                            ["description"] = t.Description,
                            ["inputSchema"] = t.InputSchema.DeepClone(),
                        }).ToArray()),
                    });
                case "tools/call":
                    if (p.ValueKind != JsonValueKind.Object || p.OptStr("name") is not { } name || !_tools.TryGetValue(name, out var tool))
                        return Error(id, -32602, Loc.L("Unbekanntes oder fehlendes Tool", "Unknown or missing tool"));
                    var args = p.TryGetProperty("arguments", out var a) ? a : default;
                    if (args.ValueKind is not (JsonValueKind.Object or JsonValueKind.Undefined or JsonValueKind.Null))
                        return Error(id, -32602, Loc.L("arguments muss ein Objekt sein", "arguments must be an object"));
                    return await CallAsync(id, tool, args, caller).ConfigureAwait(false);
                default:
                    return Error(id, -32601, "Method not found: " + m.GetString());
            }
        }
    }

    private async Task<JsonObject> CallAsync(JsonNode? id, McpTool tool, JsonElement args, string caller)
    {
        // The usage gate: only a verified subscription passes the monthly limit.
        if (!_quota.TryConsume(_license.IsUnlimited) &&
            !(await _license.TryRenewAsync().ConfigureAwait(false) && _quota.TryConsume(true)))
        {
            _log.Warn($"[MCP] {caller}: {tool.Name} " + Loc.L("abgelehnt (Monatslimit)", "refused (monthly limit)"));
            return ToolResult(id, Loc.L(
                $"Monatslimit von {UsageQuota.MonthlyLimit} Tool-Aufrufen erreicht. Unbegrenzt mit Abo ({LicenseService.PriceText}/Monat): {LicenseService.SubscribeUrl}",
                $"Monthly limit of {UsageQuota.MonthlyLimit} tool calls reached. Unlimited with a subscription ({LicenseService.PriceText}/month): {LicenseService.SubscribeUrl}"), true);
        }
        _log.Info($"[MCP] {caller}: {tool.Name}");
        try
        {
            return ToolResult(id, await tool.Handler(args).ConfigureAwait(false), false);
        }
        catch (McpParamsException ex)
        {
            return Error(id, -32602, ex.Message);
        }
        catch (Exception ex)
        {
            _log.Warn($"[MCP] {tool.Name}: {ex.Message}");
            return ToolResult(id, ex.Message, true);
        }
    }

    private async Task StreamAsync(HttpListenerContext ctx)
    {
        using var client = _hub.Register(_stop.Token);
        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = "text/event-stream";
        ctx.Response.Headers["Cache-Control"] = "no-cache";
        ctx.Response.SendChunked = true;
        try
        {
            await NotifyStreamPump.RunAsync(client, ctx.Response.OutputStream, KeepAlive).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or HttpListenerException or OperationCanceledException or ObjectDisposedException)
        {
            Swallow.Log(ex);
        }
        try { ctx.Response.Close(); } catch (Exception ex) { Swallow.Log(ex); }
    }

    /// <summary>Every log entry goes to the stream's subscribers as notifications/message.</summary>
    private void Broadcast(LogEntry entry)
    {
        if (_hub.ClientCount == 0) return;
        var level = entry.Level switch
        {
            LogLevel.Debug => "debug",
            LogLevel.Warn => "warning",
            LogLevel.Error => "error",
            LogLevel.Success => "notice",
            _ => "info",
        };
        var note = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["method"] = "notifications/message",
            ["params"] = new JsonObject { ["level"] = level, ["logger"] = entry.Source, ["data"] = entry.Message },
        };
        _hub.Broadcast("data: " + note.ToJsonString() + "\n\n");
    }

    private static JsonObject Result(JsonNode? id, JsonNode result)
        => new() { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };

    private static JsonObject ToolResult(JsonNode? id, string text, bool isError)
        => Result(id, new JsonObject
        {
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
            ["isError"] = isError,
        });

    private static JsonObject Error(JsonNode? id, int code, string message)
        => new() { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

    internal static void WriteJson(HttpListenerContext ctx, int status, JsonNode body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    public void Dispose()
    {
        _log.NewLogEntry -= Broadcast;
        _stop.Cancel();
        _hub.CancelAll();
        try { _listener?.Close(); } catch (Exception ex) { Swallow.Log(ex); }
    }
}
