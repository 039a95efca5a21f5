/*
 * Record pairing a use count with the time of the latest use.
 */
namespace BelteVio.Services;

public sealed record UsageEntry(long Count, DateTimeOffset Last);
