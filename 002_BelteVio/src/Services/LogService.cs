using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using BelteVio.Helpers;

namespace BelteVio.Services;

public record LogEntry(string Timestamp, LogLevel Level, string Source, string Message)
{
    private static readonly Regex SourcePrefix = new(@"^\[(?<src>[^\]\r\n]{1,40})\]\s*", RegexOptions.Compiled);
    /// <summary>
    /// "yyyy-MM-dd HH:mm:ss.fff" is 23 characters long. Index 11 is where "HH:mm:ss.fff" begins,
    /// and the first 10 characters are the date.
    /// </summary>
    public string Time => Timestamp.Length >= 23 ? Timestamp[11..] : Timestamp;
    public string Date => Timestamp.Length >= 10 ? Timestamp[..10] : Timestamp;
    public string LevelText => Level.ToString().ToUpperInvariant();

    public override string ToString() =>
        Source.Length > 0 ? $"{Timestamp} [{LevelText}] [{Source}] {Message}" : $"{Timestamp} [{LevelText}] {Message}";

    public static LogEntry Parse(string timestamp, LogLevel level, string message)
    {
        // A leading "[Name]" of 1 to 40 characters becomes the Source, and the rest of the line is
        // the Message. For example, "[Log] text" gives Source "Log" and Message "text".
        var m = SourcePrefix.Match(message);
        return m.Success
            ? new LogEntry(timestamp, level, m.Groups["src"].Value, message[m.Length..])
            : new LogEntry(timestamp, level, "", message);
    }
}

/// <summary>
/// Non-blocking, thread-safe log. Callers enqueue lines (never block on I/O); a
/// single background task writes them to the log file and broadcasts to the UI.
/// </summary>
public class LogService
{
    private const string TimestampFormat = "yyyy-MM-dd HH:mm:ss.fff";
    private const string LogOldFileName = "log_old.txt";
    private const long MaxLogSize = 5 * 1024 * 1024;
    private const int RecentCapacity = 10_000;
    private const int QueueCapacity = 50_000;
    private const int MaxBatch = 2_000;

    public event Action<LogEntry>? NewLogEntry;

    private readonly object _lock = new();
    private readonly Channel<string> _fileQueue = Channel.CreateBounded<string>(new BoundedChannelOptions(QueueCapacity)
        { FullMode = BoundedChannelFullMode.Wait, SingleReader = true });
    private readonly Queue<LogEntry> _recent = new(RecentCapacity);
    private readonly string _logPath = AppPaths.LogFile;
    private readonly string _oldPath = Path.Combine(AppPaths.DataDir, LogOldFileName);
    private readonly Task _writer;
    private long _dropped;

    public LogService()
    {
        _writer = Task.Run(WriterLoopAsync);
    }

    /// <summary>
    /// Atomically (under the lock) returns a snapshot of recent entries and attaches the
    /// handler, so the UI never misses an entry that lands between them.
    /// </summary>
    public IReadOnlyList<LogEntry> AttachAndSnapshot(Action<LogEntry> handler)
    {
        lock (_lock)
        {
            NewLogEntry += handler;
            return _recent.ToArray();
        }
    }

    public void Debug(string msg) => Log(LogLevel.Debug, msg);
    public void Info(string msg) => Log(LogLevel.Info, msg);
    public void Warn(string msg) => Log(LogLevel.Warn, msg);
    public void Error(string msg) => Log(LogLevel.Error, msg);
    public void Success(string msg) => Log(LogLevel.Success, msg);

    public void Log(LogLevel level, string message)
    {
        // Both the timestamp (one value shared with the ring buffer) and the enqueue are
        // taken under the same lock, so entries get a total order.
        // The lock holds for microseconds; the file I/O happens off-thread on writer.
        lock (_lock)
        {
            try
            {
                var timestamp = DateTime.Now.ToString(TimestampFormat, System.Globalization.CultureInfo.InvariantCulture);
                var levelText = level.ToString().ToUpperInvariant();
                var safe = (message ?? "").Replace("\r\n", @"\r\n").Replace("\r", @"\r").Replace("\n", @"\n");
                // Each entry is written as a blank line, then "timestamp [LEVEL]", then the
                // escaped message on its own line. Together with the escaping above, this keeps
                // every message to exactly one line in the file.
                var text = $"\r\n{timestamp} [{levelText}]\r\n{safe}";
                // The channel is created with FullMode Wait, but TryWrite never waits. When 50,000
                // lines are pending, the entry is dropped and only counted, so callers never
                // block.
                if (!_fileQueue.Writer.TryWrite(text))
                    Interlocked.Increment(ref _dropped);

                var entry = LogEntry.Parse(timestamp, level, safe);
                _recent.Enqueue(entry);
                while (_recent.Count > RecentCapacity) _recent.Dequeue();
                // Handlers run inside the lock, one at a time and in log order, so a slow handler
                // delays every caller.
                NewLogEntry?.Invoke(entry);
            }
            catch (Exception) { /* never let logging crash the caller */ }
        }
    }


    /// <summary>Graceful shutdown: stop accepting, drain and flush the writer.</summary>
    public void Flush(TimeSpan timeout)
    {
        // After TryComplete, WaitToReadAsync returns false once the queue is empty, so the loop
        // ends after the last batch. Any Log call made after this point is counted as dropped and
        // never written.
        _fileQueue.Writer.TryComplete();
        _writer.Wait(timeout);
    }

    /// <summary>
    /// Best-effort helper: waits until the queue is drained (bounded by the timeout),
    /// then briefly more so the last batch can reach the file.
    /// </summary>
    public async Task WaitWrittenAsync(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        // Reader.Count reaching zero only means the writer has taken the lines. They may still be
        // on their way to the file, which is why the extra short delay follows.
        while (_fileQueue.Reader.Count > 0 && DateTime.UtcNow < deadline)
            await Task.Delay(10);
        await Task.Delay(20);
    }

    private async Task WriterLoopAsync()
    {
        var sb = new StringBuilder();
        while (await _fileQueue.Reader.WaitToReadAsync())
        {
            sb.Clear();
            var taken = 0;
            while (taken < MaxBatch && _fileQueue.Reader.TryRead(out var chunk))
            {
                sb.Append(chunk);
                taken++;
            }
            // The dropped count is read and reset to zero in one step. Drops that happen while
            // this batch is being written are reported with the next batch.
            var dropped = Interlocked.Exchange(ref _dropped, 0);
            if (dropped > 0)
                sb.Append($"\r\n{DateTime.Now.ToString(TimestampFormat, System.Globalization.CultureInfo.InvariantCulture)} [WARN]\r\n").Append(Loc.L($"[Log] {dropped} Eintraege wegen voller Schreib-Queue verworfen", $"[Log] {dropped} entries dropped because the write queue was full"));
            try
            {
                // The file is rotated before the append, so it can grow past 5 MiB by up to one
                // batch. Only one older file is kept, because the move overwrites it.
                if (File.Exists(_logPath) && new FileInfo(_logPath).Length >= MaxLogSize)
                    File.Move(_logPath, _oldPath, overwrite: true);
                await File.AppendAllTextAsync(_logPath, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception)
            {
                // The failed batch is not retried. Its text is lost, and the loop moves on to
                // whatever is queued next.
                await Task.Delay(200); // transient (AV/lock); back off before the next batch
            }
        }
    }
}
