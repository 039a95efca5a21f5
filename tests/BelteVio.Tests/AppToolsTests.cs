using BelteVio.Models;
using BelteVio.Services;

namespace BelteVio.Tests;

public class AppToolsTests
{
    [Fact]
    public async Task CustomCommands_ListAndRemove()
    {
        var commands = new CustomCommandsService(McpHarness.Log);
        commands.AddOrUpdate(new CustomCommand { Route = "notes", Type = "app_start_url", Target = "https://example.org/" });
        using var mcp = new McpHarness(AppTools.Create(new OAuthService(new AppConfig(Path.Combine(McpHarness.TempDir(), ".env")), McpHarness.Log, new TokenAuth(new AppConfig(Path.Combine(McpHarness.TempDir(), ".env")))), commands));
        var (list, _) = await mcp.CallAsync("custom_commands");
        Assert.Contains("\"notes\"", list);
        var (removed, isError) = await mcp.CallAsync("custom_command_remove", new { route = "/notes" });
        Assert.False(isError);
        Assert.Contains("true", removed);
        Assert.Null(commands.FindByRoute("notes"));
    }
}
