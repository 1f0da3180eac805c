/*
 * Every constant resolves to the line or the arc value, so a check against any alias only tells
 * lines from arcs.
 */
using GalbeTor.Core.Persistence;

namespace GalbeTor.Core.Detailing;

// Holders of the segment kind; BarPathSegment defines the two values, "line" and "arc".

public static class BarPathSegmentKind
{
    public const string Line = BarPathSegment.KindLine, Straight = BarPathSegment.KindLine;
    /// <summary>
    /// ArcCounterClockwise carries no direction; an arc's sense lives in
    /// BarPathSegment.CounterClockwise, which StirrupShapeFactory sets and mirrors.
    /// </summary>
    public const string Arc = BarPathSegment.KindArc, ArcCounterClockwise = BarPathSegment.KindArc;
}

public static class BarPathSegmentKinds
{
    public const string Line = BarPathSegment.KindLine, Arc = BarPathSegment.KindArc, PrivateRoll = BarPathSegment.KindArc;
}

public static class BarPathSegmentKindValues
{
    public const string Line = BarPathSegment.KindLine, Arc = BarPathSegment.KindArc;
}

public static class BarSegmentKind
{
    /// <summary>
    /// Hook has the arc value, so a test against Hook matches every arc segment, not only hook
    /// bends.
    /// </summary>
    public const string Line = BarPathSegment.KindLine, Arc = BarPathSegment.KindArc, Hook = BarPathSegment.KindArc;
}

public static class BarSegmentKinds
{
    public const string Line = BarPathSegment.KindLine, Arc = BarPathSegment.KindArc;
}

public static class BarPathKinds
{
    public const string Straight = BarPathSegment.KindLine;
}

public static class BarBendingDimensionKinds
{
    public const string Straight = BarPathSegment.KindLine, Arc = BarPathSegment.KindArc;
}
