namespace GalbeTor.Core.Bending;

/// <summary>Kind of a bending dimension: its segment's kind.</summary>
internal static class BarBendingDimensionKind
{
    // A straight side: the kind BarPathSegment gives a straight segment.
    internal const string Side = "line";
}
