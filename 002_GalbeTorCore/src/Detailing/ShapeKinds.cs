/*
 * Bar and stirrup shape names as strings, with further holders aliasing them, so a shape stored
 * under any holder's constant compares equal.
 */
namespace GalbeTor.Core.Detailing;

/// <summary>Bar shape kinds; the other holders of shape kinds refer to these.</summary>
public static class BarShapeKind
{
    public const string Straight = "Straight", L = "L", U = "U", Z = "Z", Hook = "Hook", Return90 = "Return90",
        ES2 = "ES2", ES3 = "ES3", IS3 = "IS3", Top135 = "Top135", Bottom135 = "Bottom135", Trapezoid = "Trapezoid",
        Arc = "Arc", AngledL = "AngledL", AngledU = "AngledU", Custom = "Custom";
}

public static class BarShapeNames
{
    public const string L = BarShapeKind.L, U = BarShapeKind.U, Z = BarShapeKind.Z;
}

/// <summary>Stirrup shapes, as StirrupShapeParameters names them; the other holders refer to these.</summary>
public static class StirrupShapeKinds
{
    /// <summary>
    /// Names and values differ: CircularHoop holds "Circular" and LateralCore holds "TiedHoop";
    /// StirrupShapeFactory matches shape.Shape against Rectangular and CircularHoop.
    /// </summary>
    public const string Rectangular = "RectangularHoop", CircularHoop = "Circular", LateralCore = "TiedHoop";
}

public static class StirrupShapeType
{
    public const string Circular = StirrupShapeKinds.CircularHoop;
}

public static class StirrupShapes
{
    public const string HTie = StirrupShapeKinds.LateralCore;
}

public static class BarShapeVocabulary
{
    public const string ClosedRectangular = StirrupShapeKinds.Rectangular, ClosedRectangularLeft = StirrupShapeKinds.LateralCore;
}

public static class ColumnFormworkShapes
{
    /// <summary>
    /// Circular has the same string as StirrupShapeKinds.CircularHoop, so the value alone cannot
    /// tell a column outline from a link shape.
    /// </summary>
    public const string Rectangular = "Rectangular", Square = "Square", Circular = "Circular";
}
