/*
 * Checks small helpers: the STA worker thread of StaExecutor, the rate-limited Swallow logger, and
 * SshHostKeys' trust decision between a pinned fingerprint and a JSON store of known endpoints.
 * Each SshHostKeys test uses its own store path from McpHarness.TempDir. The Swallow test replaces
 * the static Sink and restores it in a finally block, so later logging in the same process is
 * unaffected.
 */
using System.Text.Json;
using BelteVio.Helpers;

namespace BelteVio.Tests;

public class HelperRulesTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    [Fact]
    public void StaExecutor_RunsWorkOnItsStaThread_InlineWhenCalledFromIt()
    {
        using var sta = new StaExecutor();
        var threads = new List<int>();
        var apartment = ApartmentState.Unknown;
        var inline = false;
        Assert.True(sta.Invoke(() =>
        {
            apartment = Thread.CurrentThread.GetApartmentState();
            threads.Add(Environment.CurrentManagedThreadId);
            // Queued, this would wait for the running action and time out.
            inline = sta.Invoke(() => threads.Add(Environment.CurrentManagedThreadId), TimeSpan.FromMilliseconds(1)) && threads.Count == 2;
        }, Wait));
        // Post does not wait; the empty Invoke after it serves as a barrier, so the posted action
        // has run before threads is checked.
        sta.Post(() => threads.Add(Environment.CurrentManagedThreadId));
        Assert.True(sta.Invoke(() => { }, Wait));
        Assert.Equal(ApartmentState.STA, apartment);
        Assert.True(inline);
        Assert.Single(threads.Distinct());
        // All work ran on one thread, and that thread is not the test thread.
        Assert.NotEqual(Environment.CurrentManagedThreadId, threads[0]);
    }

    [Fact]
    public void StaExecutor_TimeoutReturnsFalse_InvokeRethrows_PostSwallows()
    {
        using var sta = new StaExecutor();
        using var gate = new ManualResetEventSlim();
        // Blocks the worker, so the next Invoke cannot start within 50 ms and returns false
        // instead of throwing.
        sta.Post(() => gate.Wait());
        Assert.False(sta.Invoke(() => { }, TimeSpan.FromMilliseconds(50)));
        gate.Set();
        // A throwing posted action must not stop the worker: the following Invoke still runs, and
        // its own exception reaches the caller.
        sta.Post(() => throw new InvalidOperationException("posted"));
        var ex = Assert.Throws<InvalidOperationException>(() => sta.Invoke(() => throw new InvalidOperationException("invoked"), Wait));
        Assert.Equal("invoked", ex.Message);
        Assert.True(sta.Invoke(() => { }, Wait));
    }

    [Fact]
    public void Swallow_OneLinePerSiteAMinute_ThrowingSinkIsSwallowed()
    {
        var lines = new List<string>();
        var sink = Swallow.Sink;
        try
        {
            // Keeps only lines naming this source file, since other code may log through Swallow
            // meanwhile.
            Swallow.Sink = m => { if (m.Contains(nameof(HelperRulesTests) + ".cs")) lines.Add(m); };
            // Three logs from this one call site within a minute yield one line, and the other
            // site adds a second, giving 2.
            for (var i = 0; i < 3; i++) Swallow.Log(new IOException("same site"));
            Swallow.Log(new IOException("other site"));
            Assert.Equal(2, lines.Count);
            // A throwing sink must not propagate out of Swallow.Log; the test passes only if this
            // call returns.
            Swallow.Sink = _ => throw new InvalidOperationException();
            Swallow.Log(new IOException("third site"));
        }
        finally { Swallow.Sink = sink; }
    }

    [Fact]
    public void SshHostKeys_PinnedIgnoresPrefixAndPadding_WithoutTheStore()
    {
        var store = Path.Combine(McpHarness.TempDir(), "known_hosts.json");
        var log = new List<string>();
        // With an expected fingerprint, the 'SHA256:' prefix and the trailing '=' make no
        // difference, and the store file is neither read nor created.
        Assert.True(SshHostKeys.IsTrusted("h:22", "abc", "SHA256:abc=", store, log.Add));
        Assert.True(SshHostKeys.IsTrusted("h:22", "abc", "abc", store, log.Add));
        Assert.False(File.Exists(store));
        Assert.Empty(log);
    }

    [Fact]
    public void SshHostKeys_Store_AddsNewEndpoints_RefusesWhenUnreadable()
    {
        var store = Path.Combine(McpHarness.TempDir(), "known_hosts.json");
        File.WriteAllText(store, "{\"old:22\":\"k1\"}");
        // With an empty expected fingerprint the store decides: an unknown endpoint is added and
        // trusted, and existing entries are kept.
        Assert.True(SshHostKeys.IsTrusted("new:22", "k2", "", store, _ => { }));
        var known = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(store))!;
        Assert.Equal("k1", known["old:22"]);
        Assert.Equal("k2", known["new:22"]);
        // An unparseable store makes even the now-known key untrusted and produces one log line.
        File.WriteAllText(store, "not json");
        var log = new List<string>();
        Assert.False(SshHostKeys.IsTrusted("new:22", "k2", "", store, log.Add));
        Assert.Single(log);
    }
}
