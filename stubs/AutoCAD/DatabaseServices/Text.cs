// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public enum TextHorizontalMode
{
    TextLeft = 0,
    TextCenter = 1,
}

public enum TextVerticalMode
{
    TextBase = 0,
    TextVerticalMid = 2,
    TextVertMid = TextVerticalMid,
}

public enum AttachmentPoint
{
    TopLeft = 1,
    MiddleCenter = 5,
}

/// <summary>How much room text takes here, where no font is drawn: a character is as wide as it is high.</summary>
internal static class TextBox
{
    /// <summary>The box (in the text's own axes, from its left base point) of a line of text.</summary>
    internal static (double Width, double Height) Size(string text, double height, double widthFactor) =>
        (text.Length * height * widthFactor, height);

    internal static Extents3d Around(Point3d origin, double rotation, Vector3d normal, double left, double bottom, double right, double top)
    {
        var place = Matrix3d.Displacement(origin - Point3d.Origin) * Matrix3d.PlaneToWorld(normal) * Matrix3d.Rotation(rotation, Vector3d.ZAxis, Point3d.Origin);
        var extents = new Extents3d();
        foreach (var (x, y) in new[] { (left, bottom), (right, bottom), (right, top), (left, top) })
            extents.AddPoint(new Point3d(x, y, 0).TransformBy(place));
        return extents;
    }

    /// <summary>The rotation an X axis turned by <paramref name="rotation"/> has after the transform.</summary>
    internal static double Rotated(double rotation, Matrix3d transform, Vector3d normal)
    {
        var x = new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0).TransformBy(Matrix3d.PlaneToWorld(normal)).TransformBy(transform);
        var local = x.TransformBy(Matrix3d.WorldToPlane(normal.TransformBy(transform)));
        return Math.Atan2(local.Y, local.X);
    }
}

/// <summary>
/// One line of text. Left and base aligned text stands at its position; otherwise
/// <see cref="AdjustAlignment"/> places it from its alignment point.
/// </summary>
public class DBText : Entity
{
    public string TextString { get; set; } = string.Empty;

    public Point3d Position { get; set; }

    public Point3d AlignmentPoint { get; set; }

    public double Height { get; set; }

    public double Rotation { get; set; }

    public double WidthFactor { get; set; } = 1;

    public Vector3d Normal { get; set; } = Vector3d.ZAxis;

    public TextHorizontalMode HorizontalMode { get; set; }

    public TextVerticalMode VerticalMode { get; set; }

    public ObjectId TextStyleId { get; set; }

    public override Extents3d GeometricExtents
    {
        get
        {
            var (width, height) = TextBox.Size(TextString, Height, WidthFactor);
            return TextBox.Around(Position, Rotation, Normal, 0, 0, width, height);
        }
    }

    /// <summary>Sets the position from the alignment point by the text's box and its modes.</summary>
    public void AdjustAlignment(Database database)
    {
        if (HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase) return;
        var (width, height) = TextBox.Size(TextString, Height, WidthFactor);
        double dx = HorizontalMode switch
        {
            TextHorizontalMode.TextCenter => width / 2,
            _ => 0,
        };
        double dy = VerticalMode switch
        {
            TextVerticalMode.TextVerticalMid => height / 2,
            _ => 0,
        };
        var offset = new Vector3d(-dx * Math.Cos(Rotation) + dy * Math.Sin(Rotation), -dx * Math.Sin(Rotation) - dy * Math.Cos(Rotation), 0)
            .TransformBy(Matrix3d.PlaneToWorld(Normal));
        Position = AlignmentPoint + offset;
    }

    public override void TransformBy(Matrix3d transform)
    {
        Rotation = TextBox.Rotated(Rotation, transform, Normal);
        Position = Position.TransformBy(transform);
        AlignmentPoint = AlignmentPoint.TransformBy(transform);
        var normal = Normal.TransformBy(transform);
        Normal = normal / normal.Length;
        Height *= transform.UniformScale;
    }
}

/// <summary>An attribute's definition in a block; an insert of the block doesn't show it.</summary>
public sealed class AttributeDefinition : DBText
{
}

/// <summary>An attribute's value on an insert, placed in the insert's own space.</summary>
public sealed class AttributeReference : DBText
{
    public bool Invisible { get; set; }
}

/// <summary>Paragraph text at a location, attached there by its attachment point.</summary>
public sealed class MText : Entity
{
    public string Contents { get; set; } = string.Empty;

    public Point3d Location { get; set; }

    public double TextHeight { get; set; }

    public double Width { get; set; }

    public double Rotation { get; set; }

    internal Vector3d Normal { get; set; } = Vector3d.ZAxis;

    public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;

    public ObjectId TextStyleId { get; set; }

    public bool BackgroundFill { get; set; }

    public bool UseBackgroundColor { get; set; }

    /// <summary>The box of its lines (split at "\P" and new lines), each as TextBox sizes it; the
    /// attachment (1-9: top, middle, bottom rows of left, centre, right) places the box.</summary>
    public override Extents3d GeometricExtents
    {
        get
        {
            var lines = Contents.Replace("\\P", "\n").Split('\n');
            double width = Width > 0 ? Width : lines.Max(l => TextBox.Size(l, TextHeight, 1).Width);
            double height = lines.Length * TextHeight;
            int column = ((int)Attachment - 1) % 3, row = ((int)Attachment - 1) / 3;
            double left = -column * width / 2, top = row * height / 2;
            return TextBox.Around(Location, Rotation, Normal, left, top - height, left + width, top);
        }
    }

    public override void TransformBy(Matrix3d transform)
    {
        Rotation = TextBox.Rotated(Rotation, transform, Normal);
        Location = Location.TransformBy(transform);
        var normal = Normal.TransformBy(transform);
        Normal = normal / normal.Length;
        TextHeight *= transform.UniformScale;
        Width *= transform.UniformScale;
    }
}
