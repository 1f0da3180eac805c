namespace GalbeTor.Core.Detailing;

/// <summary>
/// Viewing direction for the beam detailing views. Top / Bottom /
/// Left / Right are the standard orthographic axes. Isometric is a 3D
/// projection of the model.
/// </summary>
public enum BeamViewDirection
{
    /// <summary>
    /// The summary above leaves out Front. As the first member it is zero, so an unset direction
    /// means Front.
    /// </summary>
    Front,
    Top,
    Bottom,
    Left,
    Right,
    Isometric
}
