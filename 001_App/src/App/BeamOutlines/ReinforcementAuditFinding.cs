namespace App.BeamOutlines;

/// <summary>
/// One finding of the reinforcement audit: its code, title, what was found, what to do about it,
/// and the handles of the hosts it concerns.
/// </summary>
public sealed record ReinforcementAuditFinding(string Code, string Title, string Message, string Remedy, IReadOnlyList<string> Targets)
{
    /// <summary>"Error" for a fault; any other value is shown as a warning.</summary>
    public string Severity { get; init; } = "Warning";
}
