// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// A dimension: its definition points, its text (empty: the measurement), and its own copy of the
/// dimension settings, taken from its style when made and by <see cref="SetDimstyleData"/>.
/// </summary>
public abstract class Dimension : Entity
{
    private DimStyleTableRecord _data = new();

    protected Dimension(ObjectId dimensionStyle, string dimensionText)
    {
        DimensionText = dimensionText;
        DimensionStyle = dimensionStyle;
        if (dimensionStyle.Target is DimStyleTableRecord style) _data = (DimStyleTableRecord)style.Clone();
    }

    public ObjectId DimensionStyle { get; set; }

    public string DimensionText { get; set; }

    public Point3d TextPosition { get; set; }

    public ObjectId DimBlockId { get; set; }

    public AnnotativeStates Annotative { get => _data.Annotative; set => _data.Annotative = value; }

    public double Dimasz { get => _data.Dimasz; set => _data.Dimasz = value; }

    public int Dimdec { get => _data.Dimdec; set => _data.Dimdec = value; }

    public double Dimexe { get => _data.Dimexe; set => _data.Dimexe = value; }

    public double Dimexo { get => _data.Dimexo; set => _data.Dimexo = value; }

    public double Dimgap { get => _data.Dimgap; set => _data.Dimgap = value; }

    public double Dimlfac { get => _data.Dimlfac; set => _data.Dimlfac = value; }

    public string Dimpost { get => _data.Dimpost; set => _data.Dimpost = value; }

    public double Dimscale { get => _data.Dimscale; set => _data.Dimscale = value; }

    public int Dimtad { get => _data.Dimtad; set => _data.Dimtad = value; }

    public double Dimtxt { get => _data.Dimtxt; set => _data.Dimtxt = value; }

    /// <summary>The measured value: a distance in drawing units, or an angle in radians.</summary>
    public abstract double Measurement { get; }

    public void SetDimstyleData(DimStyleTableRecord style) => _data = (DimStyleTableRecord)style.Clone();

    public DimStyleTableRecord GetDimstyleData() => (DimStyleTableRecord)_data.Clone();

    /// <summary>Nothing is drawn here, so the block of lines and arrows is not built.</summary>
    public void RecomputeDimensionBlock(bool forceUpdate)
    {
    }

    /// <summary>
    /// This stub's box covers only the definition points from Points(), leaving out the text
    /// position, text, arrows and dimension lines, whereas AutoCAD's extents cover the dimension's
    /// drawn block.
    /// </summary>
    public override Extents3d GeometricExtents
    {
        get
        {
            var extents = new Extents3d();
            foreach (var point in Points()) extents.AddPoint(point);
            return extents;
        }
    }

    public override void TransformBy(Matrix3d transform)
    {
        TextPosition = TextPosition.TransformBy(transform);
        Move(transform);
    }

    public override object Clone()
    {
        var copy = (Dimension)base.Clone();
        copy._data = (DimStyleTableRecord)_data.Clone();
        return copy;
    }

    private protected abstract IEnumerable<Point3d> Points();

    private protected abstract void Move(Matrix3d transform);
}

/// <summary>A linear dimension measured along the direction of its rotation.</summary>
public sealed class RotatedDimension : Dimension
{
    public RotatedDimension()
        : base(ObjectId.Null, string.Empty)
    {
    }

    public RotatedDimension(double rotation, Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint, string dimensionText, ObjectId dimensionStyle)
        : base(dimensionStyle, dimensionText)
    {
        Rotation = rotation;
        XLine1Point = line1Point;
        XLine2Point = line2Point;
        DimLinePoint = dimensionLinePoint;
        TextPosition = dimensionLinePoint;
    }

    public double Rotation { get; set; }

    public Point3d XLine1Point { get; set; }

    public Point3d XLine2Point { get; set; }

    public Point3d DimLinePoint { get; set; }

