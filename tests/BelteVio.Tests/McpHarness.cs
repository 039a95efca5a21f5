using System.Text.Json;
using BelteVio.Services;

namespace BelteVio.Tests;

internal static class TestStart
{
    /// <summary>
    /// Mono makes its DPAPI key on first use without a lock; tests running in parallel could each
    /// make one and then fail to read each other's data. One use before any test settles it.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void SettleDpapiKey()
        => System.Security.Cryptography.ProtectedData.Protect([1], null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
}

/// <summary>Keeps the usage count in memory instead of the registry.</summary>
internal sealed class MemoryMirror : IQuotaMirror
{
    public byte[]? Data;
    public byte[] Read() => Data!;
    public void Write(byte[] data) => Data = data;
}

/// <summary>
/// The MCP server as Program builds it, with the given tools, a usage count in a temp folder and a
/// licence service with nothing stored; calls go through its JSON-RPC handling.
/// </summary>
internal sealed class McpHarness : IDisposable
{
    public static readonly LogService Log = new();
    public readonly string Dir = TempDir();
    public readonly AppConfig Config;
    public readonly UsageQuota Quota;
    public readonly LicenseService License;
    public readonly OAuthService OAuth;
    public readonly McpServer Server;

    public McpHarness(IEnumerable<McpTool> tools, string envText = "McpToken=test-token\n", int usedThisMonth = 0)
        : this(_ => tools, envText, usedThisMonth) { }

    /// <summary>Tools made from the harness's own services (its OAuthService), as Program hands them.</summary>
    public McpHarness(Func<McpHarness, IEnumerable<McpTool>> tools, string envText = "McpToken=test-token\n", int usedThisMonth = 0)
    {
        File.WriteAllText(Path.Combine(Dir, ".env"), envText);
        if (usedThisMonth > 0)
            File.WriteAllBytes(Path.Combine(Dir, "usage.dat"), System.Security.Cryptography.ProtectedData.Protect(
                JsonSerializer.SerializeToUtf8Bytes(new { m = DateTime.UtcNow.ToString("yyyy-MM"), u = usedThisMonth }),
                System.Text.Encoding.UTF8.GetBytes("beltevio.usage.v1"), System.Security.Cryptography.DataProtectionScope.CurrentUser));
        Config = new AppConfig(Path.Combine(Dir, ".env"));
        var auth = new TokenAuth(Config);
        Quota = new UsageQuota(Path.Combine(Dir, "usage.dat"), new MemoryMirror(), () => DateTime.UtcNow, _ => { });
        License = new LicenseService(Path.Combine(Dir, "license.json"), new HttpClient(), "", "device", "http://127.0.0.1:9/", () => DateTimeOffset.UtcNow, _ => { });
        OAuth = new OAuthService(Config, Log, auth);
        Server = new McpServer(Config, Log, auth, OAuth, new NotifyStreamHub(), Quota, License, tools(this));
    }

    /// <summary>A free port on 127.0.0.1 for a server of the test.</summary>
    public static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "beltevio-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Calls a tool; returns its text and whether it failed.</summary>
    public async Task<(string Text, bool IsError)> CallAsync(string tool, object? arguments = null)
    {
        var reply = await RpcAsync(new { jsonrpc = "2.0", id = 1, method = "tools/call", @params = new { name = tool, arguments = arguments ?? new { } } });
        var result = reply.GetProperty("result");
        return (result.GetProperty("content")[0].GetProperty("text").GetString()!, result.GetProperty("isError").GetBoolean());
    }

    public async Task<JsonElement> RpcAsync(object message)
    {
        var reply = await Server.RpcAsync(JsonSerializer.Serialize(message), "test");
        return JsonDocument.Parse(reply!.ToJsonString()).RootElement;
    }

    public void Dispose()
    {
        Server.Dispose();
        License.Dispose();
    }
}
