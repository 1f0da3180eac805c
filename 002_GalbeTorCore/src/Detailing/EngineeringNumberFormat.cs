namespace GalbeTor.Core.Detailing;

/// <summary>The culture-invariant format of the numbers that identify placements.</summary>
public sealed record EngineeringNumberFormat(string Invariant);
