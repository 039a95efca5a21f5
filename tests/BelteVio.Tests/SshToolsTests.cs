/*
 * Runs the ssh_exec tool through McpHarness against a live test sshd whose port, user, password,
 * fingerprint and control script come from BELTEVIO_TEST_SSH_* environment variables. The
 * constructor writes a .env with four server profiles that differ only in password and pinned
 * fingerprint. It also records every warning-level log message, so tests can check why a
 * connection was refused. Tests call Exec and then inspect the JSON result or error flag, the host
 * key store file and those warnings. SwitchKey changes the server's host key and must be switched
 * back before the test ends.
 */
using System.Diagnostics;
using System.Text.Json;
using BelteVio.Helpers;
using BelteVio.Services;

namespace BelteVio.Tests;

/// <summary>
/// ssh_exec against the real sshd that run-tests.sh starts (stubs/ssh/sshd.sh). The collection keeps
/// every user of that server sequential, since one test switches its host key; it shares the
/// DataDir collection because it writes secrets.json too.
/// </summary>
[Collection("DataDir")]
public sealed class SshToolsTests : IDisposable
{
    private readonly List<string> _warnings = new();
    private readonly SecretService _secrets;
    private readonly McpHarness _mcp;

    /// <summary>
    /// Throws with the variable's name instead of returning null, so a run without the test server
    /// fails in the constructor rather than with a confusing connection error.
    /// </summary>
    private static string Env(string name) => Environment.GetEnvironmentVariable("BELTEVIO_TEST_SSH_" + name)
        ?? throw new InvalidOperationException("BELTEVIO_TEST_SSH_" + name + " missing: run-tests.sh starts the test sshd");

    public SshToolsTests()
    {
        var log = new LogService();
        // Only Warn entries are kept, because the refusal reasons asserted below are logged at
        // that level.
        log.AttachAndSnapshot(e => { if (e.Level == LogLevel.Warn) _warnings.Add(e.Message); });
        static string Profile(string name, string pass, string print) =>
            $"## {name}\nServer=127.0.0.1\nPort={Env("PORT")}\nUser={Env("USER")}\nPassword={pass}\nFingerprint={print}\n";
        var env = Path.Combine(McpHarness.TempDir(), ".env");
        // tofu has no pin, so the host key store decides. pinned carries the server's real
        // fingerprint, wrongpin carries one that cannot match, and nopass has the real pin but an
        // empty password.
        File.WriteAllText(env, Profile("tofu", Env("PASS"), "") + Profile("pinned", Env("PASS"), Env("FP"))
            + Profile("wrongpin", Env("PASS"), "SHA256:AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA") + Profile("nopass", "", Env("FP")));
        _secrets = new SecretService(log);
        _mcp = new McpHarness(SshTools.Create(new AppConfig(env), _secrets, log));
    }

    public void Dispose() => _mcp.Dispose();

    private Task<(string Text, bool IsError)> Exec(string server, string command, string? secret = null)
        => _mcp.CallAsync("ssh_exec", new { server, command, secret });

    private static void SwitchKey(string key)
    {
        // The control script path is quoted so a path with spaces stays one argument. A nonzero
        // exit fails the test before any SSH call sees a half-switched server.
        using var p = Process.Start(new ProcessStartInfo("bash", $"\"{Env("CTL")}\" key {key}") { UseShellExecute = false })!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    [Fact]
    public async Task SshExec_LearnsTheHostKey_AcceptsItAgain_RefusesAChangedKey()
    {
        // Starting with no store makes this first connection the one that learns the key.
        File.Delete(SshHostKeys.StorePath);
        // Output on both streams plus exit code 3 shows that a nonzero remote exit is reported in
        // the result, not as a tool error.
        var (text, isError) = await Exec("tofu", "echo out; echo err >&2; exit 3");
        Assert.False(isError, text);
        var result = JsonDocument.Parse(text).RootElement;
        Assert.Equal(3, result.GetProperty("exit_status").GetInt32());
        Assert.Equal("out\n", result.GetProperty("stdout").GetString());
        Assert.Equal("err\n", result.GetProperty("stderr").GetString());
        var learned = File.ReadAllText(SshHostKeys.StorePath);
        // The store maps "host:port" to the fingerprint without its first seven characters, the
        // length of the "SHA256:" prefix seen in the wrongpin profile.
        Assert.Equal(Env("FP").Substring(7), JsonSerializer.Deserialize<Dictionary<string, string>>(learned)![$"127.0.0.1:{Env("PORT")}"]);
        Assert.False((await Exec("tofu", "true")).IsError);

        // The finally block switches back to key "a", so later tests in the collection meet the
        // original key.
        SwitchKey("b");
        try
        {
            Assert.True((await Exec("tofu", "true")).IsError);
            Assert.Contains(_warnings, w => w.Contains(Loc.L("hat sich geaendert", "changed")));
            // A refused key must leave the learned entry untouched.
            Assert.Equal(learned, File.ReadAllText(SshHostKeys.StorePath));
        }
        finally { SwitchKey("a"); }
    }

    [Fact]
    public async Task SshExec_PinnedFingerprint_DecidesWithoutTheStore()
    {
        // A null snapshot stands for "no store file", so the final comparison also proves that no
        // store was created.
        var before = File.Exists(SshHostKeys.StorePath) ? File.ReadAllText(SshHostKeys.StorePath) : null;
        Assert.True((await Exec("wrongpin", "true")).IsError);
        Assert.Contains(_warnings, w => w.Contains(Loc.L("passt nicht", "does not match")));
        Assert.False((await Exec("pinned", "true")).IsError);
        Assert.Equal(before, File.Exists(SshHostKeys.StorePath) ? File.ReadAllText(SshHostKeys.StorePath) : null);
    }

    [Fact]
    public async Task SshExec_PasswordFromSecret_OnlyWhereReleased()
    {
        var released = "ssh-test-" + Guid.NewGuid().ToString("N");
        var elsewhere = "ssh-test-" + Guid.NewGuid().ToString("N");
        // Both secrets hold the right password and name ssh_exec. The second differs only in
        // naming another host, and the test expects it to be refused with its name in the error
        // text.
        _secrets.Set(released, Env("PASS"), ["ssh_exec"], [], "");
        _secrets.Set(elsewhere, Env("PASS"), ["ssh_exec"], ["other.example"], "");

        var (text, isError) = await Exec("nopass", "whoami", released);
        Assert.False(isError, text);
        Assert.Contains(Env("USER"), text);
        (text, isError) = await Exec("nopass", "whoami", elsewhere);
        Assert.True(isError);
        Assert.Contains(elsewhere, text);
        Assert.True((await Exec("nopass", "whoami")).IsError); // the profile's empty password: login fails
        // A profile name absent from the .env is an error, not a crash.
        Assert.True((await Exec("nosuch", "whoami")).IsError);
    }
}
