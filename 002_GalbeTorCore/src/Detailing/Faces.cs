/*
 * String constants for beam faces, section-bar rows and a beam detailing scheme; three holders
 * only alias BeamDetailingPlan or BeamSectionCornerMask, so their values compare equal to those
 * sources.
 */
namespace GalbeTor.Core.Detailing;

// Beam faces are BeamDetailingPlan's TopFace and BottomFace; section-bar rows are
// BeamSectionCornerMask's, the rows SectionBarReference accepts.

public static class LandsConstants
{
    public const string TopFace = BeamDetailingPlan.TopFace, BottomFace = BeamDetailingPlan.BottomFace;
}

public static class BeamBarFace
{
    public const string Bottom = BeamDetailingPlan.BottomFace;
}

public static class BeamSectionCornerMask
{
    public const string Top = "Top", Bottom = "Bottom", Left = "Left", Right = "Right";
}

public static class RoleNames
{
    /// <summary>
    /// RoleNames has no right-hand vertical role; Right is reachable only through
    /// BeamSectionCornerMask.
    /// </summary>
    public const string SectionBarHorizontalBottom = BeamSectionCornerMask.Bottom, SectionBarHorizontalTop = BeamSectionCornerMask.Top,
        SectionBarVerticalLeft = BeamSectionCornerMask.Left;
}

public static class BeamDetailingSchemes
{
    public const string ContinuousUShape = "ContinuousUShape";
}
