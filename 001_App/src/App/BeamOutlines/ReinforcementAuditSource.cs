using GalbeTor.Core.Persistence;

namespace App.BeamOutlines;

/// <summary>
/// One audited host: its handle, its bar when it could be read, or why it could not.
/// </summary>
internal sealed record ReinforcementAuditSource(string Handle, BarCurveDocument? Bar, string? Failure);
