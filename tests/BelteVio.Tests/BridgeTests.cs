/*
 * Runs the built McpBridge.dll from the repository's 001_part folder through dotnet and checks its
 * stdout, stderr and exit code for given stdin. Bridge starts the process with a cleaned
 * environment, writes stdin as UTF-8 without BOM, closes it, and collects both output streams. The
 * forwarding test puts an HttpListener behind the bridge that answers according to the posted
 * body, so one run covers a normal reply, an empty reply, an HTTP error and a timeout. The other
 * tests cover refused connections, the order in which settings are taken, and argument errors.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace BelteVio.Tests;

/// <summary>The built bridge (001_part) as a child process against a local HTTP endpoint.</summary>
public class BridgeTests
{
    /// <summary>
    /// Points at the Debug build output, so the bridge project must be built before these tests
    /// run.
    /// </summary>
    private static readonly string Dll = Path.Combine(RepoRoot(), "001_part", "bin", "Debug", "net10.0", "McpBridge.dll");

    /// <summary>
    /// Walks upward from the test output directory until a folder containing 001_part is found.
    /// </summary>
    private static string RepoRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "001_part"))) dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'))!;
        return dir;
    }

    /// <summary>
    /// Runs the bridge with the given stdin; MCP_* come only from env, and XDG_CONFIG_HOME is an
    /// empty temp dir unless env sets it, so no tray app .env is found by accident.
    /// </summary>
    private static (int Code, string Out, string Err) Bridge(string stdin, Dictionary<string, string>? env, params string[] args)
    {
        // Each argument is wrapped in double quotes, so paths with spaces stay one argument.
        var psi = new ProcessStartInfo("dotnet", string.Join(" ", new[] { Dll }.Concat(args).Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
        // Removes inherited MCP_* and locale variables, so the shell running the tests cannot
        // change the bridge's settings or locale.
        foreach (var key in new[] { "MCP_URL", "MCP_TOKEN", "MCP_ENV_FILE", "MCP_TIMEOUT", "LANGUAGE", "LC_MESSAGES" }) psi.Environment.Remove(key);
        psi.Environment["LC_ALL"] = "C.UTF-8";
        psi.Environment["XDG_CONFIG_HOME"] = McpHarness.TempDir();
        // Applied last, so a test may also override XDG_CONFIG_HOME.
        foreach (var kv in env ?? new()) psi.Environment[kv.Key] = kv.Value;
        using var p = Process.Start(psi)!;
        // Both streams are read asynchronously before stdin is written, so a full pipe buffer on
        // either side cannot block the child and stall the test.
        var output = p.StandardOutput.ReadToEndAsync();
        var err = p.StandardError.ReadToEndAsync();
        // No BOM, since it would prefix the first JSON line.
        var bytes = new UTF8Encoding(false).GetBytes(stdin);
        p.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
        // Closing stdin gives the bridge end of input; every test here expects it to exit
        // afterwards.
        p.StandardInput.Close();
        // After 60 seconds the child is killed and its stderr becomes the exception message.
        if (!p.WaitForExit(60_000)) { p.Kill(); throw new TimeoutException(err.Result); }
        return (p.ExitCode, output.Result, err.Result);
    }

    [Fact]
    public void Forward_RepliesEmptyReplyHttpErrorAndTimeout_LoopGoesOn()
    {
        var port = McpHarness.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var auth = new ConcurrentQueue<string>();
        // Holds 'slow' requests until the bridge has exited, so the bridge's 4.5 s timeout expires
        // first.
        var release = new TaskCompletionSource<bool>();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var c = await listener.GetContextAsync();
                _ = Task.Run(async () =>
                {
                    // Exceptions from one request stay inside its own task and do not stop the
                    // accept loop.
                    try
                    {
                        var body = new StreamReader(c.Request.InputStream).ReadToEnd();
                        auth.Enqueue(c.Request.Headers["Authorization"]);
                        if (body.Contains("slow")) await release.Task;
                        if (body.Contains("fail")) c.Response.StatusCode = 500;
                        // Echoes the posted body inside {"got":...}, while a body containing
                        // 'empty' gets a zero-length reply.
                        var reply = Encoding.UTF8.GetBytes(body.Contains("empty") ? "" : "{\"got\":" + body + "}\n");
                        c.Response.OutputStream.Write(reply, 0, reply.Length);
                        c.Response.Close();
                    }
                    catch (Exception) { }
                });
            }
        });

        // Five messages and one blank line: the blank line is never posted (five Authorization
        // headers are counted), the empty reply and the timed-out request print nothing, and the
        // HTTP 500 body is still printed to stdout.
        var r = Bridge("{\"id\":1}\n\n{\"empty\":1}\n{\"fail\":1}\n{\"slow\":1}\n{\"id\":\"ä\"}\n", null,
            "--url", $"http://127.0.0.1:{port}/mcp", "--token", "secret", "--timeout", "4.5");
        release.SetResult(true);

        Assert.Equal(0, r.Code);
        // The non-ASCII character must survive UTF-8 on the pipes and over HTTP.
        Assert.Equal("{\"got\":{\"id\":1}}\n{\"got\":{\"fail\":1}}\n{\"got\":{\"id\":\"ä\"}}\n", r.Out);
        Assert.Contains("HTTP 500", r.Err);
        Assert.Contains("Timeout after 4.5s", r.Err);
        Assert.Equal(5, auth.Count);
        Assert.All(auth, a => Assert.Equal("Bearer secret", a));
    }

    [Fact]
    public void ConnectionRefused_IsReportedPerMessage()
    {
        // A free port with no listener refuses connections; each of the two messages reports it
        // separately, and the exit code still is 0.
        var r = Bridge("{\"id\":1}\n{\"id\":2}\n", null, "--url", $"http://127.0.0.1:{McpHarness.FreePort()}/mcp");
        Assert.Equal(0, r.Code);
        Assert.Empty(r.Out);
        Assert.Equal(2, Regex.Matches(r.Err, "Connection refused").Count);
    }

    [Fact]
    public void Settings_ArgumentOverEnvironmentOverFile_TrayEnvAsDefault()
    {
        // The file sets URL, token and timeout, the environment sets URL and token, and the
        // argument sets only the URL; the URL comes from the argument, the 3-character token 'abc'
        // from the environment, and the 9 s timeout from the file alone.
        var dir = McpHarness.TempDir();
        var file = Path.Combine(dir, "bridge.env");
        File.WriteAllText(file, "# bridge\nMCP_URL=http://127.0.0.1:1/file\nMCP_TOKEN=12345678\nMCP_TIMEOUT=9\n");
        var r = Bridge("", new() { ["MCP_URL"] = "http://127.0.0.1:2/env", ["MCP_TOKEN"] = "abc", ["MCP_ENV_FILE"] = file },
            "--url", "http://127.0.0.1:3/arg");
        Assert.Contains("MCP-URL   : http://127.0.0.1:3/arg", r.Err);
        Assert.Contains("(gesetzt, 3 Zeichen)", r.Err);
        Assert.Contains("Timeout   : 9s", r.Err);

        // Without a file given: the tray app's .env under ApplicationData with its own keys.
        var tray = Path.Combine(dir, "beltevioWindows_full", ".env");
        // This .env uses the tray app's own keys, McpToken and McpPort, not the MCP_* names.
        Directory.CreateDirectory(Path.GetDirectoryName(tray)!);
        File.WriteAllText(tray, "McpToken=" + new string('a', 64) + "\nMcpPort=8555\n");
        // This XDG_CONFIG_HOME replaces the empty temp dir, so the bridge finds
        // beltevioWindows_full/.env under it and builds the localhost URL from McpPort 8555.
        r = Bridge("", new() { ["XDG_CONFIG_HOME"] = dir });
        Assert.Equal(0, r.Code);
        Assert.Contains("MCP-URL   : http://localhost:8555/mcp", r.Err);
        Assert.Contains("(gesetzt, 64 Zeichen)", r.Err);
        Assert.Contains("Env-Datei : " + tray, r.Err);
    }

    /// <summary>
    /// Each case is one space-separated argument string: help exits 0, the others exit 2, and none
    /// of them forwards the stdin message.
    /// </summary>
    [Theory]
    [InlineData("--help", 0, "Usage:")]
    [InlineData("--bogus", 2, "Unknown argument '--bogus'")]
    [InlineData("--url ftp://127.0.0.1/mcp", 2, "Invalid MCP URL")]
    [InlineData("--timeout 0", 2, "Invalid timeout")]
    public void ExitCodes(string args, int code, string stderr)
    {
        var r = Bridge("{\"id\":1}\n", null, args.Split(' '));
        Assert.Equal(code, r.Code);
        Assert.Contains(stderr, r.Err);
        Assert.Empty(r.Out);
    }
}
