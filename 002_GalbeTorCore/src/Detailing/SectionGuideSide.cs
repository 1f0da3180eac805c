namespace GalbeTor.Core.Detailing;

/// <summary>One centreline side. Rows are 0..8.</summary>
public sealed record SectionGuideSide(int Rows = 1, int Points = 3);
