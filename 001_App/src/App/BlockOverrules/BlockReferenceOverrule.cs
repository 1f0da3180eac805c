/*
 * Adds two overrules to block references that carry a given extension-dictionary entry. The grip
 * overrule exposes anchor points from MarkPlacement as grips and passes grip moves back to
 * MarkPlacement.WriteMarkXData. The preview overrule lets MarkPlacement draw an overlay in place
 * of the normal block graphics. Each lookup runs in a short open-close transaction. Any failure or
 * a failed license check falls back to the base AutoCAD behaviour.
 */
using System;
using System.Diagnostics;
using App.BeamOutlines;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Localization;
using Exception = System.Exception;

namespace App.BlockOverrules;

internal sealed class BlockReferenceOverrule : GripOverrule
{
    private static bool _installed;

    private static readonly BlockReferenceOverrule Instance = new();
    private static readonly PreviewOverrule Preview = new();

    /// <summary>
    /// Both filters are set before registration, and global Overruling is switched on. The
    /// _installed flag makes repeated calls do nothing.
    /// </summary>
    internal static void Install()
    {
        if (_installed)
            return;

        Instance.SetExtensionDictionaryEntryFilter(Messages.bA());
        Preview.SetExtensionDictionaryEntryFilter(Messages.bA());
        Overrule.AddOverrule(RXObject.GetClass(typeof(BlockReference)), Instance, false);
        Overrule.AddOverrule(RXObject.GetClass(typeof(BlockReference)), Preview, false);
        Overrule.Overruling = true;
        _installed = true;
    }

    /// <summary>
    /// Falls back to the database of the block table record when the reference itself has no
    /// database; returns null if neither is available.
    /// </summary>
    private static Database GetDatabase(BlockReference reference)
    {
        var db = reference.Database;
        if (db is null)
        {
            if (!reference.BlockTableRecord.IsNull)
                return reference.BlockTableRecord.Database;
            db = null;
        }
        return db;
    }

    /// <summary>
    /// Returns false, so callers use the default grips, when the license check fails, the entity is
    /// not a block reference, there is no database, the reference is erased, or any exception is
    /// thrown.
    /// </summary>
    private static bool TryGetGripPoints(Entity entity, out Point3d[] points)
    {
        points = Array.Empty<Point3d>();
        if (!LicenseGuard.AllowsRuntime)
            return false;
        if (entity is not BlockReference reference)
            return false;

        try
        {
            var db = GetDatabase(reference);
            if (db is null || reference.IsErased)
                return false;

            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            return MarkPlacement.TryGetAnchorPoints(reference, tr, out points);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public override void GetGripPoints(Entity entity, Point3dCollection gripPoints, IntegerCollection snapModes, IntegerCollection geometryIds)
    {
        // On success only the MarkPlacement points are added, in order, with no default grips.
        if (!TryGetGripPoints(entity, out var points))
        {
            base.GetGripPoints(entity, gripPoints, snapModes, geometryIds);
            return;
        }

        foreach (var point in points)
            gripPoints.Add(point);
    }

    public override void GetGripPoints(Entity entity, GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
    {
        if (!TryGetGripPoints(entity, out var points))
        {
            base.GetGripPoints(entity, grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
            return;
        }

        for (var index = 0; index < points.Length; index++)
        {
            // When there are exactly two points, the indexes become 1 and 2 instead of 0 and 1;
            // three points keep 0, 1, 2. MoveGrip receives the same numbering from both move
            // overloads.
            grips.Add(new GripDataItem
            {
                Index = index + (points.Length == 2 ? 1 : 0),
                GripPoint = points[index],
                DrawAtDragImageGripPoint = true
            });
        }
    }

    public override void MoveGripPointsAt(Entity entity, IntegerCollection indices, Vector3d offset)
    {
        if (entity is BlockReference reference && indices.Count > 0 && TryGetGripPoints(entity, out var points))
        {
            // Applies the same two-point shift, and only the first selected index is moved.
            MoveGrip(reference, indices[0] + (points.Length == 2 ? 1 : 0), offset);
            return;
        }

        base.MoveGripPointsAt(entity, indices, offset);
    }

    public override void MoveGripPointsAt(Entity entity, GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
    {
        // Only the first grip is moved, and it must be a GripDataItem so its Index is known.
        if (entity is BlockReference reference && grips.Count > 0 && grips[0] is GripDataItem grip)
        {
            MoveGrip(reference, grip.Index, offset);
            return;
        }

        base.MoveGripPointsAt(entity, grips, offset, bitFlags);
    }

    private static void MoveGrip(BlockReference reference, int index, Vector3d offset)
    {
        if (!LicenseGuard.AllowsRuntime)
            return;

        // Errors during the write are sent to Trace and not rethrown, so a failed grip edit does
        // not interrupt the command.
        try
        {
            MarkPlacement.WriteMarkXData(reference, index, offset);
        }
        catch (Exception ex)
        {
            Trace.WriteLine(Messages.Gi() + ex.Message);
        }
    }

    private sealed class GripDataItem : GripData
    {
        internal int Index { get; init; }
    }

    private sealed class PreviewOverrule : DrawableOverrule
    {
        /// <summary>
        /// When DrawMarkOverlay returns true, the overlay replaces the normal block drawing.
        /// Otherwise, or if an exception is thrown, the block draws as usual.
        /// </summary>
        public override bool WorldDraw(Drawable drawable, WorldDraw draw)
        {
            if (drawable is BlockReference reference)
            {
                try
                {
                    var db = GetDatabase(reference);
                    if (db is null)
                        return base.WorldDraw(drawable, draw);

                    using var tr = db.TransactionManager.StartOpenCloseTransaction();
                    if (MarkPlacement.DrawMarkOverlay(reference, tr, draw))
                        return true;
                }
                catch (Exception)
                {
                }
            }

            return base.WorldDraw(drawable, draw);
        }
    }
}
