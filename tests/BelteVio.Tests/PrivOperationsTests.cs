/*
 * Tests the privileged-operations layer: the "privileged" tool through the MCP harness, a
 * handler's exception turned into a failure response, argument checks per operation, and the
 * registry-key allow check. Validate returns null when an operation and its arguments are accepted
 * and non-null otherwise. The cases show that operation names are case-sensitive, that unknown or
 * missing arguments are refused, and that service actions, registry types and values are limited.
 */
using System.Text.Json;
using BelteVio.Privileged;
using BelteVio.Services;

namespace BelteVio.Tests;

[Collection("DataDir")]
public class PrivOperationsTests
{
    [Fact]
    public async Task Tool_PingAndRefusals()
    {
        // The tool answers with an Ok/Message JSON even on refusal, so isError stays false and
        // refusals show as Ok=false.
        using var mcp = new McpHarness(SystemTools.Create(new JobService(McpHarness.Log), new TrashService(McpHarness.Log), new SecretService(McpHarness.Log)));
        async Task<(bool Ok, string Message)> Call(object args)
        {
            var (text, isError) = await mcp.CallAsync("privileged", args);
            Assert.False(isError, text);
            var r = JsonDocument.Parse(text).RootElement;
            return (r.GetProperty("Ok").GetBoolean(), r.GetProperty("Message").GetString()!);
        }
        Assert.Equal((true, "pong"), await Call(new { operation = "Ping" }));
        // A service name containing a space fails validation.
        Assert.False((await Call(new { operation = "ServiceControl", args = new { name = "bad name", action = "start" } })).Ok);
        Assert.False((await Call(new { operation = "Reboot" })).Ok);
    }

    [Fact]
    public async Task HandlerException_BecomesFailure()
    {
        // The handler table is passed in, so a throwing Ping handler can be injected, and its
        // exception message becomes the failure message.
        var handlers = new Dictionary<string, PrivOperation> { [PrivOperations.Ping] = (_, _) => throw new InvalidOperationException("boom") };
        Assert.Equal(PrivResponse.Failure("boom"), await SystemTools.Privileged(handlers, PrivOperations.Ping, new Dictionary<string, string>()));
    }

    /// <summary>args as "key=value;key=value".</summary>
    [Theory]
    [InlineData("Ping", "", true)]
    [InlineData("Ping", "x=1", false)]
    [InlineData("ping", "", false)]
    [InlineData("ServiceControl", "name=Spooler;action=restart", true)]
    [InlineData("ServiceControl", "name=Spooler;action=restart;force=1", false)]
    [InlineData("ServiceControl", "name=Spooler;action=pause", false)]
    [InlineData("ServiceControl", "name=bad name;action=start", false)]
    [InlineData("ServiceControl", "name=rpcss;action=stop", false)]
    [InlineData("RegistrySetHklm", @"key=SOFTWARE\Vendor;name=;value=x", true)]
    [InlineData("RegistrySetHklm", @"key=SOFTWARE\Vendor;name=n;value=-1;type=dword", true)]
    [InlineData("RegistrySetHklm", @"key=SOFTWARE\Vendor;name=n;value=4294967295;type=dword", false)]
    [InlineData("RegistrySetHklm", @"key=SOFTWARE\Vendor;name=n;value=x;type=qword", false)]
    [InlineData("RegistrySetHklm", @"key=SOFTWARE\Policies\X;name=n;value=x", false)]
    [InlineData("RegistrySetHklm", "key=SOFTWARE\\Vendor;name=a\u0001;value=x", false)]
    [InlineData("RegistrySetHklm", @"key=SOFTWARE\Vendor;name=n", false)]
    [InlineData("RegistrySetHklm", @"key=SOFTWARE\Vendor;name=n;value=x;extra=1", false)]
    public void Validate(string op, string args, bool accepted)
    {
        // Splits "k=v;k=v" into a dictionary, cutting each pair at its first "=" so "name=" yields
        // an empty value. In the cases, restart is accepted but pause is not, and stopping rpcss
        // is refused. A dword of -1 passes while 4294967295 fails, a qword with value "x" fails, a
        // Policies key is refused, a name with a control character is refused, and a missing value
        // or an extra argument is refused.
        var a = args.Split([';'], StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(['='], 2)).ToDictionary(p => p[0], p => p[1]);
        Assert.Equal(accepted, PrivOperations.Validate(op, a) == null);
    }

    /// <summary>
    /// Allowed keys lie below SOFTWARE, matched case-insensitively and also through WOW6432Node.
    /// Refused are the bare root, other hives, the Run, RunOnce and Winlogon keys, Classes, ".."
    /// segments, empty segments, leading or trailing backslashes and forward slashes.
    /// </summary>
    [Theory]
    [InlineData(@"SOFTWARE\Vendor\App", true)]
    [InlineData(@"software\{0A1B}\x y", true)]
    [InlineData(@"SOFTWARE\WOW6432Node\Vendor", true)]
    [InlineData(@"SOFTWARE", false)]
    [InlineData(@"SYSTEM\CurrentControlSet", false)]
    [InlineData(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false)]
    [InlineData(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", false)]
    [InlineData(@"SOFTWARE\WOW6432Node\Microsoft\Windows NT\CurrentVersion\Winlogon", false)]
    [InlineData(@"SOFTWARE\WOW6432Node\classes\x", false)]
    [InlineData(@"SOFTWARE\Vendor\..\Classes", false)]
    [InlineData(@"SOFTWARE\\Vendor", false)]
    [InlineData(@"\SOFTWARE\Vendor", false)]
    [InlineData(@"SOFTWARE\Vendor\", false)]
    [InlineData(@"SOFTWARE\Vendor/x", false)]
    public void IsAllowedRegistryKey(string key, bool allowed) => Assert.Equal(allowed, PrivOperations.IsAllowedRegistryKey(key));
}
