/*
 * Builds and maintains a block display of slab reinforcement that is linked to a boundary polyline
 * holding a stored slab record. PlaceSlabRebar reads that record, plans the bars and draws
 * boundary, openings, bars, guide lines and tag texts into a new block definition. It then either
 * swaps that definition into the linked display reference or inserts a new one, and links the
 * contour and the reference to each other. UpdateSlabRebars scans the space for display references
 * and compares each block transform with its scale placement. It reads any pending grip edit from
 * xdata or the extension dictionary, applies the edit to the record and rebuilds, and clears the
 * grip through Restore. A second pass erases contours whose linked display has been erased.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using App.BlockOverrules;
using GalbeTor.Core.Detailing;
using GalbeTor.Geometry;
using GalbeTor.UI.Settings;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Messages = Localization.Messages;

namespace App.BeamOutlines;

internal static class SlabRebarPlacement
{
    internal const string OwnerKey = "VELLAVIA_GALBETOR_SLAB_REBAR_OWNER";
    internal const string DisplayKey = "VELLAVIA_GALBETOR_SLAB_DISPLAY";
    internal const string PendingKey = "VELLAVIA_GALBETOR_SLAB_GRIP";
    internal const string GripApp = "VELLAVIA_GALBETOR_SLAB_DRAG";

    /// <summary>
    /// Follows the link stored on the display under the Messages.Nn() key. It returns the polyline
    /// only when the link resolves to a live polyline that still carries a slab record; otherwise
    /// it returns null, which callers use to skip ordinary block references.
    /// </summary>
    internal static Polyline? GetBoundaryPolyline(BlockReference display, Transaction tr)
    {
        var id = BeamOutlineHelper.GetLinkedId(display, tr, Messages.Nn());
        return id.IsNull || id.IsErased || tr.GetObject(id, OpenMode.ForRead) is not Polyline contour || SlabRebarStore.ReadRecord(contour, tr) is null ? null : contour;
    }

    /// <summary>
    /// Each call creates a new block definition and copies geometry into it; the contour itself
    /// never goes into the block. The contour must carry a record, because the ! on the ReadRecord
    /// result assumes it. The insert branch appends to space, so space must be write-enabled.
    /// </summary>
    internal static BlockReference PlaceSlabRebar(BlockTableRecord space, Transaction tr, Polyline contour, GalbeTorSettings settings)
    {
        var table = (BlockTable)tr.GetObject(space.Database.BlockTableId, OpenMode.ForWrite);
        // The using disposes only the managed wrapper; the record stays in the database because
        // the transaction now owns it.
        using var definition = new BlockTableRecord { Name = Messages.md() };
        table.Add(definition);
        tr.AddNewlyCreatedDBObject(definition, true);
        // Registers the application name that PendingGrip and Restore use for xdata, so that
        // writing xdata under that name later does not fail.
        EnsureRegisteredApp(space.Database, tr);
        var source = SlabRebarStore.ReadRecord(contour, tr)!;
        // A placement-specific presentation derived from settings.SlabBars wins over the plain
        // settings; Validate throws on an invalid style before anything is drawn.
        var style = source.Model.SourcePlacement?.Presentation(settings.SlabBars) ?? settings.SlabBars;
        style.Validate();
        var label = BeamOutlineHelper.GetLinkedId(contour, tr, Messages.Nv());
        // The scale plan comes from the display already linked to this contour; with no linked
        // display the factor falls back to 1.
        var display = !label.IsNull && !label.IsErased && tr.GetObject(label, OpenMode.ForRead) is BlockReference atDrawingScale ? DetailScaling.ReadScalePlan(atDrawingScale, tr) : null;
        // The model-space tag height is divided by the detail's scale factor, so scaling the
        // display leaves the printed height unchanged; for example a ModelSize of 250 with factor
        // 2 gives 125.
        var paperHeight = settings.DrawingPresentation.ModelSize(style.TagHeightPaperMm, false) / (display?.Factor ?? 1);
        if (style.ShowBoundary) Outline(contour, style.BoundaryColor);
        if (style.ShowOpenings)
            foreach (var opening in source.Model.Boundary.Holes)
            {
                // Hole points are stored in millimetres and are divided by DrawingUnitMm to get
                // drawing units; with DrawingUnitMm 10, a point at 1500 lands at 150.
                using var outline = new Polyline();
                outline.SetDatabaseDefaults(space.Database);
                outline.LayerId = contour.LayerId;
                foreach (var point in opening) outline.AddVertexAt(outline.NumberOfVertices, new(point.X / source.Model.DrawingUnitMm, point.Y / source.Model.DrawingUnitMm), 0, 0, 0);
                outline.Closed = true;
                Outline(outline, style.BoundaryColor);
            }

        // ToDictionary throws if two planned members share a slot, so slots must be unique per
        // layout.
        var layout = SlabRebarPlanner.Plan(source.Model);
        var planned = layout.Members.ToDictionary(member => member.Slot);
        var shown = style.DisplayMembers(layout).Select(member => member.Slot).ToHashSet();
        // The two branches below exclude each other: with a source placement the bars are
        // generated as new polylines, and without one the existing linked copies under the
        // Messages.Nm() key plus index are restyled and copied.
        if (source.Model.SourcePlacement is not null)
        {
            var highlighted = SlabBarRepresentative.Members(source.Model, layout).Select(member => member.Slot).ToHashSet();
            // Ordering by the highlighted flag puts false first, so highlighted bars are appended
            // last and drawn over the others.
            foreach (var member in SlabBarRepresentative.DisplayMembers(source.Model, layout, style).OrderBy(member => highlighted.Contains(member.Slot)))
            {
                using var bar = RebarDrawing.CreateBarPolyline(source.Model, member, settings, space.Database, highlighted.Contains(member.Slot));
                Outline(bar);
            }
        }
        if (source.Model.SourcePlacement is null)
            for (int i = 0; i < source.Slots.Length; i++)
            {
                var copy = BeamOutlineHelper.GetLinkedId(contour, tr, Messages.Nm() + i);
                // Every stored slot needs a live linked copy and a planned member; if either is
                // missing, the ArgumentException aborts the whole placement.
                if (copy.IsNull || copy.IsErased || !planned.TryGetValue(source.Slots[i], out var member)) throw new ArgumentException(Messages.NW());
                var entity = (Entity)tr.GetObject(copy, OpenMode.ForRead);
                var layer = (LayerTableRecord)tr.GetObject(entity.LayerId, OpenMode.ForRead);
                // On a locked layer the copy keeps its colour and lineweight but is still outlined
                // below.
                if (!layer.IsLocked)
                {
                    if (!entity.IsWriteEnabled) entity.UpgradeOpen();
                    // A colour configured for the bar direction wins; otherwise the ACI index from
                    // settings is used.
                    entity.Color = settings.SlabBarColor(member.Direction) is { } colour ? LayoutUnits.ToColor(colour) : Color.FromColorIndex(ColorMethod.ByAci, (short)settings.BarColorAci);
                    entity.LineWeight = (LineWeight)settings.SlabBarLineweight;
                }
                // Only slots chosen by the style are drawn, and Outline silently skips any entity
                // that is not a polyline.
                if (shown.Contains(member.Slot)) Outline(entity);
            }

        // Stored marks and custom tag positions feed the layout, so tags dragged earlier keep
        // their places.
        var annotations = SlabRebarAnnotationLayout.Create(source.Model, layout, style, paperHeight, source.Marks, source.TagPositions);
        var unit = source.Model.DrawingUnitMm;
        // Extents and arrows arrive as start/end pairs in millimetres and become guide lines.
        foreach (var segment in annotations.Extents.Concat(annotations.Arrows)) Guide(segment.Item1, segment.Item2);
        foreach (var tag in annotations.Tags)
        {
            // Collects the widest text of this tag so the underline can match it; the underline is
            // never shorter than paperHeight.
            var width = 0.0;
            Guide(tag.Anchor, tag.Position);
            // The header sits 1.7 tag heights above the tag point at 0.7 of the height, and the
            // body sits 0.25 above at full height.
            Text(tag.Header, 1.7 * paperHeight, .7 * paperHeight);
            Text(tag.Text, .25 * paperHeight, paperHeight);
            Guide(tag.Position, new(tag.Position.X + Math.Max(paperHeight, width), tag.Position.Y));

            void Text(string value, double offset, double height)
            {
                using var text = new DBText();
                text.SetDatabaseDefaults(space.Database);
                text.Layer = Messages.GN();
                text.TextString = value;
                text.Position = ToPoint(new(tag.Position.X, tag.Position.Y + offset));
                text.Height = height / unit;
                text.Color = LayoutUnits.ToColor(style.TextColor);
                definition.AppendEntity(text);
                tr.AddNewlyCreatedDBObject(text, true);
                // The text style is set after the text is added to the database, then
                // AdjustAlignment recomputes the placement for that style.
                text.TextStyleId = TextStyleHelper.GetOrCreateTextStyle(space.Database, tr, style.TagFont);
                text.AdjustAlignment(space.Database);
                try
                {
                    // Extents are in drawing units and are converted back to millimetres relative
                    // to the tag start. With unit 10, tag X 1000 mm (100 units) and extents
                    // reaching 134, the width is (134 − 100) × 10 = 340 mm.
                    width = Math.Max(width, (text.GeometricExtents.MaxPoint.X - tag.Position.X / unit) * unit);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    // Falls back to an estimate when extents cannot be computed: 5 characters at
                    // height 100 give 300.
                    width = Math.Max(width, value.Length * height * 0.6);
                }
            }
        }
        var labelId = BeamOutlineHelper.GetLinkedId(contour, tr, Messages.Nv());
        BlockReference reference;
        if (!labelId.IsNull && !labelId.IsErased && tr.GetObject(labelId, OpenMode.ForWrite) is BlockReference existing)
        {
            reference = existing;
            var oldDefinition = reference.BlockTableRecord;
            // The old transform is undone, the definition swapped, and the scale matrix
            // re-applied, so the reference keeps its scale placement with the new contents.
            reference.TransformBy(reference.BlockTransform.Inverse());
            reference.BlockTableRecord = definition.ObjectId;
            reference.TransformBy(DetailScaling.GetScaleMatrix(reference, tr));
            var old = (BlockTableRecord)tr.GetObject(oldDefinition, OpenMode.ForRead);
            // The old definition is erased only when no direct reference to it remains.
            if (old.GetBlockReferenceIds(true, false).Count == 0) { old.UpgradeOpen(); old.Erase(); }
        }
        else
        {
            // New references go at the origin with no extra transform because the block contents
            // already sit at drawing coordinates.
            reference = new BlockReference(Point3d.Origin, definition.ObjectId);
            reference.SetDatabaseDefaults(space.Database);
            reference.LayerId = contour.LayerId;
            space.AppendEntity(reference);
            tr.AddNewlyCreatedDBObject(reference, true);
        }
        // The link is written in both directions; UpdateSlabRebars treats a display as orphaned
        // when the contour's back link points elsewhere.
        BeamOutlineHelper.SetLinkedId(reference, tr, Messages.Nn(), contour.ObjectId);
        BeamOutlineHelper.SetLinkedId(contour, tr, Messages.Nv(), reference.ObjectId);
        return reference;

        // Copies a polyline vertex by vertex, keeping bulges, widths, normal and elevation. A
        // given colour string overrides the source colour; any entity that is not a polyline is
        // ignored.
        void Outline(Entity entity, string? colour = null)
        {
            if (entity is not Polyline polyline) return;
            using var copy = new Polyline();
            copy.SetDatabaseDefaults(space.Database);
            copy.LayerId = polyline.LayerId;
            copy.Color = colour is null ? polyline.Color : LayoutUnits.ToColor(colour);
            copy.LineWeight = polyline.LineWeight;
            copy.Normal = polyline.Normal;
            copy.Elevation = polyline.Elevation;
            copy.Closed = polyline.Closed;
            for (int vertex = 0; vertex < polyline.NumberOfVertices; vertex++)
                copy.AddVertexAt(vertex, polyline.GetPoint2dAt(vertex), polyline.GetBulgeAt(vertex), polyline.GetStartWidthAt(vertex), polyline.GetEndWidthAt(vertex));
            definition.AppendEntity(copy);
            tr.AddNewlyCreatedDBObject(copy, true);
        }

        // Converts millimetre points to drawing units on the XY plane.
        Point3d ToPoint(Point2 value) => new(value.X / unit, value.Y / unit, 0);

        // Guide lines go on the layer named by Messages.GN() in the style's guide colour, in the
        // new definition.
        void Guide(Point2 start, Point2 end)
        {
            using var line = new Line(ToPoint(start), ToPoint(end));
            line.SetDatabaseDefaults(space.Database);
            line.Layer = Messages.GN();
            line.Color = LayoutUnits.ToColor(style.GuideColor);
            definition.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);
        }
    }

    /// <summary>
    /// A stored custom position wins. Otherwise the tag goes two tag heights right of the outer
    /// boundary, with key 1 at the top and other keys 2.8 heights below the bottom. For example,
    /// height 100 and max X 5000 give X 5200, and key 2 with min Y 0 gives Y −280. The factor
    /// scales the height as PlaceSlabRebar does.
    /// </summary>
    internal static Point2 TagPosition(SlabRebarStore.Record record, int key, GalbeTorSettings settings, double factor = 1)
    {
        if (record.TagPositions.TryGetValue(key, out var custom)) return custom;
        double height = settings.DrawingPresentation.ModelSize(settings.SlabBars.TagHeightPaperMm, false) / factor;
        return new(record.Model.Boundary.Outer.Max(p => p.X) + 2 * height, key == 1 ? record.Model.Boundary.Outer.Max(p => p.Y) : record.Model.Boundary.Outer.Min(p => p.Y) - 2.8 * height);
    }

    /// <summary>
    /// Returns how many displays were processed or rebuilt plus how many source contours were
    /// erased. An ArgumentException from a locked display layer is not caught here and ends the
    /// whole run.
    /// </summary>
    internal static int UpdateSlabRebars(BlockTableRecord space, Transaction tr, GalbeTorSettings settings)
    {
        int count = 0;
        // Edits create and erase entities, invalidating enumerators over a live model space.
        foreach (var id in space.Cast<ObjectId>().ToArray())
        {
            // Erased ids and non-block entities are skipped; GetBoundaryPolyline then filters out
            // blocks that are not slab displays.
            if (id.IsErased || tr.GetObject(id, OpenMode.ForRead) is not BlockReference reference) continue;
            var contour = GetBoundaryPolyline(reference, tr);
            if (contour is null) continue;
            var record = SlabRebarStore.ReadRecord(contour, tr)!;
            // A display is orphaned when its contour links back to a different reference, as
            // happens with a copied display.
            bool orphaned = BeamOutlineHelper.GetLinkedId(contour, tr, Messages.Nv()) != id;
            var placement = DetailScaling.GetScaleMatrix(reference, tr);
            // Strips the scale placement from the block transform, leaving only the user's move,
            // rotation or similar; identity means the display was not moved.
            var linear = reference.BlockTransform * placement.Inverse();
            bool moved = !linear.IsEqualTo(Matrix3d.Identity);
            var grip = PendingGrip(reference, tr);
            // An untouched display is only rebuilt, and it is counted only when the rebuild
            // reports a change.
            if (!orphaned && !moved && grip is null)
            {
                if (RebarSourceOps.TryRebuildRebar(space, tr, contour, record, settings)) count++;
                continue;
            }
            if (((LayerTableRecord)tr.GetObject(reference.LayerId, OpenMode.ForRead)).IsLocked) throw new ArgumentException(Messages.Nw());
            // Grip slots above 2n (n = contour vertices) are special grips: 2n+1 and 2n+2 are
            // tags, 2n+3 and 2n+4 the series ends, and 2n+5 to 2n+7 representative edits. With n =
            // 4, slots 13–15 map to EditGrip indices 0–2.
            if (!orphaned && !moved && record.Model.SourcePlacement is not null && grip is not null && grip.Value.Slot >= 2 * contour.NumberOfVertices + 5 && grip.Value.Slot <= 2 * contour.NumberOfVertices + 7)
            {
                SlabRebarDocument preview;
                SlabRebarLayout previewLayout;
                Dictionary<string, Polyline>? contours = null;
                HashSet<string>? protectedMarks = null;
                try
                {
                    var currentLayout = SlabRebarPlanner.Plan(record.Model);
                    // Grip offsets are stored in drawing units and are multiplied by DrawingUnitMm
                    // to get millimetres.
                    preview = SlabBarRepresentative.EditGrip(record.Model, currentLayout, grip.Value.Slot - (2 * contour.NumberOfVertices + 5), new(grip.Value.Dx * record.Model.DrawingUnitMm, grip.Value.Dy * record.Model.DrawingUnitMm));
                    preview.Validate();
                    previewLayout = SlabRebarPlanner.Plan(preview);
                    // Only the middle representative grip (2n+6) skips the bar rewrite; the others
                    // also rewrite the bar polylines, which must not be on locked layers.
                    if (grip.Value.Slot != 2 * contour.NumberOfVertices + 6)
                    {
                        contours = SlabRebarStore.CollectBarPolylines(contour, record, record.Model, tr, false);
                        if (contours.Values.Any(p => ((LayerTableRecord)tr.GetObject(p.LayerId, OpenMode.ForRead)).IsLocked)) throw new ArgumentException(Messages.NX());
                        // Marks used by bar polylines elsewhere in the space are protected,
                        // excluding this slab's own bars.
                        protectedMarks = Marks(space, tr, contours.Values.Select(p => p.ObjectId).ToHashSet());
                    }
                }
                catch (ArgumentException ex)
                {
                    // A rejected edit leaves the model unchanged: the message is shown, the
                    // pending grip is cleared and the display is still counted.
                    Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(Messages.Nx() + ex.Message);
                    Restore(reference, tr);
                    count++;
                    continue;
                }
                if (!space.IsWriteEnabled) space.UpgradeOpen();
                if (contours is null)
                {
                    // The record is saved with the previewed model before redrawing, because
                    // PlaceSlabRebar reads the model back from the contour.
                    SlabRebarStore.WriteRecord(contour, tr, record with { Model = preview });
                    PlaceSlabRebar(space, tr, contour, settings);
                }
                else SlabRebarStore.WriteRebarLayout(space, tr, preview, previewLayout, settings, protectedMarks!, contour, record, contours, null, default);
                Restore(reference, tr);
                count++;
                continue;
            }
            // Series end grips: 2n+3 moves the start point and 2n+4 the end point of the source
            // placement's series.
            if (!orphaned && !moved && record.Model.SourcePlacement is { } source && grip is not null && (grip.Value.Slot == 2 * contour.NumberOfVertices + 3 || grip.Value.Slot == 2 * contour.NumberOfVertices + 4))
            {
                SlabRebarDocument preview;
                SlabRebarLayout previewLayout;
                try
                {
                    var delta = new Point2(grip.Value.Dx * record.Model.DrawingUnitMm, grip.Value.Dy * record.Model.DrawingUnitMm);
                    // Only the dragged end is shifted by the delta; the other end passes through
                    // unchanged.
                    var series = SlabBarSeries.Resize(source.Layout, grip.Value.Slot == 2 * contour.NumberOfVertices + 3 ? Shift(source.Layout.StartMm) : source.Layout.StartMm, grip.Value.Slot == 2 * contour.NumberOfVertices + 4 ? Shift(source.Layout.EndMm) : source.Layout.EndMm);
                    preview = record.Model with { SourcePlacement = source with { Layout = series } };
                    previewLayout = SlabRebarPlanner.Plan(preview);
                    var outline = RebarSourceOps.RequireOutline(contour, tr);
                    if (((LayerTableRecord)tr.GetObject(outline.LayerId, OpenMode.ForRead)).IsLocked) throw new ArgumentException(Messages.NY());

                    Point2 Shift(Point2 point) => new(point.X + delta.X, point.Y + delta.Y);
                }
                catch (ArgumentException ex)
                {
                    Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(Messages.Ny() + ex.Message);
                    Restore(reference, tr);
                    count++;
                    continue;
                }
                var changedContour = RebarSourceOps.RequireOutline(contour, tr);
                // An empty protected set and a single outline entry are passed, so only the series
                // outline is rewritten.
                SlabRebarStore.WriteRebarLayout(space, tr, preview, previewLayout, settings, new HashSet<string>(), contour, record, new Dictionary<string, Polyline> { [Messages.No()] = changedContour }, null, default);
                Restore(reference, tr);
                count++;
                continue;
            }
            // Tag grips: slots 2n+1 and 2n+2 become tag keys 1 and 2; other keys fall through to
            // the contour edit below.
            if (!orphaned && !moved && grip is not null && grip.Value.Slot > 2 * contour.NumberOfVertices)
            {
                int key = grip.Value.Slot - 2 * contour.NumberOfVertices;
                if (key is 1 or 2)
                {
                    // The current position uses the display's scale factor so a default tag starts
                    // where it is drawn, and the drag offset in millimetres is added and stored as
                    // a custom position.
                    var local = TagPosition(record, key, settings, DetailScaling.ReadScalePlan(reference, tr)?.Factor ?? 1);
                    var positions = new Dictionary<int, Point2>(record.TagPositions) { [key] = new(local.X + grip.Value.Dx * record.Model.DrawingUnitMm, local.Y + grip.Value.Dy * record.Model.DrawingUnitMm) };
                    SlabRebarStore.WriteRecord(contour, tr, record with { TagPositions = positions });
                    Restore(reference, tr);
                    if (!space.IsWriteEnabled) space.UpgradeOpen();
                    PlaceSlabRebar(space, tr, contour, settings);
                    count++;
                    continue;
                }
            }
            // Edits go to a clone so the real contour changes only after every check passes; the
            // finally block disposes the clone.
            var buffered = (Polyline)contour.Clone();
            var preEditModel = record.Model;
            bool previewTransformed = false;
            try
            {
                SlabRebarDocument model = preEditModel;
                SlabRebarLayout layout;
                Dictionary<string, Polyline> contours;
                HashSet<string> protectedMarks;
                try
                {
                    if (moved)
                    {
                        // Detects a contour that was already moved along with the display: if
                        // every approximated vertex lies within 0.01 mm of the stored boundary
                        // transformed by the move, the contour is not transformed again.
                        var path = PolylineApproximator.ApproximatePolyline(buffered, Matrix3d.Identity, preEditModel.DrawingUnitMm, 0);
                        var expected = preEditModel.Boundary.Outer.Select(p => new Point3d(p.X / preEditModel.DrawingUnitMm, p.Y / preEditModel.DrawingUnitMm, 0).TransformBy(linear)).ToArray();
                        previewTransformed = !orphaned && path.Length == expected.Length && !path.Where((p, i) => p.DistanceTo(new(expected[i].X * preEditModel.DrawingUnitMm, expected[i].Y * preEditModel.DrawingUnitMm)) > .01).Any();
                        if (!previewTransformed) buffered.TransformBy(linear);
                        model = SlabRebarStore.BuildDocument(buffered, record);
                    }
                    var editedModel = model;
                    if (grip is { } vertexGrip)
                        model = MoveGripVertex(buffered, model, vertexGrip.Slot, vertexGrip.Dx, vertexGrip.Dy);
                    // When the placement mode equals Messages.fF(), the series is refitted to the
                    // edited boundary.
                    if (model.SourcePlacement?.PlacementMode == Messages.fF()) model = SlabContourSeries.Refit(model);
                    model.Validate();
                    layout = SlabRebarPlanner.Plan(model);
                    // Bar polylines are looked up by the edited model when the contour already
                    // moved, because their positions then match it.
                    contours = SlabRebarStore.CollectBarPolylines(contour, record, previewTransformed ? editedModel : record.Model, tr, false);
                    if (contours.Values.Any(p => ((LayerTableRecord)tr.GetObject(p.LayerId, OpenMode.ForRead)).IsLocked)) throw new ArgumentException(Messages.NZ());
                    // An orphaned display creates a fresh slab, so none of the existing bars count
                    // as its own and all their marks are protected.
                    protectedMarks = Marks(space, tr, orphaned ? new HashSet<ObjectId>() : contours.Values.Select(p => p.ObjectId).ToHashSet());
                }
                catch (ArgumentException ex)
                {
                    // On failure the move is undone by resetting the transform to the stored scale
                    // placement before the grip is cleared.
                    reference.UpgradeOpen();
                    reference.TransformBy(reference.BlockTransform.Inverse());
                    reference.TransformBy(placement);
                    Restore(reference, tr);
                    count++;
                    Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(Messages.Nz() + ex.Message);
                    continue;
                }
                var editedRecord = record;
                // Custom tag positions are moved by the same transform, converting millimetres to
                // drawing units and back.
                if (moved)
                    editedRecord = record with
                    {
                        TagPositions = record.TagPositions.ToDictionary(p => p.Key, p =>
                        {
                            var point = new Point3d(p.Value.X / record.Model.DrawingUnitMm, p.Value.Y / record.Model.DrawingUnitMm, 0).TransformBy(linear);
                            return new Point2(point.X * record.Model.DrawingUnitMm, point.Y * record.Model.DrawingUnitMm);
                        })
                    };
                if (moved)
                    DetailScaling.TransformScalePivot(reference, tr, linear);
                if (!space.IsWriteEnabled) space.UpgradeOpen();
                // For an orphaned copy, a new slab with a fresh id is built from the clone, the
                // scale placement is copied to its new display, and the copied display is erased.
                if (orphaned)
                {
                    model = model with { Id = Guid.NewGuid().ToString() };
                    var rebuilt = SlabRebarStore.WriteRebarLayout(space, tr, model, layout, settings, protectedMarks, null, editedRecord, null, buffered, default);
                    if (DetailScaling.ReadScalePlan(reference, tr) is not null)
                    {
                        var newLabel = BeamOutlineHelper.GetLinkedId(rebuilt, tr, Messages.Nv());
                        DetailScaling.CopyScalePlacement(reference, (BlockReference)tr.GetObject(newLabel, OpenMode.ForRead), tr, settings);
                    }
                    reference.UpgradeOpen();
                    reference.Erase();
                }
                else
                {
                    contour.UpgradeOpen();
                    // The contour is transformed unless it already moved, then takes the clone's
                    // vertices and bulges, which carry any grip edit.
                    if (!previewTransformed) contour.TransformBy(linear);
                    for (int i = 0; i < buffered.NumberOfVertices; i++)
                    {
                        contour.SetPointAt(i, buffered.GetPoint2dAt(i));
                        contour.SetBulgeAt(i, buffered.GetBulgeAt(i));
                    }
                    SlabRebarStore.WriteRebarLayout(space, tr, model, layout, settings, protectedMarks, contour, editedRecord, contours, null, default);
                    Restore(reference, tr);
                }

                count++;
            }
            finally { buffered.Dispose(); }
        }

        // Second pass: a contour whose linked display exists but is erased is deleted together
        // with its linked bar copies. A null link does not trigger this.
        foreach (var id in space.Cast<ObjectId>().ToArray())
        {
            if (id.IsErased || tr.GetObject(id, OpenMode.ForRead) is not Polyline polyline) continue;
            var record = SlabRebarStore.ReadRecord(polyline, tr);
            if (record is null) continue;
            var displayId = BeamOutlineHelper.GetLinkedId(polyline, tr, Messages.Nv());
            if (!displayId.IsNull && displayId.IsErased)
            {
                for (int i = 0; i < record.Slots.Length; i++)
                {
                    var copy = BeamOutlineHelper.GetLinkedId(polyline, tr, Messages.Nm() + i);
                    if (!copy.IsNull && !copy.IsErased) ((Entity)tr.GetObject(copy, OpenMode.ForWrite)).Erase();
                }
                polyline.UpgradeOpen();
                polyline.Erase();
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Collects, ignoring case, the marks of every bar polyline in the space except the ids in
    /// liveSources.
    /// </summary>
    private static HashSet<string> Marks(BlockTableRecord space, Transaction tr, IReadOnlySet<ObjectId> liveSources)
    {
        var marks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ObjectId id in space)
        {
            if (id.IsErased || liveSources.Contains(id) || tr.GetObject(id, OpenMode.ForRead) is not Polyline polyline) continue;
            var bar = BarCurveStorage.ReadDocument(polyline, tr, false);
            if (bar is not null) marks.Add(bar.Mark);
        }
        return marks;
    }

    /// <summary>
    /// Edits the given polyline in place and returns the model with its outer boundary
    /// re-approximated. Slots n+1 to 2n address segment midpoints (segment = slot − n − 1), so with
    /// n = 4, slot 6 is segment 1→2. A curved segment is reshaped through its dragged midpoint;
    /// anything else goes to SlabContourGripGeometry.Move.
    /// </summary>
    internal static SlabRebarDocument MoveGripVertex(Polyline contour, SlabRebarDocument model, int slot, double dx, double dy)
    {
        var original = Enumerable.Range(0, contour.NumberOfVertices)
            .Select(i => { var p = contour.GetPoint2dAt(i); return new Point2(p.X * model.DrawingUnitMm, p.Y * model.DrawingUnitMm); })
            .ToArray();
        int bulge = slot - contour.NumberOfVertices - 1;
        if (bulge >= 0 && bulge < contour.NumberOfVertices && Math.Abs(contour.GetBulgeAt(bulge)) > 1e-10)
        {
            // The midpoint distance averages the distances at both segment ends, using the total
            // length for the closing segment.
            var distance = (contour.GetDistanceAtParameter(bulge) + (bulge + 1 < contour.NumberOfVertices ? contour.GetDistanceAtParameter(bulge + 1) : contour.Length)) / 2;
            var midpoint = contour.GetPointAtDist(distance);
            double unit = model.DrawingUnitMm;
            // The new bulge is the arc through the segment start, the dragged midpoint and the
            // end, wrapping to vertex 0 for the last segment.
            contour.SetBulgeAt(bulge, SlabContourGripGeometry.ArcBulge(original[bulge], new((midpoint.X + dx) * unit, (midpoint.Y + dy) * unit), original[(bulge + 1) % original.Length]));
        }
        else
        {
            var edited = SlabContourGripGeometry.Move(original, slot, new(dx * model.DrawingUnitMm, dy * model.DrawingUnitMm));
            for (int i = 0; i < edited.Length; i++) contour.SetPointAt(i, new(edited[i].X / model.DrawingUnitMm, edited[i].Y / model.DrawingUnitMm));
        }
        return model with { Boundary = model.Boundary with { Outer = PolylineApproximator.ApproximatePolyline(contour, Matrix3d.Identity, model.DrawingUnitMm, 0) } };
    }

    internal static void EnsureRegisteredApp(Database database, Transaction tr)
    {
        var apps = (RegAppTable)tr.GetObject(database.RegAppTableId, OpenMode.ForRead);
        if (apps.Has(Messages.nA())) return;
        apps.UpgradeOpen();
        var app = new RegAppTableRecord { Name = Messages.nA() }; apps.Add(app); tr.AddNewlyCreatedDBObject(app, true);
    }

    /// <summary>
    /// Reads the pending grip first from xdata under the registered name (name, short slot &gt; 0,
    /// finite dx and dy). Otherwise it reads the extension dictionary entry holding an int slot and
    /// two doubles. Returns null when neither matches.
    /// </summary>
    internal static (int Slot, double Dx, double Dy)? PendingGrip(BlockReference reference, Transaction tr)
    {
        using var xdata = reference.GetXDataForApplication(Messages.nA());
        var buffer = xdata?.AsArray();
        if (buffer is [_, { Value: short slot }, { Value: double dx }, { Value: double dy }] && slot > 0 && double.IsFinite(dx) && double.IsFinite(dy))
            return (slot, dx, dy);
        if (reference.ExtensionDictionary.IsNull) return null;
        var dictionary = (DBDictionary)tr.GetObject(reference.ExtensionDictionary, OpenMode.ForRead);
        if (!dictionary.Contains(Messages.na())) return null;
        using var data = ((Xrecord)tr.GetObject(dictionary.GetAt(Messages.na()), OpenMode.ForRead)).Data;
        return data?.AsArray() is [{ Value: int legacy }, { Value: double x }, { Value: double y }] ? (legacy, x, y) : null;
    }

    /// <summary>The grip edit waiting to be applied to a slab display, as its preview shows it.</summary>
    internal static (int Slot, double Dx, double Dy)? ReadGripOffset(BlockReference reference, Transaction tr) => PendingGrip(reference, tr);

    /// <summary>
    /// Clears the grip from both stores: xdata holding only the application name removes that
    /// application's data, and the dictionary entry is removed and its xrecord erased.
    /// </summary>
    private static void Restore(BlockReference reference, Transaction tr)
    {
        if (!reference.IsWriteEnabled) reference.UpgradeOpen();
        using (var cleared = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, Messages.nA())))
            reference.XData = cleared;
        if (reference.ExtensionDictionary.IsNull) return;
        var dictionary = (DBDictionary)tr.GetObject(reference.ExtensionDictionary, OpenMode.ForRead);
        if (!dictionary.Contains(Messages.na())) return;
        dictionary.UpgradeOpen();
        var entry = dictionary.GetAt(Messages.na());
        dictionary.Remove(Messages.na());
        tr.GetObject(entry, OpenMode.ForWrite).Erase();
    }
}
