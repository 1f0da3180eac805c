namespace GalbeTor.Core.Diagnostics;

/// <summary>
/// State marker of one diagnostic session, written as JSON beside its log so that a later session
/// can tell how it ended.
/// </summary>
public sealed record DiagnosticState
{
    public string SessionId { get; init; } = string.Empty;
    public string Component { get; init; } = string.Empty;
    public int ProcessId { get; init; }
    public long ProcessStartUtcTicks { get; init; }
    public DateTimeOffset StartedUtc { get; init; }
    public DateTimeOffset HeartbeatUtc { get; init; }
    public Dictionary<string, string> Environment { get; init; } = new();
    public string? CurrentCommand { get; init; }
    public string? LastCommand { get; init; }
    public string? DocumentToken { get; init; }
    public bool HasIncident { get; init; }
    public DiagnosticException? LastError { get; init; }
    public bool Completed { get; init; }
    public string? EndReason { get; init; }
    public bool Recovered { get; init; }
}
