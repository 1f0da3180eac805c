namespace GalbeTor.Core.Detailing;

public sealed partial record BeamDetailingPlan
{
    public const string SingleSpan = "SingleSpan", ThreeSpan = "ThreeSpan", Cantilever = "Cantilever";
    public const string Rectangular = StirrupShapeKinds.Rectangular, TSection = "TSection", IBeam = "IBeam";
    /// <summary>
    /// FaceTop, FaceBottom and Top alias the same two strings, so any of them compares equal to
    /// TopFace or BottomFace.
    /// </summary>
    public const string TopFace = "top", BottomFace = "bottom", FaceTop = TopFace, FaceBottom = BottomFace, Top = TopFace;
    public const string WebRegion = "strip", FlangeRegion = "flange";
    /// <summary>
    /// The automatic layout is stored as "line".
    /// </summary>
    public const string SectionBarLayoutAuto = "line", SectionBarLayoutStart = "start", SectionBarLayoutCenter = "center", SectionBarLayoutEnd = "end";
    public const string MiddleSection = "Middle";
}
