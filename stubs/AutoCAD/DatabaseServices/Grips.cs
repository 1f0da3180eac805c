// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using System.Collections.ObjectModel;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

[Flags]
public enum GetGripPointsFlags
{
}

[Flags]
public enum MoveGripPointsFlags
{
}

/// <summary>What the host does after a grip was clicked.</summary>
public enum ReturnValue
{
    Ok,
    GetNewGripPoints,
}

/// <summary>How a grip was clicked.</summary>
[Flags]
public enum Context
{
}

/// <summary>A grip: where it is, and whether it is drawn at the drag image.</summary>
public class GripData
{
    public Point3d GripPoint { get; set; }

    public bool DrawAtDragImageGripPoint { get; set; }

    /// <summary>Called by the host when the user clicks the grip; a plain grip then drags as usual.</summary>
    public virtual ReturnValue OnHotGrip(ObjectId entityId, Context contextFlags) => ReturnValue.Ok;
}

public sealed class GripDataCollection : Collection<GripData>
{
}

/// <summary>
/// Overrides an entity's grips. The base methods do what the entity does alone: a block reference
/// has one grip at its position, and moving grips moves the entity.
/// </summary>
public abstract class GripOverrule : Autodesk.AutoCAD.Runtime.Overrule
{
    public virtual void GetGripPoints(Entity entity, Point3dCollection gripPoints, IntegerCollection snapModes, IntegerCollection geometryIds)
    {
        if (entity is BlockReference reference) gripPoints.Add(reference.Position);
    }

    public virtual void GetGripPoints(Entity entity, GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
    {
        if (entity is BlockReference reference) grips.Add(new GripData { GripPoint = reference.Position });
    }

    public virtual void MoveGripPointsAt(Entity entity, IntegerCollection indices, Vector3d offset)
    {
        if (indices.Count > 0) entity.TransformBy(Matrix3d.Displacement(offset));
    }

    public virtual void MoveGripPointsAt(Entity entity, GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
    {
        if (grips.Count > 0) entity.TransformBy(Matrix3d.Displacement(offset));
    }
}
