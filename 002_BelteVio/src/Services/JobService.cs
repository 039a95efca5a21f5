/*
 * Runs shell commands as background processes under cmd or PowerShell. Their combined stdout and
 * stderr go into a per-job log file, and job metadata is kept as JSON in a jobs folder. Start
 * validates input, launches the process and registers it in the shared dictionaries, then leaves a
 * background task to await exit or timeout, set the final state and clean up. Cancel marks the job
 * and kills its process tree, Wait awaits the completion signal, and Output reads the log by byte
 * offset. On construction, expired metadata is deleted and stored jobs still marked running are
 * marked abandoned.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using BelteVio.Helpers;

namespace BelteVio.Services;

public sealed class JobService : IDisposable
{
    public const int MaxParallel = 4;
    public const int MaxRuntimeHours = 6;
    /// <summary>
    /// Counted as each line's UTF-8 bytes plus two per line, so it approximates the file size
    /// rather than measuring it.
    /// </summary>
    public const long MaxLogBytes = 50L * 1024 * 1024;
    /// <summary>
    /// Age is judged by the metadata file's last write time.
    /// </summary>
    public const int RetentionDays = 7;

    private readonly LogService _log;
    private readonly string _dir = Path.Combine(AppPaths.DataDir, "jobs");
    private readonly ConcurrentDictionary<string, JobInfo> _jobs = new();
    private readonly ConcurrentDictionary<string, Process> _procs = new();
    private readonly ConcurrentDictionary<string, JobObject> _jobObjects = new();
    /// <summary>
    /// Holds one entry per running job, from Start until the exit task has signaled it; Wait awaits
    /// it.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource> _done = new(); // signaled at completion

    public JobService(LogService log)
    {
        _log = log;
        Directory.CreateDirectory(_dir);
        LoadAndCleanup();
    }

    private string LogPath(string id) => Path.Combine(_dir, id + ".log");
    private string MetaPath(string id) => Path.Combine(_dir, id + ".json");

    private void LoadAndCleanup()
    {
        // Local time, matching File.GetLastWriteTime, which also returns local time.
        var cutoff = DateTime.Now.AddDays(-RetentionDays);
        foreach (var f in Directory.GetFiles(_dir, "*.json"))
        {
            try
            {
                // The log goes with its metadata; File.Delete does not throw when the log file is
                // absent.
                if (File.GetLastWriteTime(f) < cutoff) { File.Delete(f); File.Delete(Path.ChangeExtension(f, ".log")); continue; }
                var j = JsonSerializer.Deserialize<JobInfo>(File.ReadAllText(f));
                if (j == null) continue;
                // Nothing loaded from disk has a tracked process, so a stored running job cannot
                // finish normally; an existing Ended value is kept.
                if (j.State == "running") { j.State = "abandoned"; j.Ended ??= DateTimeOffset.Now; Persist(j); }
                _jobs[j.Id] = j;
            }
            catch (Exception ex) { Swallow.Log(ex); }
        }
    }

    private void Persist(JobInfo j)
    {
        // Write failures are only logged, so callers carry on with the in-memory state.
        try { File.WriteAllText(MetaPath(j.Id), JsonSerializer.Serialize(j)); }
        catch (Exception ex) { _log.Error(Loc.L("[Jobs] Meta-Schreibfehler: ", "[Jobs] Metadata write error: ") + ex.Message); }
    }

    // Synchronized, so the MaxParallel check and the registration of a new job are one step.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public (JobInfo? Info, string? Error) Start(string command, string? shell, string? workingDir, int maxMinutes)
    {
        if (string.IsNullOrWhiteSpace(command)) return (null, Loc.L("command ist leer", "command is empty"));
        if (_jobs.Values.Count(j => j.State == "running") >= MaxParallel)
            return (null, Loc.L($"max. {MaxParallel} parallele Jobs erreicht", $"limit of {MaxParallel} parallel jobs reached"));
        if (!string.IsNullOrEmpty(workingDir) && !Directory.Exists(workingDir))
            return (null, Loc.L("Arbeitsverzeichnis nicht gefunden: ", "Working directory not found: ") + workingDir);

        // The id is the first eight hex digits of a new GUID.
        var id = Guid.NewGuid().ToString("N")[..8];
        bool useCmd = string.Equals(shell, "cmd", StringComparison.OrdinalIgnoreCase);
        var psi = new ProcessStartInfo
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        if (!string.IsNullOrEmpty(workingDir)) psi.WorkingDirectory = workingDir;
        // /d skips cmd AutoRun commands, and /s makes cmd strip only the outer quotes, so the
        // command text reaches cmd unchanged.
        if (useCmd) { psi.FileName = "cmd.exe"; psi.Arguments = "/d /s /c \"" + command + "\""; }
        else
        {
            psi.FileName = "powershell.exe";
            // ArgumentList quotes each element on its own, so the whole command arrives as the
            // single argument to -Command.
            foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-Command", command })
                psi.ArgumentList.Add(a);
        }

        var info = new JobInfo
        {
            Id = id, Command = command.Length > 500 ? command[..500] : command,
            Shell = useCmd ? "cmd" : "powershell", Started = DateTimeOffset.Now
        };
        try
        {
            var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
            var writer = new StreamWriter(new FileStream(LogPath(id), FileMode.Create, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false)) { AutoFlush = true };
            var writerLock = new object();
            void OnData(string? line)
            {
                if (line == null) return;
                // stdout and stderr events arrive on separate threads, and the exit task disposes
                // the writer, so every writer access holds writerLock.
                lock (writerLock)
                {
                    // With the limit reached, the first extra line writes a marker once and every
                    // later line is dropped. For example, a line "abc" adds 5 to LogBytes.
                    if (info.LogBytes >= MaxLogBytes)
                    {
                        if (!info.LogTruncated) { info.LogTruncated = true; writer.WriteLine(Loc.L("[Log-Limit erreicht, weitere Ausgabe verworfen]", "[Log limit reached, further output discarded]")); }
                        return;
                    }
                    writer.WriteLine(line);
                    info.LogBytes += Encoding.UTF8.GetByteCount(line) + 2;
                }
            }
            proc.OutputDataReceived += (_, e) => OnData(e.Data);
            proc.ErrorDataReceived += (_, e) => OnData(e.Data);
            var jobObject = new JobObject(0);
            // A shell that cannot be launched releases the log file, job object and process.
            try { proc.Start(); }
            catch { writer.Dispose(); jobObject.Dispose(); proc.Dispose(); throw; }
            // A failed assignment only warns; the job still runs, and Kill(true) in Cancel and on
            // timeout still ends the process tree.
            if (!jobObject.Assign(proc)) _log.Warn(Loc.L("[Jobs] Job-Object-Zuweisung fehlgeschlagen fuer ", "[Jobs] Job object assignment failed for ") + id);
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            // Registration comes after a successful launch, so a shell that fails to start leaves
            // no entries and no counted running job.
            _jobs[id] = info; _procs[id] = proc; _jobObjects[id] = jobObject;
            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _done[id] = tcs;
            Persist(info);
            _log.Info(Loc.L("[Jobs] gestartet " + id + ": " + info.Command, "[Jobs] started " + id + ": " + info.Command));

            // A value of zero or less means the six-hour cap; 30 gives 30 minutes, and 1000 is cut
            // to 360.
            var limit = TimeSpan.FromMinutes(maxMinutes > 0 ? Math.Min(maxMinutes, MaxRuntimeHours * 60) : MaxRuntimeHours * 60);
            _ = Task.Run(async () =>
            {
                bool timedOut = false;
                try
                {
                    using var cts = new System.Threading.CancellationTokenSource(limit);
                    await proc.WaitForExitAsync(cts.Token);
                }
                catch (OperationCanceledException) { timedOut = true; try { proc.Kill(true); } catch (Exception ex) { Swallow.Log(ex); } }
                try { proc.WaitForExit(); } catch (Exception ex) { Swallow.Log(ex); } // ensure async output handlers done
                lock (writerLock) writer.Dispose();
                info.Ended = DateTimeOffset.Now;
                try { info.ExitCode = proc.ExitCode; } catch (Exception ex) { Swallow.Log(ex); }
                // A job already set to cancelled keeps that state. Otherwise a timeout gives
                // "timeout", exit code 0 gives "done", and any other code gives "failed".
                if (info.State == "running")
                    info.State = timedOut ? "timeout" : (info.ExitCode == 0 ? "done" : "failed");
                Persist(info);
                jobObject.Dispose();
                _jobObjects.TryRemove(id, out _);
                _procs.TryRemove(id, out _);
                proc.Dispose();
                _log.Info(Loc.L($"[Jobs] beendet {id}: {info.State} (Exit {info.ExitCode})", $"[Jobs] finished {id}: {info.State} (exit {info.ExitCode})"));
                // The completion source is signaled only after the final state is persisted and
                // resources are released, so Wait returns the finished job.
                tcs.TrySetResult();
                _done.TryRemove(id, out _);
            });
            return (info, null);
        }
        catch (Exception ex) { return (null, ex.Message); }
    }

    public JobInfo? Get(string id) => _jobs.TryGetValue(id, out var j) ? j : null;
    public List<JobInfo> List() => _jobs.Values.OrderByDescending(j => j.Started).ToList();

    public bool Cancel(string id)
    {
        if (!_jobs.TryGetValue(id, out var j) || j.State != "running") return false;
        // The state is set before the kill, so when the exit task sees the process end it keeps
        // "cancelled" instead of "failed".
        j.State = "cancelled"; j.Ended = DateTimeOffset.Now;
        Persist(j);
        _log.Info(Loc.L("[Jobs] Abbruch angefordert " + id, "[Jobs] cancel requested " + id));
        if (_procs.TryGetValue(id, out var p)) { try { p.Kill(true); } catch (Exception ex) { Swallow.Log(ex); } } // tree-kill (also without Job Object)
        return true;
    }

    public async Task<JobInfo?> Wait(string id, int timeoutSeconds)
    {
        if (!_jobs.TryGetValue(id, out var j)) return null;
        // Finished jobs return at once. The wait lasts 1 to 100 seconds, whatever value is passed,
        // and the job is returned either way, so callers check State.
        if (j.State == "running" && _done.TryGetValue(id, out var tcs))
            await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds, 1, 100))));
        return j;
    }

    /// <summary>Reads the log incrementally. A negative from → tail mode (number of bytes at the end).</summary>
    public (string Text, long Next, bool AtEof) Output(string id, long from, int maxBytes)
    {
        var path = LogPath(id);
        if (!File.Exists(path)) return ("", from, true);
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Tail mode: from = -1000 on a 5000-byte log starts at 4000, and -9000 starts at 0.
        if (from < 0) from = Math.Max(0, fs.Length + from);
        fs.Seek(Math.Min(from, fs.Length), SeekOrigin.Begin);
        var buf = new byte[Math.Clamp(maxBytes, 1, 1_000_000)];
        int n = fs.Read(buf, 0, buf.Length);
        // Next is the offset to pass on the following call. AtEof compares against the length at
        // open time, so a running job may still append more.
        return (Encoding.UTF8.GetString(buf, 0, n), from + n, from + n >= fs.Length);
    }

    public void Dispose()
    {
        // Releases the job objects still tracked for running jobs.
        foreach (var o in _jobObjects.Values) o.Dispose();
    }
}
