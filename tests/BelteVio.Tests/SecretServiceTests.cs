/*
 * Tests the secret store through its MCP tools and directly: setting, listing without values,
 * deleting, replacing, refusing bad names, and random generation with clamped length.
 * SecretService keeps its data in secrets.json under AppPaths.DataDir, so the class runs serially
 * in the DataDir collection.
 */
using System.Text.RegularExpressions;
using BelteVio.Services;

namespace BelteVio.Tests;

[Collection("DataDir")]
public class SecretServiceTests
{
    [Fact]
    public async Task Tools_SetListDeleteGenerate()
    {
        var secrets = new SecretService(McpHarness.Log);
        using var mcp = new McpHarness(SystemTools.Create(new JobService(McpHarness.Log), new TrashService(McpHarness.Log), secrets));
        // Both values end in "-xyz", so the list can be checked for leaking any value.
        Assert.False((await mcp.CallAsync("secret_set", new { name = "tool.one", value = "value-one-xyz", hosts = new[] { "Example.org" } })).IsError);
        Assert.False((await mcp.CallAsync("secret_set", new { name = "tool.two", value = "value-two-xyz" })).IsError);
        var (list, _) = await mcp.CallAsync("secret_list");
        Assert.Contains("tool.one", list);
        Assert.Contains("tool.two", list);
        Assert.DoesNotContain("-xyz", list);
        Assert.Contains("true", (await mcp.CallAsync("secret_delete", new { name = "tool.two" })).Text);
        Assert.DoesNotContain(secrets.List(), m => m.Name == "tool.two");
        Assert.True((await mcp.CallAsync("secret_set", new { name = "bad name", value = "v" })).IsError);
        // Ten hex characters come back in the reply's value field.
        Assert.Matches("\"value\": \"[0-9a-f]{10}\"", (await mcp.CallAsync("secret_generate", new { length = 10, charset = "hex" })).Text);
    }

    [Fact]
    public void Set_RoundTripsAndReplaces()
    {
        var secrets = new SecretService(McpHarness.Log);
        // Host names are stored lower-cased, and an empty tool list falls back to DefaultTools.
        secrets.Set("round.trip", "first", [], ["Host.Example"], "n");
        Assert.True(secrets.TryGet("round.trip", out var value, out var meta));
        Assert.Equal("first", value);
        Assert.Equal(SecretService.DefaultTools, meta!.Tools);
        Assert.Equal(["host.example"], meta.Hosts);

        // Setting the same name again replaces value and tools in place rather than adding a
        // second entry, and non-ASCII text survives the round trip.
        secrets.Set("round.trip", "pässwört 2", ["ssh_exec"], [], "");
        Assert.Single(secrets.List(), m => m.Name == "round.trip");
        Assert.True(secrets.TryGet("round.trip", out value, out meta));
        Assert.Equal("pässwört 2", value);
        Assert.Equal(["ssh_exec"], meta!.Tools);
        Assert.False(secrets.TryGet("no.such", out _, out _));

        // An unreadable store is refused, not overwritten with the new entry alone.
        var file = Path.Combine(BelteVio.Helpers.AppPaths.DataDir, "secrets.json");
        var text = File.ReadAllText(file);
        // Dropping the last non-space character makes the JSON unparsable.
        var broken = text.TrimEnd()[..^1];
        File.WriteAllText(file, broken);
        Assert.ThrowsAny<Exception>(() => secrets.Set("other.one", "v", [], [], ""));
        // The failed Set leaves the broken file as it was, and the original text is then restored
        // for later tests.
        Assert.Equal(broken, File.ReadAllText(file));
        File.WriteAllText(file, text);
    }

    /// <summary>
    /// For hex, a length of 4 yields 8 characters, two per byte. For base64url, 1000 is clamped to
    /// 256. The alnum set leaves out 0, 1, I, O and l.
    /// </summary>
    [Theory]
    [InlineData(4, "hex", 8, "^[0-9a-f]+$")]
    [InlineData(1000, "base64url", 256, "^[A-Za-z0-9_-]+$")]
    [InlineData(20, "alnum", 20, "^[A-HJ-NP-Za-km-z2-9]+$")]
    public void Generate_ClampsLengthAndUsesCharset(int length, string charset, int expected, string pattern)
    {
        var s = SecretService.Generate(length, charset);
        Assert.Equal(expected, s.Length);
        Assert.Matches(new Regex(pattern), s);
    }

    /// <summary>
    /// Names allow ASCII letters, digits, ".", "-" and "_". The empty name, a space, a slash and
    /// "ä" fail, and the two long cases differ by one character at the length limit.
    /// </summary>
    [Theory]
    [InlineData("db.prod_1", true)]
    [InlineData("A-b.C_9aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", true)]
    [InlineData("A-b.C_9aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", false)]
    [InlineData("", false)]
    [InlineData("a b", false)]
    [InlineData("a/b", false)]
    [InlineData("näme", false)]
    public void ValidName(string name, bool valid) => Assert.Equal(valid, SecretService.ValidName(name));
}
