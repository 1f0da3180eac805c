namespace GalbeTor.Drawing;

/// <summary>Shape kinds of the single-path bar record (BarEntityData.ShapeKind).</summary>
public static class BarShapeKinds
{
    public const string Line = "straight-open";
}
