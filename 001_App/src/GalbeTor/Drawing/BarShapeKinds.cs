namespace GalbeTor.Drawing;

/// <summary>Shape kinds of the bar data stored on a line.</summary>
internal static class BarShapeKinds
{
    // The one shape BarEntityData accepts.
    internal const string Line = "straight-open";
}
