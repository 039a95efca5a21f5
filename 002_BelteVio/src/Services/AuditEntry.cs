/*
 * Immutable record for one audit entry: a timestamp plus Tool, St, Ms, Args and Err.
 */
using System.Text.Json;

namespace BelteVio.Services;

public sealed record AuditEntry(DateTimeOffset T, string Tool, string St, long Ms, string Args, string Err);
