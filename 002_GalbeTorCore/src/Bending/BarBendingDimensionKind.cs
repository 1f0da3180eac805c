using GalbeTor.Core.Persistence;

namespace GalbeTor.Core.Bending;

/// <summary>Kinds of a bending dimension; a dimension takes the kind of its segment, and a side is a line.</summary>
public static class BarBendingDimensionKind
{
    public const string Side = BarPathSegment.KindLine;
}
