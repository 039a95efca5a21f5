namespace BelteVio.Services;

/// <summary>One stored old state of a path before a destructive file operation.</summary>
public sealed record TrashEntry(string Id, DateTimeOffset T, string Action, string Original, string Stored, bool IsDir, long Size, string Sha);
