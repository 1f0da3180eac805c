namespace GalbeTor.Core.Updates;

/// <summary>Outcome of an update check; Version is the newest release when the feed gave one.</summary>
public sealed record UpdateCheckResult(UpdateCheckStatus Status, Version? Version = null);
