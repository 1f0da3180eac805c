namespace GalbeTor.Core.Detailing;

/// <summary>One rendered BOM sheet row tied to a membership query.</summary>
public sealed record CrossSectionRow(string SourceId, string Row);
