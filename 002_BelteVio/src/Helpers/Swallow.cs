using System.Runtime.CompilerServices;
using System.IO;
using System.Collections.Concurrent;

namespace BelteVio.Helpers;

/// <summary>Deliberate exception swallowing. Where a helper function intentionally
/// discards an exception (process exit races, fire-and-forget logging, cleanup), Log
/// records it visibly instead of a bare empty catch. Dead-letter style: never throws,
/// and never recurses into itself (a throwing log sink is dropped silently).
///
/// Sink points at the owner's logger; without a sink, messages are dropped. Log is
/// hot-path safe: no file I/O, and rate-limited per call site (at most one line per
/// site per interval).</summary>
public static class Swallow
{
    private static readonly ConcurrentDictionary<string, DateTime> LastLogged = new();
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    public static Action<string>? Sink { get; set; }

    public static void Log(
        Exception ex,
        [CallerMemberName] string member = "",
        [CallerFilePath] string file = "",
        [CallerLineNumber] int line = 0)
    {
        // The site key uses only the file name and line, so equal file names in different folders
        // share a limit.
        string site = Path.GetFileName(file) + ":" + line;
        var now = DateTime.UtcNow;
        // At most one message per site per Interval (one minute).
        if (LastLogged.TryGetValue(site, out var last) && now - last < Interval) return;
        // The timestamp is recorded even when no sink is set, so dropped messages also count
        // toward the limit.
        LastLogged[site] = now;
        string message = $"{Loc.L("[Ignoriert]", "[Ignored]")} {site} {member}: {ex.GetType().Name}: {ex.Message}";
        try
        {
            if (Sink != null)
            {
                Sink(message);
                return;
            }
        }
        catch (Exception)
        {
            // The diagnostic channel must never throw from a logging failure.
        }
    }
}
