/*
 * Tests the background job service through its MCP tools and directly: running a PowerShell job
 * and reading its output, the cap on running jobs, refusal of bad input, reload of saved job files
 * and reading output by offset. Some tests write .json and .log files into the jobs folder under
 * AppPaths.DataDir before building a JobService, which picks them up when it is constructed. The
 * class therefore runs serially with the other DataDir tests. Ids get a random five-character
 * suffix so the files of different tests don't collide.
 */
using System.Text.Json;
using BelteVio.Helpers;
using BelteVio.Services;

namespace BelteVio.Tests;

/// <summary>JobService, TrashService and SecretService keep fixed files under AppPaths.DataDir, so their tests run one after another.</summary>
[CollectionDefinition("DataDir")]
public class DataDirCollection;

[Collection("DataDir")]
public class JobServiceTests
{
    /// <summary>
    /// JobService keeps each job as &lt;id&gt;.json and its output as &lt;id&gt;.log here, and the
    /// tests write these files directly.
    /// </summary>
    private static readonly string Dir = Path.Combine(AppPaths.DataDir, "jobs");

    [Fact]
    public async Task Tools_PowerShellJobRunsAndReportsOutput()
    {
        using var jobs = new JobService(McpHarness.Log);
        using var mcp = new McpHarness(SystemTools.Create(jobs, new TrashService(McpHarness.Log), new SecretService(McpHarness.Log)));
        // job_start replies with the job as JSON, and its Id drives the later calls. If the start
        // fails, err is true and the reply text becomes the assert message.
        var (started, err) = await mcp.CallAsync("job_start", new { command = "Write-Output one; Write-Output two" });
        Assert.False(err, started);
        var id = JsonDocument.Parse(started).RootElement.GetProperty("Id").GetString()!;
        // The test relies on wait_seconds holding the reply until the job ends, up to 60 seconds,
        // so State is checked once without polling.
        var (status, _) = await mcp.CallAsync("job_status", new { id, wait_seconds = 60 });
        Assert.Equal("done", JsonDocument.Parse(status).RootElement.GetProperty("State").GetString());
        var (output, _) = await mcp.CallAsync("job_output", new { id });
        // Carriage returns are removed so the check holds for CRLF and LF line endings alike.
        Assert.Equal("one\ntwo\n", JsonDocument.Parse(output).RootElement.GetProperty("text").GetString()!.Replace("\r", ""));
        Assert.Contains(id, (await mcp.CallAsync("job_list")).Text);
        // Cancelling a job that has already finished answers false.
        Assert.Contains("false", (await mcp.CallAsync("job_cancel", new { id })).Text);
        Assert.True((await mcp.CallAsync("job_status", new { id = "unknown" })).IsError);
    }

    [Fact]
    public async Task Start_LimitCountsRunningJobsOnly_CancelledStaysCancelled()
    {
        using var jobs = new JobService(McpHarness.Log);
        // Fills every slot with MaxParallel jobs that sleep 30 seconds, so none of them ends
        // during the test.
        var running = Enumerable.Range(0, JobService.MaxParallel).Select(_ => jobs.Start("sleep 30", "cmd", null, 1).Info!).ToList();
        try
        {
            var refused = jobs.Start("sleep 30", "cmd", null, 1);
            Assert.Null(refused.Info);
            Assert.NotNull(refused.Error);
            Assert.True(jobs.Cancel(running[0].Id));
            // Polls up to 100 times at 100 ms, about 10 seconds, until the killed process reports
            // an exit code.
            for (int i = 0; i < 100 && running[0].ExitCode == null; i++) await Task.Delay(100);
            Assert.NotEqual(0, running[0].ExitCode);
            // A cancelled job keeps the state "cancelled" even though its exit code is non-zero.
            Assert.Equal("cancelled", running[0].State);
            // With one job cancelled, a new start fits again, which shows the limit counts only
            // running jobs.
            running.Add(jobs.Start("sleep 30", "cmd", null, 1).Info!);
        }
        finally { foreach (var j in running) jobs.Cancel(j.Id); }
    }

    [Theory]
    [InlineData(" ", null)]
    [InlineData("echo x", "/no/such/dir")]
    public void Start_RefusesEmptyCommandAndMissingWorkingDir(string command, string? workingDir)
    {
        using var jobs = new JobService(McpHarness.Log);
        var (info, error) = jobs.Start(command, "cmd", workingDir, 1);
        Assert.Null(info);
        Assert.NotNull(error);
    }

    [Fact]
    public void Load_MarksRunningAbandoned_DropsExpired()
    {
        Directory.CreateDirectory(Dir);
        string running = "run" + Guid.NewGuid().ToString("N")[..5], old = "old" + Guid.NewGuid().ToString("N")[..5];
        File.WriteAllText(Path.Combine(Dir, running + ".json"), JsonSerializer.Serialize(new JobInfo { Id = running, State = "running" }));
        File.WriteAllText(Path.Combine(Dir, old + ".json"), JsonSerializer.Serialize(new JobInfo { Id = old, State = "done" }));
        File.WriteAllText(Path.Combine(Dir, old + ".log"), "x");
        // Backdates the done job's file to one day past RetentionDays so the load treats it as
        // expired.
        File.SetLastWriteTime(Path.Combine(Dir, old + ".json"), DateTime.Now.AddDays(-JobService.RetentionDays - 1));

        using var jobs = new JobService(McpHarness.Log);
        // A job saved as "running" has no process after reload, so it is marked abandoned, given
        // an end time and written back to its file.
        Assert.Equal("abandoned", jobs.Get(running)!.State);
        Assert.NotNull(jobs.Get(running)!.Ended);
        Assert.Contains("abandoned", File.ReadAllText(Path.Combine(Dir, running + ".json")));
        Assert.Null(jobs.Get(old));
        Assert.False(File.Exists(Path.Combine(Dir, old + ".json")) || File.Exists(Path.Combine(Dir, old + ".log")));
    }

    /// <summary>
    /// Worked cases over the ten-byte log "0123456789". From 3 with 4 bytes gives "3456", next 7,
    /// not at the end. From 7 reads the last three bytes and ends at 10. A negative from reads that
    /// many bytes from the tail, so -4 gives "6789". -100 reaches past the start and begins at 0,
    /// and 2 bytes give "01" with next 2.
    /// </summary>
    [Theory]
    [InlineData(3, 4, "3456", 7, false)]
    [InlineData(7, 100, "789", 10, true)]
    [InlineData(-4, 100, "6789", 10, true)]
    [InlineData(-100, 2, "01", 2, false)]
    public void Output_ReadsFromOffsetOrTail(long from, int maxBytes, string text, long next, bool atEof)
    {
        var id = "out" + Guid.NewGuid().ToString("N")[..5];
        Directory.CreateDirectory(Dir);
        File.WriteAllText(Path.Combine(Dir, id + ".log"), "0123456789");
        using var jobs = new JobService(McpHarness.Log);
        // Only a .log is written, so Output reads the log by id without a job record. It returns
        // the text, the offset to read from next, and whether that offset is the end of the file.
        Assert.Equal((text, next, atEof), jobs.Output(id, from, maxBytes));
    }
}
