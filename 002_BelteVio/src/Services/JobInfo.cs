namespace BelteVio.Services;

/// <summary>
/// Metadata of one background job, kept as data\jobs\&lt;id&gt;.json. State is "running", then
/// "done", "failed", "timeout", "cancelled" or "abandoned".
/// </summary>
public class JobInfo
{
    public string Id { get; set; } = "";
    public string Command { get; set; } = "";
    public string Shell { get; set; } = "";
    public DateTimeOffset Started { get; set; }
    public DateTimeOffset? Ended { get; set; }
    public int? ExitCode { get; set; }
    public string State { get; set; } = "running";
    public long LogBytes { get; set; }
    public bool LogTruncated { get; set; }
}
