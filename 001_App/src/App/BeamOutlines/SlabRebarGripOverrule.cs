/*
 * Supplies custom grips and a live drag preview for block references that carry generated slab
 * reinforcement. Points reads the block's boundary polyline and stored record inside an open-close
 * transaction and builds a list of indexed grips in world coordinates. Both GetGripPoints
 * overloads publish that list, and both MoveGripPointsAt overloads pass the chosen grip's index to
 * Move. Move either displaces the whole block or writes a block-local offset as xdata and marks
 * the database pending in RebarUpdateQueue. PreviewOverrule reads a grip offset back through
 * SlabRebarPlacement.ReadGripOffset during WorldDraw and draws a rebuilt model through RebarJig,
 * so an edit is visible before the queued update runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Localization;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
using GalbeTor.UI.Settings;
using Matrix3d = Autodesk.AutoCAD.Geometry.Matrix3d;
using Point3d = Autodesk.AutoCAD.Geometry.Point3d;
using Vector3d = Autodesk.AutoCAD.Geometry.Vector3d;
using Curve = Autodesk.AutoCAD.DatabaseServices.Curve;

namespace App.BeamOutlines;

/// <summary>
/// Grips for generated slab reinforcement blocks. Grip 0 moves the whole
/// block; every other grip stores its block-local offset for the pending update.
/// </summary>
internal sealed class SlabRebarGripOverrule : GripOverrule
{
    /// <summary>
    /// One shared instance of each overrule; _installed keeps Install from registering them a
    /// second time.
    /// </summary>
    static readonly SlabRebarGripOverrule Instance = new();
    static readonly PreviewOverrule Preview = new();
    static bool _installed;

    /// <summary>
    /// Both overrules get the same extension-dictionary filter, so only block references carrying
    /// that entry are affected; Overruling is the global switch that activates registered
    /// overrules.
    /// </summary>
    internal static void Install()
    {
        if (_installed) return;
        Instance.SetExtensionDictionaryEntryFilter(Messages.Nn());
        Preview.SetExtensionDictionaryEntryFilter(Messages.Nn());
        Overrule.AddOverrule(RXObject.GetClass(typeof(BlockReference)), Preview, false);
        Overrule.AddOverrule(RXObject.GetClass(typeof(BlockReference)), Instance, false);
        Overrule.Overruling = true;
        _installed = true;
    }

#pragma warning disable CS0618
    /// <summary>
    /// Falls back to the block table record's database when the reference itself has none; CS0618
    /// is silenced because this path uses an obsolete member.
    /// </summary>
    static Database? DatabaseFor(BlockReference reference) =>
        reference.Database ?? (reference.BlockTableRecord.IsNull ? null : reference.BlockTableRecord.Database);
#pragma warning restore CS0618

    /// <summary>
    /// Grip index layout for n vertices: 0 is the centre, 1..n are vertices, n+1..2n are edge
    /// midpoints, 2n+1 and 2n+2 are tags, 2n+3 and 2n+4 are layout start and end, and 2n+5 onward
    /// are representative-line grips; for n = 4 these are 0, 1–4, 5–8, 9–10, 11–12 and 13 upward.
    /// Returns false with an empty array on any failure so callers fall back to base behaviour.
    /// </summary>
    static bool Points(Entity entity, out (int Index, Point3d WorldPoint)[] points)
    {
        points = [];
        if (!LicenseGuard.AllowsRuntime) return false;
        try
        {
            if (entity is not BlockReference block ||
                DatabaseFor(block) is not { } db || block.IsErased) return false;
            using var transaction = db.TransactionManager.StartOpenCloseTransaction();
            if (SlabRebarPlacement.GetBoundaryPolyline(block, transaction) is not { } polyline) return false;
            var n = polyline.NumberOfVertices;
            // Boundaries with fewer than 2 or more than 2048 vertices get no custom grips.
            if (n is < 2 or > 2048) return false;
            // Grip 0 is the centre of the polyline's bounding box, not its centroid.
            var local = new List<Point3d>
            {
                polyline.GeometricExtents.MinPoint +
                    (polyline.GeometricExtents.MaxPoint - polyline.GeometricExtents.MinPoint) / 2d
            };
            // Preserve authored source topology: vertices followed by edge mids.
            for (var i = 0; i < n; i++) local.Add(polyline.GetPoint3dAt(i));
            for (var i = 0; i < n; i++)
            {
                var a = polyline.GetDistanceAtParameter(i);
                // For the last vertex the end distance is the total length, which on a closed
                // polyline makes this the closing edge's midpoint.
                var b = i + 1 < n ? polyline.GetDistanceAtParameter(i + 1) : polyline.Length;
                local.Add(polyline.GetPointAtDist((a + b) / 2d));
            }
            // At this point a point's list position equals its grip index; later removals and
            // additions break that match, which is why the index travels with each point.
            var all = local.Select((p, i) => (Index: i, WorldPoint: p.TransformBy(block.BlockTransform))).ToList();
            var settings = GalbeTorSettingsStore.Load();
            var generated = SlabRebarStore.ReadRecord(polyline, transaction);
            var generatedPresentation = generated.Model.SourcePlacement is { } generatedSource
                ? generatedSource.Presentation(settings.SlabBars) : settings.SlabBars;
            if (generatedPresentation.ShowTags)
                foreach (var direction in new[] { 1, 2 })
                    if ((direction == 1 ? generated.Model.Direction1 : generated.Model.Direction2).Enabled)
                    {
                        var tag = SlabRebarPlacement.TagPosition(
                            generated, direction, settings,
                            DetailScaling.ReadScalePlan(block, transaction)?.Factor ?? 1d);
                        // Tags are stored in millimetres and divided by DrawingUnitMm before the
                        // block transform; a tag at 1500 mm with DrawingUnitMm 10 lands at 150
                        // block units.
                        all.Add((2 * n + direction,
                            new Point3d(tag.X / generated.Model.DrawingUnitMm,
                                tag.Y / generated.Model.DrawingUnitMm, 0).TransformBy(block.BlockTransform)));
                    }
            var source = generated.Model.SourcePlacement;
            // Layout start and end grips are added for every source placement except the fF mode.
            if (source is not null && source.PlacementMode != Messages.fF())
            {
                var scale = generated.Model.DrawingUnitMm;
                all.Add((2 * n + 3,
                    new Point3d(source.Layout.StartMm.X / scale, source.Layout.StartMm.Y / scale, 0)
                        .TransformBy(block.BlockTransform)));
                all.Add((2 * n + 4,
                    new Point3d(source.Layout.EndMm.X / scale, source.Layout.EndMm.Y / scale, 0)
                        .TransformBy(block.BlockTransform)));
            }
            // In the fK mode the vertex and edge-midpoint grips are dropped and grip 0 moves to
            // the midpoint of the longest segment of kind i(), or of the first segment, at the
            // member's middle station; start offset 100, length 5000 and end offset 200 give
            // station 2450.
            if (source is not null && source.PlacementMode == Messages.fK())
            {
                // Index 0 is never removed here, so all[0] below is still the centre grip.
                all.RemoveAll(p => p.Index > 0 && p.Index <= 2 * n);
                var member = source.Member(
                    (source.Layout.StartOffsetMm + source.Layout.LengthMm - source.Layout.EndOffsetMm) / 2);
                var segment = member.Where(s => s.Kind == Messages.i())
                    .OrderByDescending(s => s.StartMm.DistanceTo(s.EndMm))
                    .FirstOrDefault() ?? member[0];
                var scale = generated.Model.DrawingUnitMm;
                all[0] = (0, new Point3d((segment.StartMm.X + segment.EndMm.X) / (2 * scale),
                    (segment.StartMm.Y + segment.EndMm.Y) / (2 * scale), 0)
                    .TransformBy(block.BlockTransform));
            }
            if (generated.Model.SourcePlacement is not null)
            {
                // Representative-line grips are numbered consecutively from 2n+5.
                var virtualGrips = SlabBarRepresentative.LineGrips(
                    generated.Model, SlabRebarPlanner.Plan(generated.Model));
                var scale = generated.Model.DrawingUnitMm;
                for (var index = 0; index < virtualGrips.Length; index++)
                {
                    var point = new Point3d(
                        virtualGrips[index].X / scale, virtualGrips[index].Y / scale, 0
                    ).TransformBy(block.BlockTransform);
                    // If a virtual grip coincides with grip 0 within 1e-8, grip 0 is removed so
                    // the two never stack; the virtual grip remains.
                    all.RemoveAll(g => g.Index == 0 && g.WorldPoint.DistanceTo(point) < 1e-8);
                    all.Add((2 * n + 5 + index, point));
                }
            }
            points = all.ToArray();
            return true;
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// On success only grip points are added; snap modes and geometry ids are left untouched.
    /// </summary>
    public override void GetGripPoints(Entity entity, Point3dCollection grips,
        IntegerCollection snapModes, IntegerCollection geometryIds)
    {
        if (Points(entity, out var native))
        {
            foreach (var p in native) grips.Add(p.WorldPoint);
            return;
        }
        base.GetGripPoints(entity, grips, snapModes, geometryIds);
    }

    /// <summary>
    /// IndexedGripData carries the grip's layout index so the matching MoveGripPointsAt overload
    /// can recover it.
    /// </summary>
    public override void GetGripPoints(Entity entity, GripDataCollection grips, double viewSize,
        int gripSize, Vector3d viewDirection, GetGripPointsFlags flags)
    {
        if (Points(entity, out var points))
        {
            foreach (var p in points)
                grips.Add(new IndexedGripData { Index = p.Index, GripPoint = p.WorldPoint, DrawAtDragImageGripPoint = true });
            return;
        }
        base.GetGripPoints(entity, grips, viewSize, gripSize, viewDirection, flags);
    }

    /// <summary>
    /// indices[0] is a position in the published array and is mapped back to its layout index
    /// through the recomputed list; only the first selected grip is applied.
    /// </summary>
    public override void MoveGripPointsAt(Entity entity, IntegerCollection indices, Vector3d offset)
    {
        if (entity is BlockReference block && indices.Count > 0
            && Points(entity, out var native) && indices[0] is >= 0 && indices[0] < native.Length)
        {
            Move(block, native[indices[0]].Index, offset); return;
        }
        base.MoveGripPointsAt(entity, indices, offset);
    }

    /// <summary>
    /// Only the first grip in the collection is applied.
    /// </summary>
    public override void MoveGripPointsAt(Entity entity, GripDataCollection grips, Vector3d offset,
        MoveGripPointsFlags flags)
    {
        if (entity is BlockReference block && grips.Count > 0 && grips[0] is IndexedGripData g)
            Move(block, g.Index, offset);
        else
            base.MoveGripPointsAt(entity, grips, offset, flags);
    }

    static void Move(BlockReference reference, int index, Vector3d offset)
    {
        if (!LicenseGuard.AllowsRuntime) return;
        try
        {
            // Rejects non-finite in-plane offsets and any out-of-plane component larger than 1e-8.
            if (!double.IsFinite(offset.X) || !double.IsFinite(offset.Y) || Math.Abs(offset.Z) > 1e-8) return;

            // Index 0 moves the whole block.
            if (index == 0)
            {
                reference.TransformBy(Matrix3d.Displacement(offset));
                return;
            }

            // Every other grip stores its block-local delta for the pending update.
            var local = offset.TransformBy(reference.BlockTransform.Inverse());
            if (!reference.IsWriteEnabled) reference.UpgradeOpen();
            // Each move writes one grip index and one local offset; the checked cast throws for
            // indices beyond the short range, which the catch below reports through Trace.
            using var xdata = new ResultBuffer(
                new TypedValue(1001, Messages.nA()), new TypedValue(1070, checked((short)index)),
                new TypedValue(1040, local.X), new TypedValue(1040, local.Y));
            reference.XData = xdata;
            var db = DatabaseFor(reference);
            // Marking the database pending and recording a graphics change lets the preview
            // redraw; the redraw is requested only when the reference has an ObjectId.
            if (db is not null) RebarUpdateQueue.MarkPending(db);
            if (!reference.ObjectId.IsNull) reference.RecordGraphicsModified(true);
        }
        catch (System.Exception ex) { Trace.WriteLine(Messages.nk() + ex.Message); }
    }

    sealed class IndexedGripData : GripData { internal int Index; }

    /// <summary>
    /// Draws the block as it would look after the pending grip edit, or falls back to normal
    /// drawing.
    /// </summary>
    sealed class PreviewOverrule : DrawableOverrule
    {
        public override bool WorldDraw(Drawable drawable, WorldDraw draw)
        {
            if (drawable is BlockReference block)
            {
                try
                {
                    if (DatabaseFor(block) is { } db)
                    {
                        using var transaction = db.TransactionManager.StartOpenCloseTransaction();
                        if (SlabRebarPlacement.ReadGripOffset(block, transaction) is { } edit
                            && SlabRebarPlacement.GetBoundaryPolyline(block, transaction) is { } path
                            && SlabRebarStore.ReadRecord(path, transaction) is { Model.SourcePlacement: { } source } generated)
                        {
                            var (index, x, y) = edit;
                            var model = generated.Model;
                            var vertexCount = path.NumberOfVertices;
                            // Only virtual grips 2n+5 to 2n+7 are previewed; for n = 4, indices
                            // 13–15 become zero-based grips 0–2 and the offset is converted to
                            // millimetres.
                            if (index >= 2 * vertexCount + 5 && index <= 2 * vertexCount + 7)
                                model = SlabBarRepresentative.EditGrip(
                                    model, SlabRebarPlanner.Plan(model), index - (2 * vertexCount + 5), new Point2(x * model.DrawingUnitMm, y * model.DrawingUnitMm));
                            else if (index <= 2 * vertexCount)
                            {
                                // The boundary is cloned so the preview edit leaves the stored
                                // polyline untouched; the fF mode refits the contour afterwards.
                                using var clone = (Polyline)path.Clone();
                                model = SlabRebarPlacement.MoveGripVertex(clone, model, index, x, y);
                                if (source.PlacementMode == Messages.fF())
                                    model = SlabContourSeries.Refit(model);
                            }
                            else if (index == 2 * vertexCount + 3 || index == 2 * vertexCount + 4)
                            {
                                var layout = source.Layout;
                                var scale = model.DrawingUnitMm;
                                var delta = new Point2(x * scale, y * scale);
                                // Only the dragged end receives the millimetre delta; the other
                                // end passes through unchanged.
                                layout = SlabBarSeries.Resize(layout,
                                    index == 2 * vertexCount + 3 ? Translate(layout.StartMm, delta) : layout.StartMm,
                                    index == 2 * vertexCount + 4 ? Translate(layout.EndMm, delta) : layout.EndMm);
                                model = model with { SourcePlacement = source with { Layout = layout } };
                            }

                            var previewPlan = SlabRebarPlanner.Plan(model);
                            var previewSettings = GalbeTorSettingsStore.Load();
                            var scaleFactor = DetailScaling.ReadScalePlan(block, transaction)?.Factor ?? 1d;
                            // The tag position comes from the unedited record for the source's
                            // direction and is shifted only when the dragged grip is that
                            // direction's tag, 2n+1 or 2n+2.
                            var tagPoint = SlabRebarPlacement.TagPosition(
                                generated, source.Direction, previewSettings, scaleFactor);
                            if (index == 2 * vertexCount + source.Direction)
                                tagPoint = new Point2(tagPoint.X + x * model.DrawingUnitMm, tagPoint.Y + y * model.DrawingUnitMm);
                            using var jig = new RebarJig(
                                model, previewPlan, previewSettings, db, scaleFactor, generated.Marks);
                            jig.SetPositionAndRebuild(tagPoint);
                            // The jig's transformed drawing is returned directly and base drawing
                            // is skipped on this path.
                            return jig.DrawTransformed(draw, block.BlockTransform);
                        }
                    }
                }
                catch (System.Exception ex) { Trace.WriteLine(Messages.pX() + ex.Message); }
            }
            // Reached when there is no database, offset or record, or after an exception.
            return base.WorldDraw(drawable, draw);
        }

        static Point2 Translate(Point2 value, Point2 delta) => new(value.X + delta.X, value.Y + delta.Y);
    }
}
