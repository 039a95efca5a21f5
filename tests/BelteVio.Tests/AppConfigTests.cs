/*
 * Checks how AppConfig reads and writes its .env file and how the shared log formats and rotates
 * entries. The config tests each work in a fresh directory from McpHarness.TempDir, while the log
 * test writes AppPaths.LogFile, which other tests use at the same time. The theory confirms that a
 * missing file or an empty file gets two distinct 64-hex tokens and that a second construction
 * returns them unchanged. The second test feeds one hand-written file with global keys, a database
 * alias and '## ' blocks, then checks which values win and which fall back to defaults.
 */
using System.Text.RegularExpressions;
using BelteVio.Helpers;
using BelteVio.Services;

namespace BelteVio.Tests;

public class AppConfigTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FirstStart_CreatesEnvFromTemplateWithTwoFreshTokens(bool emptyFileExists)
    {
        var path = Path.Combine(McpHarness.TempDir(), "sub", ".env");
        // An absent file in a subdirectory that does not exist yet and an existing zero-length
        // file must both count as a first start.
        if (emptyFileExists) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, ""); }
        var config = new AppConfig(path);
        Assert.True(config.CreatedOnThisStart);
        Assert.Matches("^[0-9a-f]{64}$", config.McpToken);
        Assert.Matches("^[0-9a-f]{64}$", config.HttpToken);
        Assert.NotEqual(config.McpToken, config.HttpToken);
        // No port was written by the test, so McpPort is expected to hold 8390.
        Assert.Equal(8390, config.McpPort);

        // The second start reads the written tokens back instead of making new ones.
        var again = new AppConfig(path);
        Assert.False(again.CreatedOnThisStart);
        Assert.Equal(config.McpToken, again.McpToken);
        Assert.Equal(config.HttpToken, again.HttpToken);
    }

    [Fact]
    public void Load_SettingsSftpBlocksAndDbAliases()
    {
        var path = Path.Combine(McpHarness.TempDir(), ".env");
        // Lines are joined with '\n' only; the input holds a second HttpPort after a block header,
        // a non-numeric Port in Stage and a plain '#' comment that ends the NoHost block.
        File.WriteAllText(path, string.Join("\n",
            "McpToken=m", "McpPort=8401", "HttpPort=8500", "HttpEnabled=1", "AllowRemote=true", "Language=en", "MaxLogEntries=-5",
            "Db_Main=MySql|Server=x;Pwd=a=b",
            "## Prod", "Server=prod.example", "Port=2222", "User=deploy", "Password=pw", "Fingerprint=SHA256:ab=",
            "HttpPort=99999",
            "## NoHost", "User=nobody", "# a plain comment ends the block", "Server=global",
            "## Stage", "Server=stage.example", "Port=x", "Benutzername=u2", ""));
        var config = new AppConfig(path);

        Assert.Equal(8401, config.McpPort);
        // DefaultHttpPort is expected although HttpPort=8500 appears first; the second line,
        // HttpPort=99999, lies after the Prod header and is outside the port range.
        Assert.Equal(AppConfig.DefaultHttpPort, config.HttpPort);
        Assert.True(config.HttpEnabled && config.AllowRemote);
        Assert.Equal("en", config.Language);
        // MaxLogEntries=-5 is not a usable count, so 10000 is expected.
        Assert.Equal(10000, config.MaxLogEntries);
        // The alias key is lowercased from Db_Main to main and the provider from MySql to mysql;
        // '|' separates provider and connection string, and only the first '=' splits the line, so
        // 'Pwd=a=b' stays whole.
        Assert.Equal(("mysql", "Server=x;Pwd=a=b"), config.DbConnections["main"]);
        // Server=global follows a plain comment, which has ended the NoHost block, so it lands in
        // the global keys.
        Assert.Equal("global", config.Get("Server"));
        // NoHost has no Server and is dropped; Stage's Port=x falls back to 22, its user comes
        // from the Benutzername key, and its missing password and fingerprint become empty
        // strings.
        Assert.Equal(new[]
        {
            new SftpServerConfig("Prod", "prod.example", 2222, "deploy", "pw", "SHA256:ab="),
            new SftpServerConfig("Stage", "stage.example", 22, "u2", "", ""),
        }, config.SftpServers);
    }

    /// <summary>
    /// Uses the shared McpHarness.Log, as other tests log into the same file at the same time: a
    /// log.txt of 5 MiB is moved to log_old.txt before the next entry is appended.
    /// </summary>
    [Fact]
    public async Task Log_LineFormatAndRotation()
    {
        // The GUID makes this payload's start recognisable in log_old.txt even when other tests
        // write to the same file, and the 5 MiB of padding reaches the rotation size.
        var big = "BIG-" + Guid.NewGuid().ToString("N") + new string('x', 5 * 1024 * 1024);
        for (var i = 0; ; i++)
        {
            // Other tests may hold the log file open, so the write is retried up to 50 times, 20
            // ms apart; after that the exception filter lets the IOException escape.
            try { File.WriteAllText(AppPaths.LogFile, big); break; }
            catch (IOException) when (i < 50) { await Task.Delay(20); }
        }
        var marker = Guid.NewGuid().ToString("N");
        // The CRLF inside the message must come out escaped as the literal text \r\n, so the entry
        // keeps one header line and one body line.
        McpHarness.Log.Warn(marker + " one\r\ntwo");
        await McpHarness.Log.WaitWrittenAsync(TimeSpan.FromSeconds(5));

        // Rereads a file until done accepts its text, tolerating IOException from concurrent
        // writers; after 50 tries it returns whatever it read, so a missing marker fails the
        // assertion below instead of hanging.
        async Task<string> ReadAsync(string path, Func<string, bool> done)
        {
            for (var i = 0; ; i++)
            {
                try { var text = File.ReadAllText(path); if (done(text) || i >= 50) return text; }
                catch (IOException) when (i < 50) { }
                await Task.Delay(20);
            }
        }
        var old = Path.Combine(AppPaths.DataDir, "log_old.txt");
        // The first 36 characters are 'BIG-' plus the 32 hex digits of the GUID, enough to
        // identify this payload.
        Assert.StartsWith(big.Substring(0, 36), await ReadAsync(old, _ => true));
        var log = await ReadAsync(AppPaths.LogFile, text => text.Contains(marker));
        // A log shorter than the payload shows that the big content was moved away before the
        // entry was appended.
        Assert.True(log.Length < big.Length);
        // Each entry begins with CRLF, then a millisecond timestamp and [WARN], then the escaped
        // message on its own line.
        Assert.Matches(@"\r\n\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[WARN\]\r\n" + marker + @" one\\r\\ntwo(\r\n|$)", log);
    }
}
