/*
 * Provides three commands on the shared command class: placing or revising a bar-section symbol,
 * placing grouped bar marks for the bars a picked cut line crosses, and starting a slab opening
 * after a license check. Bar-section placement loops between a drag jig and a modal form until the
 * user confirms or cancels. It then inserts or rebinds the block reference in one transaction and
 * refreshes marks. The multi-mark command scans the current space read-only into a context object,
 * groups the hits, lets the user drag a placement, then inserts one mark per group in a second
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using App.BlockOverrules;
using App.BeamOutlines;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Detailing;
using GalbeTor.UI.Forms;
using GalbeTor.Core.Persistence;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using GalbeTor.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace GalbeTor.Cad;

/// <summary>Public AutoCAD commands exposed by GalbeTor.</summary>
public sealed partial class GalbeTorCommands
{
    /// <summary>
    /// When revise is true the first-point prompt is skipped and an existing symbol is requested
    /// instead, with existingSymbol offered to PromptForEntity. Every ArgumentException thrown
    /// below ends in the catch block as a message on the command line.
    /// </summary>
    private void PlaceBarSection(bool revise, ObjectId existingSymbol = default)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;

        try
        {
            // Each entry pairs a bar polyline id with an item that carries a Key and a Projection;
            // an empty list stops the command before any prompt.
            var sections = CollectSectionBars(doc.Database);
            if (sections.Count == 0)
            {
                doc.Editor.WriteMessage(Strings.Get("symbol_no_placeable_sections"));
                return;
            }

            var symbol = ObjectId.Null;
            BarSectionArray? original = null;
            string? targetKey = null;
            // The unit factor converts drawing distances to millimetres, because the drag below
            // computes length as drawing length times unit: with a factor of 10, a 25-unit drag
            // gives 250 mm.
            var unit = DocumentStartup.GetUnitFactor(doc.Database, GalbeTor.UI.Settings.GalbeTorSettingsStore.Load().LengthUnit);
            var length = 0.0;
            var angle = 0.0;
            var firstClickMm = Point3d.Origin;
            // Only a fresh placement drags; picking the keyword at the first prompt switches to
            // revise and turns the drag off.
            var drag = !revise;

            if (!revise)
            {
                var firstClick = new PromptPointOptions(Strings.Get("prompt_pick_bar_center"));
                firstClick.Keywords.Add(Strings.Get("keyword_existing_symbol"));
                var firstClickResult = doc.Editor.GetPoint(firstClick);
                if (firstClickResult.Status == PromptStatus.Keyword) { revise = true; drag = false; }
                else if (firstClickResult.Status != PromptStatus.OK) return;
                else firstClickMm = firstClickResult.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
            }

            if (revise)
            {
                var picked = PromptForEntity(existingSymbol, Strings.Get("prompt_select_existing_bar_section"));
                if (picked.IsNull) return;
                using var tr = doc.Database.TransactionManager.StartTransaction();
                // The pick must be a block reference whose section array data can be read;
                // otherwise the symbol is treated as missing its definition.
                if (!(tr.GetObject(picked, OpenMode.ForRead) is BlockReference old)
                    || BarSectionDrawing.ReadBarSectionArray(old, tr) is not { } read)
                    throw new ArgumentException(Strings.Get("error_symbol_missing_definition"));
                var id = BarSectionDrawing.ResolvePlacementId(old, tr);
                // The symbol's placement id must match one of the collected bars, otherwise the
                // bar is reported missing.
                var match = sections.FirstOrDefault(s => s.Item1 == id);
                if (match.Item1.IsNull)
                    throw new ArgumentException(Strings.Get("error_symbol_missing_bar"));
                symbol = picked;
                original = read;
                targetKey = match.Item2.Key;
                // A stored placement unit wins over the bar projection's drawing unit, so a
                // revised symbol keeps the scale it was placed with.
                unit = read.PlacementUnitMm ?? match.Item2.Projection.DrawingUnitMm;
                angle = read.AngleDegrees;
                // Without a stored reference length, the larger of centre span and spacing stands
                // in as the length shown in the form.
                length = read.ReferenceLengthMm
                    ?? Math.Max(read.CentreSpanMm, read.SpacingMm);
                firstClickMm = old.Position;
                // For a single bar with no reference length, the start point is moved back by half
                // the length along the stored angle, converted to drawing units: at 90 degrees,
                // 300 mm and unit 10, it moves 15 units in minus Y.
                if (read.ReferenceLengthMm is null && read.Count == 1)
                {
                    var radians = angle * Math.PI / 180.0;
                    firstClickMm -= new Vector3d(
                        Math.Cos(radians), Math.Sin(radians), 0) * (length / (2.0 * unit));
                }
            }

            // Retry from the form re-picks a point and runs the jig and form again with the chosen
            // bar and edited result kept; OK places once and breaks; anything else returns.
            while (true)
            {
                if (drag)
                {
                    using var jig = new LineEndJig(firstClickMm);
                    if (doc.Editor.Drag(jig).Status != PromptStatus.OK) return;
                    var delta = jig.End - firstClickMm;
                    // Both ends must lie on the world XY plane within 1e-7, since length and angle
                    // use only X and Y.
                    if (Math.Abs(firstClickMm.Z) > 1e-7 || Math.Abs(jig.End.Z) > 1e-7)
                        throw new ArgumentException(Strings.Get("error_current_plane_for_bar_sections"));
                    // Length is in millimetres and the angle in degrees from Atan2: a delta of (3,
                    // 4) at unit 1 gives 5 mm and about 53.13 degrees.
                    length = delta.Length * unit;
                    if (!double.IsFinite(length) || length < 1e-6)
                        throw new ArgumentException(Strings.Get("error_bar_spacing_nonzero"));
                    angle = Math.Atan2(delta.Y, delta.X) * 180.0 / Math.PI;
                }

                using var dialog = new MultiBarSectionsForm(
                    sections.Select(s => s.Item2).ToArray(), length, angle, unit, targetKey, original);
                var result = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dialog);
                if (result == System.Windows.Forms.DialogResult.Retry)
                {
                    targetKey = dialog.SelectedBarKey;
                    // If the form has no result yet, the previous array is kept for the next
                    // round.
                    original = dialog.Result ?? original;
                    var pick = doc.Editor.GetPoint(Strings.Get("prompt_select_new_placement_point"));
                    if (pick.Status != PromptStatus.OK) return;
                    firstClickMm = pick.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
                    drag = true;
                    continue;
                }

                if (result != System.Windows.Forms.DialogResult.OK || dialog.Result is not { } sectionsForPlacement)
                    return;
                // The bar is looked up again by the form's selected key, which can differ from
                // targetKey.
                var selected = sections.FirstOrDefault(s => s.Item2.Key == dialog.SelectedBarKey);
                if (selected.Item1.IsNull) return;

                // If anything throws before Commit, the finally block disposes the transaction
                // uncommitted, which aborts every change made in it.
                var transaction = doc.Database.TransactionManager.StartTransaction();
                try
                {
                    // The projection is rebuilt from the bar's stored curve data; a bar without
                    // that data stops placement.
                    var line = (Polyline)transaction.GetObject(selected.Item1, OpenMode.ForRead);
                    var projection = BarSectionProjection.FromBar(
                        BarCurveStorage.ReadDocument(line, transaction, true) ?? throw new ArgumentException(Strings.Get("error_select_one_bar"))
                    );

                    // A new placement inserts a block into the current space; a revision rebinds
                    // the existing reference to the new array and moves it to the current point.
                    if (symbol.IsNull)
                    {
                        var space = (BlockTableRecord)transaction.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                        symbol = BarSectionDrawing.InsertArrayInstance(space, transaction, line, projection,
                            sectionsForPlacement, firstClickMm);
                    }
                    else
                    {
                        var reference = (BlockReference)transaction.GetObject(symbol, OpenMode.ForWrite);
                        BarSectionDrawing.RebindSectionBlock(reference, transaction, line, projection, sectionsForPlacement);
                        reference.Position = firstClickMm;
                    }

                    // Marks in the current space are refreshed inside the same transaction, so
                    // they are committed together with the symbol.
                    MarkPlacement.RefreshMarks(
                        (BlockTableRecord)transaction.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead), transaction, null);
                    transaction.Commit();
                    doc.Editor.Regen();
                    // Section marks are added only for new placements, and only when the setting
                    // is on.
                    if (!revise && GalbeTor.UI.Settings.GalbeTorSettingsStore.Load().ShowSectionMarks)
                        PlaceSelectedBarDetail(doc, new[] { symbol });
                    // Spacing is reported only when more than one section was placed; a single
                    // section prints the single-bar text instead.
                    doc.Editor.WriteMessage(Strings.Get("msg_placed_prefix") + sectionsForPlacement.Count + Strings.Get("msg_placed_mark_prefix") + projection.Mark + Strings.Get("msg_placed_at_prefix")
                        + (sectionsForPlacement.Count != 1 ? sectionsForPlacement.SpacingMm.ToString(CoordinateFormat) + Strings.Get("msg_placed_spacing_unit_suffix") : Strings.Get("single_bar"))
                        + Strings.Get("msg_placed_centre_span_suffix"));
                }
                finally
                {
                    transaction.Dispose();
                }

                break;
            }
        }
        catch (Exception ex)
        {
            doc.Editor.WriteMessage(Strings.Get("error_placing_bar_section_prefix") + ex.Message);
        }
    }

    /// <summary>Places grouped bar marks for the bars crossed by a picked cut line.</summary>
    [CommandMethod("GALBETOR_MULTIMARK")]
    public void MultiMark()
    {
        if (!LicenseGuard.EnsureLicensed()) return;
        RunMultiMark();
    }

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void RunMultiMark()
    {
        // The license is checked again here, so a call that reaches this method without MultiMark
        // still stops when unlicensed.
        if (!LicenseGuard.EnsureLicensed()) return;
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        try
        {
            // The context carries the picked points, unit factor, cut line, hit list and source
            // map between AddHits, SourceIdOf and ToDrawingPoint.
            var context = new MultiBarMarkContext();
            context.first = document.Editor.GetPoint(Strings.Get("prompt_pick_cut_line_first"));
            if (context.first.Status != PromptStatus.OK) return;
            // The second prompt rubber-bands from the first point.
            context.last = document.Editor.GetPoint(new PromptPointOptions(Strings.Get("prompt_pick_cut_line_second"))
            { BasePoint = context.first.Value, UseBasePoint = true });
            if (context.last.Status != PromptStatus.OK) return;
            var firstWorld = context.first.Value.TransformBy(document.Editor.CurrentUserCoordinateSystem);
            var lastWorld = context.last.Value.TransformBy(document.Editor.CurrentUserCoordinateSystem);
            var settings = GalbeTor.UI.Settings.GalbeTorSettingsStore.Load();
            context.unit = DocumentStartup.GetUnitFactor(document.Database, settings.LengthUnit);
            // Both ends must be within 0.01 mm of Z = 0 and at least 1 mm apart: at unit 10,
            // points 0.05 units apart measure 0.5 mm and are rejected.
            if (Math.Abs(firstWorld.Z * context.unit) > 0.01
                || Math.Abs(lastWorld.Z * context.unit) > 0.01
                || firstWorld.DistanceTo(lastWorld) * context.unit < 1.0)
                throw new ArgumentException(Strings.Get("error_cut_line_xy_one_mm"));
            // The cut line lives in the context for hit tests and the stirrup envelope hit, and is
            // disposed when the method ends.
            using var cut = context.cutLine = new Line(firstWorld, lastWorld);
            context.hits = new List<MultiBarMarkHit>();
            context.sources = new Dictionary<string, MultiMarkSource>();
            using (var tr = document.Database.TransactionManager.StartTransaction())
            {
                var currentSpace = (BlockTableRecord)tr.GetObject(document.Database.CurrentSpaceId, OpenMode.ForRead);
                // Erased entities, invisible entities and those on off or frozen layers are
                // skipped.
                foreach (ObjectId id in currentSpace)
                {
                    if (id.IsErased) continue;
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity entity || !entity.Visible) continue;
                    var layer = (LayerTableRecord)tr.GetObject(entity.LayerId, OpenMode.ForRead);
                    if (layer.IsOff || layer.IsFrozen) continue;

                    // A polyline carrying bar data is its own owner and its own source.
                    if (entity is Polyline polyline && BarCurveStorage.HasDocument(polyline, tr))
                    {
                        var curveModel = BarCurveStorage.ReadDocument(polyline, tr, false);
                        if (curveModel is not null)
                            context.AddHits(polyline, id, id, curveModel, null);
                    }
                    else if (entity is BlockReference reference)
                    {
                        // For block references the owner is looked up as a stirrup distributor
                        // first, then as a bar distribution, and must be a polyline with readable
                        // bar data.
                        var ownerId = StirrupDistributor.FindOwnerObject(reference, tr);
                        if (ownerId.IsNull)
                            ownerId = BarDistributionOps.FindBarCurveOwner(reference, tr);
                        if (ownerId.IsNull || ownerId.IsErased) continue;
                        if (tr.GetObject(ownerId, OpenMode.ForRead) is not Polyline owner) continue;
                        var ownerModel = BarCurveStorage.ReadDocument(owner, tr, false);
                        if (ownerModel is null) continue;

                        var definition = (BlockTableRecord)tr.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
                        var legEnds = new List<Point2>();
                        foreach (ObjectId memberId in definition)
                        {
                            if (tr.GetObject(memberId, OpenMode.ForRead) is not Curve member || !member.Visible) continue;
                            // Each visible curve of the block definition is cloned and moved to
                            // world coordinates for hit testing; the clone is disposed after each
                            // member.
                            using var copy = (Curve)member.Clone();
                            copy.TransformBy(reference.BlockTransform);
                            context.AddHits(copy, ownerId, id, ownerModel, null);
                            // For distributed bars, straight two-vertex legs contribute their
                            // on-plane endpoints, in millimetres, to the envelope calculation.
                            if (ownerModel.Distribution is not null
                                && copy is Polyline leg
                                && leg.NumberOfVertices == 2
                                && Math.Abs(leg.GetBulgeAt(0)) < 1e-12)
                            {
                                foreach (var index in new[] { 0, 1 })
                                {
                                    var end = leg.GetPoint3dAt(index);
                                    if (Math.Abs(end.Z * context.unit) < 0.01)
                                        legEnds.Add(new Point2(end.X * context.unit, end.Y * context.unit));
                                }
                            }
                        }

                        if (ownerModel.Distribution is not null)
                        {
                            // The envelope crossing is computed in millimetres and divided by unit
                            // back to drawing coordinates before being added as an explicit hit on
                            // the cut line.
                            var envelope = MultiMarkCrossing.StirrupEnvelope(
                                new Point2(firstWorld.X * context.unit, firstWorld.Y * context.unit),
                                new Point2(lastWorld.X * context.unit, lastWorld.Y * context.unit),
                                legEnds);
                            if (envelope is { } crossing)
                                context.AddHits(context.cutLine, ownerId, id, ownerModel,
                                    new Point3d(crossing.X / context.unit, crossing.Y / context.unit, 0));
                        }
                    }

                    // The limit is tested after each entity, so the list can pass 20,000 by one
                    // entity's hits before the command stops.
                    if (context.hits.Count > 20_000)
                        throw new ArgumentException(Strings.Get("error_too_many_bar_hits"));
                }
            }

            var groups = MultiBarMarkLayout.Group(context.hits);
            if (groups.Count == 0)
            {
                document.Editor.WriteMessage(Strings.Get("msg_no_valid_bars"));
                return;
            }

            // Each group is listed by mark, quantity and diameter before dragging.
            document.Editor.WriteMessage(Strings.Get("msg_selected_multi_marks") + string.Join(Strings.Get("msg_stirrup_italic_separator"), groups.Select(g =>
                $"{g.Primary.Mark} (×{g.Quantity}) Ø{g.Primary.DiameterMm.ToString(CoordinateFormat)}")));
            var placementStyle = LayoutUnits.GetBarMarkStyle(settings, document.Database, document.Database.CurrentSpaceId, false, null, false);
            // The jig receives the groups, each source's model by key and the style, and starts
            // from the second cut point.
            using var drag = new BarMarkJig(groups, context.sources.ToDictionary(p => p.Key, p => p.Value.Model),
                placementStyle, document.Database, context.unit, lastWorld);
            if (document.Editor.Drag(drag).Status != PromptStatus.OK) return;
            using var transaction = document.Database.TransactionManager.StartTransaction();
            var space = (BlockTableRecord)transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite);
            foreach (var placement in MultiBarMarkLayout.Place(groups, drag.PositionMm, placementStyle))
            {
                var source = context.sources[placement.Group.Primary.SourceKey];
                // The mark model takes the group quantity and clears both distribution fields, so
                // it labels a plain count of bars.
                var model = source.Model with
                {
                    Quantity = placement.Group.Quantity,
                    Distribution = null,
                    BarDistribution = null
                };
                // Every source in the group is passed, so the mark references all the bars it
                // counts.
                var handles = placement.Group.Sources.Select(context.SourceIdOf).ToArray();
                // Layout points are in millimetres and are converted to drawing coordinates before
                // insertion.
                MarkPlacement.InsertMultiSourceMark(
                    space, transaction, handles, source.Target, model,
                    context.ToDrawingPoint(placement.Group.Primary.AnchorMm),
                    context.ToDrawingPoint(placement.KneeMm), context.ToDrawingPoint(placement.DirectionMm),
                    placementStyle);
            }
            // All marks are committed together; an exception before this line leaves none in the
            // drawing.
            transaction.Commit();
            document.Editor.Regen();
            document.Editor.WriteMessage(Strings.Get("msg_placed_multi_prefix") + groups.Count + Strings.Get("msg_placed_multi_suffix"));
        }
        catch (Exception ex) { document.Editor.WriteMessage(Strings.Get("error_multi_mark_prefix") + ex.Message); }
    }

    [CommandMethod("GALBETOR_OPENING")]
    public void NewSlabOpening()
    {
        // After the license check, the work goes to AddMeshOpening.
        if (!LicenseGuard.EnsureLicensed()) return;
        AddMeshOpening();
    }
}
