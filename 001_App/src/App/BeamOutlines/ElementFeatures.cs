namespace App.BeamOutlines;

/// <summary>
/// What a selected entity carries; one entity can carry several, and
/// <see cref="TypeFlagResolver"/> picks the one that decides how it is edited.
/// </summary>
[Flags]
internal enum ElementFeatures
{
    Unsupported = 0,
    Bar = 1 << 0,
    Beam = 1 << 1,
    Column = 1 << 2,
    Constructive = 1 << 3,
    Distribution = 1 << 4,
    Mesh = 1 << 5,
    NativeGrips = 1 << 6,
    SectionCallout = 1 << 7,
    SectionRow = 1 << 8,
    SlabBars = 1 << 9,
    Spiral = 1 << 10,
    TrapezoidalDistribution = 1 << 11,
}