    public override double Measurement => Math.Abs((XLine2Point - XLine1Point).DotProduct(new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0))) * Dimlfac;

    private protected override IEnumerable<Point3d> Points() => [XLine1Point, XLine2Point, DimLinePoint];

    private protected override void Move(Matrix3d transform)
    {
        var direction = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(transform);
        Rotation = Math.Atan2(direction.Y, direction.X);
        XLine1Point = XLine1Point.TransformBy(transform);
        XLine2Point = XLine2Point.TransformBy(transform);
        DimLinePoint = DimLinePoint.TransformBy(transform);
    }
}

/// <summary>A linear dimension measured along the line through its two points.</summary>
public sealed class AlignedDimension : Dimension
{
    internal AlignedDimension()
        : base(ObjectId.Null, string.Empty)
    {
    }

    public Point3d XLine1Point { get; set; }

    public Point3d XLine2Point { get; set; }

    public Point3d DimLinePoint { get; set; }

    public override double Measurement => XLine1Point.DistanceTo(XLine2Point) * Dimlfac;

    private protected override IEnumerable<Point3d> Points() => [XLine1Point, XLine2Point, DimLinePoint];

    private protected override void Move(Matrix3d transform)
    {
        XLine1Point = XLine1Point.TransformBy(transform);
        XLine2Point = XLine2Point.TransformBy(transform);
        DimLinePoint = DimLinePoint.TransformBy(transform);
    }
}

/// <summary>A diameter across from one chord point to the far one.</summary>
public sealed class DiametricDimension : Dimension
{
    /// <summary>
    /// This stub ignores leaderLength and stores no leader length, unlike AutoCAD, which keeps it
    /// as the dimension's LeaderLength.
    /// </summary>
    public DiametricDimension(Point3d chordPoint, Point3d farChordPoint, double leaderLength, string dimensionText, ObjectId dimensionStyle)
        : base(dimensionStyle, dimensionText)
    {
        ChordPoint = chordPoint;
        FarChordPoint = farChordPoint;
        TextPosition = chordPoint;
    }

    public Point3d ChordPoint { get; set; }

    public Point3d FarChordPoint { get; set; }

    public override double Measurement => ChordPoint.DistanceTo(FarChordPoint) * Dimlfac;

    private protected override IEnumerable<Point3d> Points() => [ChordPoint, FarChordPoint];

    private protected override void Move(Matrix3d transform)
    {
        ChordPoint = ChordPoint.TransformBy(transform);
        FarChordPoint = FarChordPoint.TransformBy(transform);
    }
}

/// <summary>A radius from the centre to a chord point.</summary>
public sealed class RadialDimension : Dimension
{
    internal RadialDimension()
        : base(ObjectId.Null, string.Empty)
    {
    }

    public Point3d Center { get; set; }

    public Point3d ChordPoint { get; set; }

    public override double Measurement => Center.DistanceTo(ChordPoint) * Dimlfac;

    private protected override IEnumerable<Point3d> Points() => [Center, ChordPoint];

    private protected override void Move(Matrix3d transform)
    {
        Center = Center.TransformBy(transform);
        ChordPoint = ChordPoint.TransformBy(transform);
    }
}

/// <summary>Angular dimensions, which the plug-in only recognises by type; nothing here makes them.</summary>
public sealed class LineAngularDimension2 : Dimension
{
    internal LineAngularDimension2()
        : base(ObjectId.Null, string.Empty)
    {
    }

    /// <summary>
    /// In this stub reading Measurement throws, unlike AutoCAD, which returns the angle between the
    /// lines in radians.
    /// </summary>
    public override double Measurement => throw new NotSupportedException("The stand-in makes no angular dimensions.");

    private protected override IEnumerable<Point3d> Points() => [];

    private protected override void Move(Matrix3d transform)
    {
    }
}

public sealed class Point3AngularDimension : Dimension
{
    internal Point3AngularDimension()
        : base(ObjectId.Null, string.Empty)
    {
    }

    /// <summary>
    /// As with the other angular dimension, reading Measurement throws here, whereas AutoCAD
    /// returns the measured angle in radians.
    /// </summary>
    public override double Measurement => throw new NotSupportedException("The stand-in makes no angular dimensions.");

    private protected override IEnumerable<Point3d> Points() => [];

    private protected override void Move(Matrix3d transform)
    {
    }
}
