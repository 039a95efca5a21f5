/*
 * Exercises the MCP server end to end: bearer-token checks and JSON-RPC over HTTP, error codes
 * from direct RPC calls, the monthly usage gate, the log event stream and its pump, and the OAuth
 * register, authorize, token and revoke flow. It also covers the custom-command and start tools
 * and the separate HTTP command server. Start builds a harness whose .env points both the server
 * and the OAuth issuer at a free local port, so each HTTP test has its own listener. Tests without
 * HTTP call Server.RpcAsync or the harness's CallAsync directly. The shared HttpClient doesn't
 * follow redirects, so the 302 from /authorize and its Location stay readable.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelteVio.Models;
using BelteVio.Services;

namespace BelteVio.Tests;

/// <summary>The MCP server over HTTP with the tools of Program's first set, OAuth and the HTTP server.</summary>
public class McpServerTests
{
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false });

    /// <summary>
    /// A test may pass its own CustomCommandsService, and extra lines are appended to the .env
    /// text.
    /// </summary>
    private static (McpHarness Mcp, string Url) Start(CustomCommandsService? commands = null, string extra = "")
    {
        var port = McpHarness.FreePort();
        var env = $"McpToken=test-token\nMcpPort={port}\nOAuthIssuer=http://localhost:{port}\n{extra}";
        var mcp = new McpHarness(h => AppTools.Create(h.OAuth, commands ?? new CustomCommandsService(McpHarness.Log)), env);
        // The server must be listening before the URL is handed to the test.
        Assert.True(mcp.Server.Start());
        return (mcp, $"http://localhost:{port}");
    }

    private static async Task<HttpResponseMessage> PostAsync(string url, string? token, string body)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        // A null token sends no Authorization header at all.
        if (token != null) req.Headers.Authorization = new("Bearer", token);
        return await Http.SendAsync(req);
    }

    [Fact]
    public async Task Mcp_AuthThenProtocol()
    {
        // Only the SHA-256 hex hash of the second token goes into the config, and the server must
        // still accept the plain token that hashes to it.
        var other = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("laptop-token")));
        var (mcp, url) = Start(extra: $"LaptopTokenHash={other}\n");
        using var _ = mcp;
        const string init = """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-03-26"}}""";
        // Both a missing and a wrong token get 401 with a WWW-Authenticate header that carries
        // resource_metadata.
        foreach (var bad in new[] { null, "wrong" })
        {
            var refused = await PostAsync(url + "/mcp", bad, init);
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            Assert.Contains("resource_metadata=", refused.Headers.WwwAuthenticate.ToString());
        }
        // A valid token on any path other than /mcp gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await PostAsync(url + "/other", "test-token", init)).StatusCode);

        // The second token is accepted, and initialize echoes the requested protocol version.
        var reply = await (await PostAsync(url + "/mcp", "laptop-token", init)).Content.ReadAsStringAsync();
        Assert.Contains("\"protocolVersion\":\"2025-03-26\"", reply);
        var list = await (await PostAsync(url + "/mcp", "test-token", """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""")).Content.ReadAsStringAsync();
        Assert.Contains("\"run_script\"", list);
        var call = await (await PostAsync(url + "/mcp", "test-token", """{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"oauth_clients"}}""")).Content.ReadAsStringAsync();
        Assert.Contains("\"isError\":false", call);
        // A notification has no id, so no reply is due: the server answers 202 with an empty body.
        var note = await PostAsync(url + "/mcp", "test-token", """{"jsonrpc":"2.0","method":"notifications/initialized"}""");
        Assert.Equal(HttpStatusCode.Accepted, note.StatusCode);
        Assert.Equal("", await note.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// JSON-RPC codes: -32700 for unparsable text and -32601 for an unknown method. -32602 covers
    /// both an unknown tool name and a tool called without its required argument.
    /// </summary>
    [Theory]
    [InlineData("{bad", -32700)]
    [InlineData("""{"jsonrpc":"2.0","id":1,"method":"nope"}""", -32601)]
    [InlineData("""{"jsonrpc":"2.0","id":1,"method":"tools/call","params":{"name":"missing"}}""", -32602)]
    [InlineData("""{"jsonrpc":"2.0","id":1,"method":"tools/call","params":{"name":"oauth_revoke","arguments":{}}}""", -32602)]
    public async Task Rpc_Errors(string body, int code)
    {
        using var mcp = new McpHarness(h => AppTools.Create(h.OAuth, new CustomCommandsService(McpHarness.Log)));
        // Errors come back inside the reply node under "error", not as exceptions.
        var reply = await mcp.Server.RpcAsync(body, "test");
        Assert.Equal(code, (int)reply!["error"]!["code"]!);
    }

    [Fact]
    public async Task Gate_RefusesAtMonthlyLimitWithoutSubscription()
    {
        // The usage file is seeded at exactly MonthlyLimit for the current month, so the very
        // first call is already refused.
        using var mcp = new McpHarness([new McpTool("echo", "", McpTool.Schema([]), _ => Task.FromResult("ran"))], usedThisMonth: UsageQuota.MonthlyLimit);
        var (text, isError) = await mcp.CallAsync("echo");
        Assert.True(isError);
        Assert.Contains(UsageQuota.MonthlyLimit.ToString(), text);
        Assert.Contains(LicenseService.SubscribeUrl, text);

        // One below the limit, the call runs and is counted, which brings Used to MonthlyLimit
        // (N-1 plus 1 gives N), and the next call is refused.
        using var fresh = new McpHarness([new McpTool("echo", "", McpTool.Schema([]), _ => Task.FromResult("ran"))], usedThisMonth: UsageQuota.MonthlyLimit - 1);
        Assert.Equal(("ran", false), await fresh.CallAsync("echo"));
        Assert.Equal(UsageQuota.MonthlyLimit, fresh.Quota.Current.Used);
        Assert.True((await fresh.CallAsync("echo")).IsError);
    }

    [Fact]
    public async Task EventStream_CarriesTheLog()
    {
        var (mcp, url) = Start();
        using var _ = mcp;
        var req = new HttpRequestMessage(HttpMethod.Get, url + "/mcp");
        req.Headers.Authorization = new("Bearer", "test-token");
        // Asking for text/event-stream on GET /mcp opens the notification stream.
        req.Headers.Accept.ParseAdd("text/event-stream");
        // ResponseHeadersRead returns once the headers arrive; waiting for the whole body would
        // never finish on an open stream.
        using var response = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());
        // A unique marker picks this test's line out of whatever else the shared log broadcasts.
        var marker = "broadcast-" + Guid.NewGuid().ToString("N");
        McpHarness.Log.Info("[Test] " + marker);
        var read = Task.Run(async () =>
        {
            string? line;
            while ((line = await reader.ReadLineAsync()) != null)
                if (line.Contains(marker)) return line;
            return "";
        });
        // Waits at most 10 seconds for the marker line to arrive.
        Assert.True(await Task.WhenAny(read, Task.Delay(10000)) == read);
        // Each event line is "data: " followed by a JSON-RPC notification, and the prefix is cut
        // before parsing. The "[Test] " prefix of the log line shows up as the logger name.
        var frame = JsonDocument.Parse(read.Result["data: ".Length..]).RootElement;
        Assert.Equal("notifications/message", frame.GetProperty("method").GetString());
        Assert.Equal("Test", frame.GetProperty("params").GetProperty("logger").GetString());
    }

    /// <summary>A stream whose writes wait until the gate opens, like a client that stalls.</summary>
    private sealed class GatedStream : MemoryStream
    {
        public readonly TaskCompletionSource<bool> Gate = new();
        /// <summary>
        /// Every async write waits on Gate, so the pump blocks on its first frame until the test
        /// opens it. The lock keeps Text from reading the buffer in the middle of a write.
        /// </summary>
        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct)
        {
            await Gate.Task;
            lock (this) Write(buffer, offset, count);
        }
        public string Text { get { lock (this) return Encoding.UTF8.GetString(ToArray()); } }
    }

    [Fact]
    public async Task EventStream_KeepAliveDropsNoQueuedFrame()
    {
        var hub = new NotifyStreamHub();
        using var client = hub.Register();
        var stream = new GatedStream();
        // The pump takes f0 at once and stalls writing it; f1 to f64 then fill the outbox.
        hub.Broadcast("f0;");
        // A 10 ms keep-alive interval means many keep-alive ticks fall inside the 300 ms stall
        // while the outbox is full.
        var pump = NotifyStreamPump.RunAsync(client, stream, TimeSpan.FromMilliseconds(10));
        for (var i = 1; i <= 64; i++) hub.Broadcast($"f{i};");
        await Task.Delay(300);
        // Opening the gate releases the stuck write and then every queued frame.
        stream.Gate.SetResult(true);
        // Polls for up to about 5 seconds until the last frame has been written.
        for (var i = 0; i < 500 && !stream.Text.Contains("f64;"); i++) await Task.Delay(10);
        // Cancelling the client ends the pump, which surfaces as an OperationCanceledException.
        client.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => pump);
        // All 65 frames, f0 to f64, must be present, so no keep-alive may have pushed a queued
        // frame out.
        Assert.All(Enumerable.Range(0, 65), i => Assert.Contains($"f{i};", stream.Text));
    }

    [Fact]
    public async Task OAuth_RegisterAuthorizeTokenRevoke()
    {
        var (mcp, url) = Start();
        using var _ = mcp;
        // The authorization server metadata is served without a token.
        Assert.Contains("\"token_endpoint\"", await Http.GetStringAsync(url + "/.well-known/oauth-authorization-server"));
        var bad = await PostAsync(url + "/register", null, """{"redirect_uris":["http://example.org/cb"]}""");
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        var reg = JsonDocument.Parse(await (await PostAsync(url + "/register", null, """{"client_name":"t","redirect_uris":["http://127.0.0.1/cb"]}""")).Content.ReadAsStringAsync()).RootElement;
        var clientId = reg.GetProperty("client_id").GetString()!;
        var verifier = new string('v', 50);
        // The 50-character verifier is hashed with SHA-256 and base64url-encoded without padding,
        // giving the S256 challenge sent to /authorize.
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The consent form posts action=allow with the MCP token. A wrong token gets 401, and the
        // right one gets a 302 to the redirect URI with the code in its query.
        Task<HttpResponseMessage> Authorize(string token) => Http.PostAsync(url + "/authorize", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = clientId, ["redirect_uri"] = "http://127.0.0.1/cb", ["response_type"] = "code", ["state"] = "s",
            ["code_challenge"] = challenge, ["code_challenge_method"] = "S256", ["action"] = "allow", ["mcp_token"] = token,
        }));
        Assert.Equal(HttpStatusCode.Unauthorized, (await Authorize("wrong")).StatusCode);
        var ok = await Authorize("test-token");
        Assert.Equal(HttpStatusCode.Found, ok.StatusCode);
        var code = System.Web.HttpUtility.ParseQueryString(ok.Headers.Location!.Query)["code"]!;
        Task<HttpResponseMessage> Token(string v) => Http.PostAsync(url + "/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["code"] = code, ["client_id"] = clientId, ["code_verifier"] = v,
        }));
        // A verifier that doesn't hash to the challenge is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Token("x" + verifier)).StatusCode);
        // A new code is taken for the good exchange, so the test doesn't depend on the first code
        // after the failed attempt.
        code = System.Web.HttpUtility.ParseQueryString((await Authorize("test-token")).Headers.Location!.Query)["code"]!;
        var access = JsonDocument.Parse(await (await Token(verifier)).Content.ReadAsStringAsync()).RootElement.GetProperty("access_token").GetString()!;
        // The same code can't be exchanged a second time.
        Assert.Equal(HttpStatusCode.BadRequest, (await Token(verifier)).StatusCode);
        // After five wrong MCP tokens in a row, /authorize answers 429 even to the right token.
        for (var i = 0; i < 5; i++) await Authorize("wrong");
        Assert.Equal((HttpStatusCode)429, (await Authorize("test-token")).StatusCode);

        const string ping = """{"jsonrpc":"2.0","id":1,"method":"ping"}""";
        Assert.Equal(HttpStatusCode.OK, (await PostAsync(url + "/mcp", access, ping)).StatusCode);
        // The revoke reports 2 removed entries for this client. Afterwards the access token that
        // just worked gets 401.
        Assert.Contains("\"removed\": 2", (await mcp.CallAsync("oauth_revoke", new { client_id = clientId })).Text);
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(url + "/mcp", access, ping)).StatusCode);
    }

    [Fact]
    public async Task CustomCommandsAndStartTools()
    {
        var commands = new CustomCommandsService(McpHarness.Log);
        // The route is stored as "notes", and the remove tool given "/notes" still finds it, as
        // the FindByRoute check confirms.
        commands.AddOrUpdate(new CustomCommand { Route = "notes", Type = "app_start_url", Target = "https://example.org/" });
        using var mcp = new McpHarness(h => AppTools.Create(h.OAuth, commands));
        Assert.Contains("\"notes\"", (await mcp.CallAsync("custom_commands")).Text);
        Assert.Contains("true", (await mcp.CallAsync("custom_command_remove", new { route = "/notes" })).Text);
        Assert.Null(commands.FindByRoute("notes"));

        // Here (Mono on Linux) each start ends in its own failure path, reported as the tool's error.
        var url = await mcp.CallAsync("app_start_url", new { url = "file:///etc/passwd" });
        Assert.True(url.IsError);
        // A file: URL is turned down with a message naming http(s).
        Assert.Contains("http(s)", url.Text);
        var exe = await mcp.CallAsync("app_start_exe", new { path = "/bin/true" });
        Assert.True(exe.IsError);
        Assert.Contains("Windows", exe.Text);
        Assert.True((await mcp.CallAsync("run_script", new { path = "/tmp/x.txt" })).IsError);
    }

    [Fact]
    public async Task HttpServer_TokenRouteAndHandler()
    {
        var port = McpHarness.FreePort();
        var dir = McpHarness.TempDir();
        // The command server reads its own token, enable flag and port from a .env in a temp
        // folder.
        File.WriteAllText(Path.Combine(dir, ".env"), $"HttpToken=http-token\nHttpEnabled=true\nHttpPort={port}\n");
        var commands = new CustomCommandsService(McpHarness.Log);
        // The target notes.txt is never created, so running the command fails.
        commands.AddOrUpdate(new CustomCommand { Route = "notes", Type = "run_script", Target = Path.Combine(dir, "notes.txt") });
        using var server = new HttpCommandServer(new AppConfig(Path.Combine(dir, ".env")), McpHarness.Log, commands);
        Assert.True(server.Start());
        var url = $"http://localhost:{port}/";
        // No token and a wrong token in the query both get 401, and the right token on an unknown
        // route gets 404.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Http.GetAsync(url + "notes")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Http.GetAsync(url + "notes?token=wrong")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync(url + "unknown?token=http-token")).StatusCode);
        // The token also works as a Bearer header. The command runs and reports ok=false, with the
        // target's file name in the message.
        var run = await PostAsync(url + "notes", "http-token", "");
        var body = JsonDocument.Parse(await run.Content.ReadAsStringAsync()).RootElement;
        Assert.False(body.GetProperty("ok").GetBoolean());
        Assert.Contains("notes.txt", body.GetProperty("message").GetString());
    }
}
