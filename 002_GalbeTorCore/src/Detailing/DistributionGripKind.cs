namespace GalbeTor.Core.Detailing;

/// <summary>
/// Selectable drag grips exposed by a distribution-bar entity.
/// </summary>
public enum DistributionGripKind
{
    /// <summary>
    /// The eight edge and corner handles plus Move and ZoneBoundary. BottomLeft is zero and the
    /// default.
    /// </summary>
    BottomLeft,
    Bottom,
    BottomRight,
    Left,
    Move,
    Right,
    TopLeft,
    Top,
    TopRight,
    ZoneBoundary
}
