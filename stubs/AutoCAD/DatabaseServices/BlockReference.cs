// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// An insert of a block: the block's entities placed by <see cref="BlockTransform"/>, which scales
/// by the scale factors, turns by the rotation about the normal, and moves the origin to the position.
/// </summary>
public class BlockReference : Entity
{
    public BlockReference(Point3d position, ObjectId blockTableRecord)
    {
        Position = position;
        BlockTableRecord = blockTableRecord;
    }

    public Point3d Position { get; set; }

    public double Rotation { get; set; }

    public Scale3d ScaleFactors { get; set; } = new(1);

    public Vector3d Normal { get; set; } = Vector3d.ZAxis;

    public ObjectId BlockTableRecord { get; set; }

    public AttributeCollection AttributeCollection { get; } = new();

    public Matrix3d BlockTransform
    {
        get
        {
            var scale = new Matrix3d([ScaleFactors.X, 0, 0, 0, 0, ScaleFactors.Y, 0, 0, 0, 0, ScaleFactors.Z, 0, 0, 0, 0, 1]);
            return Matrix3d.Displacement(Position - Point3d.Origin) * Matrix3d.PlaneToWorld(Normal)
                * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin) * scale;
        }
    }

    public override Extents3d GeometricExtents
    {
        get
        {
            var extents = new Extents3d();
            foreach (var entity in Placed()) extents.AddExtents(entity.GeometricExtents);
            return extents;
        }
    }

    /// <summary>Takes the transform on: position, normal, rotation and scale are read back from the product.</summary>
    public override void TransformBy(Matrix3d transform)
    {
        var before = BlockTransform;
        Vector3d x = Vector3d.XAxis.TransformBy(before).TransformBy(transform);
        Vector3d y = Vector3d.YAxis.TransformBy(before).TransformBy(transform);
        Vector3d z = Vector3d.ZAxis.TransformBy(before).TransformBy(transform);
        Position = Point3d.Origin.TransformBy(before).TransformBy(transform);
        Normal = z / z.Length;
        bool mirrored = x.CrossProduct(y).DotProduct(z) < 0;
        var direction = (mirrored ? -x : x).TransformBy(Matrix3d.WorldToPlane(Normal));
        Rotation = Math.Atan2(direction.Y, direction.X);
        if (Rotation < 0) Rotation += 2 * Math.PI;
        var yDirection = Vector3d.YAxis.TransformBy(Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)).TransformBy(Matrix3d.PlaneToWorld(Normal));
        ScaleFactors = new Scale3d(mirrored ? -x.Length : x.Length, y.DotProduct(yDirection), z.Length);
    }

    /// <summary>Adds copies of the block's entities, placed as this reference places them.</summary>
    public void Explode(DBObjectCollection entitySet)
    {
        foreach (var entity in Placed()) entitySet.Add(entity);
    }

    private IEnumerable<Entity> Placed()
    {
        if (BlockTableRecord.Target is not BlockTableRecord block) yield break;
        var transform = BlockTransform;
        foreach (var entity in block.Entities)
        {
            var copy = (Entity)entity.Clone();
            copy.TransformBy(transform);
            yield return copy;
        }
    }
}
