namespace App.BeamOutlines;

/// <summary>The options of an extracted-bar detail block: its scales and what its text shows.</summary>
internal sealed record ExtractedBarOptions
{
    public int SheetScale { get; init; }
    public int DetailScale { get; init; }
    public bool ShowGrade { get; init; }
    public bool SegmentLengths { get; init; }
}
