/*
 * Turns a set of staged beam views, each shown as a block reference, into loose drawing content in
 * the given space, all inside the caller's open transaction. Place needs exactly one backing view
 * (negative CutIndex) and any number of cut views. It copies each view's block contents into the
 * space, builds bar polylines from the plan's placed sources, and adds extra bar lines, marks,
 * section symbols and detail blocks. It then erases the staged block definitions. Curves made
 * early are looked up by slot in every later step, so the slots in the plan, the stock and the
 * placed sources must agree.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using App.BeamOutlines;
using GalbeTor.Cad;
using GalbeTor.Geometry;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.UI.Settings;

namespace App.BlockOverrules;

internal static class DetailingSheetBuilder
{
    /// <summary>
    /// One staged view: the block reference on the sheet, the view it shows, and ids inside its
    /// definition that are skipped when copying.
    /// </summary>
    internal sealed record StagedView(
        BlockReference Block,
        BeamViewStore.View View,
        HashSet<ObjectId> PreviewOnly);

    /// <summary>
    /// Does not commit; the caller's transaction owns every object created or erased here.
    /// </summary>
    internal static void Place(
        BlockTableRecord space,
        Transaction tr,
        IReadOnlyList<StagedView> items)
    {
        // Single throws if there is no backing view or more than one.
        var backing = items.Single(static s => s.View.CutIndex < 0);
        var plan = backing.View.Plan;
        var unit = DrawingUnits.Factor(backing.View.Unit);
        GalbeTorSettings settings = GalbeTorSettingsStore.Load();
        // Sorted so that cuts[cut] lines up with plan.Cuts[cut] by array position in the section
        // loop below.
        var cuts = items.Where(static s => s.View.CutIndex >= 0)
            .OrderBy(static s => s.View.CutIndex)
            .ToArray();
        BeamStockResult stock = BeamStockDetailing.Build(plan, unit);
        BeamSource[] sources = stock.Parts.Select(static p => p.Source).ToArray();
        // Sources are positioned from the backing and cut block positions, converted to
        // millimetres by ToSheetPoint.
        IReadOnlyList<BeamPlacedSource> placed = BeamIndependentDetailing.Sources(
            plan,
            ToSheetPoint(backing.Block.Position),
            cuts.Select(s => ToSheetPoint(s.Block.Position)).ToArray(),
            unit);

        foreach (StagedView item in items)
        {
            // Each entity is cloned and moved by the block transform, so the copy lands where the
            // reference displayed it.
            var record = (BlockTableRecord)tr.GetObject(item.Block.BlockTableRecord, OpenMode.ForRead);
            foreach (ObjectId id in record)
            {
                if (item.PreviewOnly.Contains(id))
                    continue;
                var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
                using (var copy = (Entity)entity.Clone())
                {
                    copy.TransformBy(item.Block.BlockTransform);
                    // Entities on the GN() layer take the block reference's layer; all others keep
                    // their own layer.
                    if (entity.Layer == Localization.Messages.GN())
                        copy.LayerId = item.Block.LayerId;
                    space.AppendEntity(copy);
                    tr.AddNewlyCreatedDBObject(copy, true);
                    // Rebuilds the dimension's block after the transform so its graphics match the
                    // moved definition points.
                    if (copy is Dimension dimension)
                        dimension.RecomputeDimensionBlock(true);
                }
            }
        }

        // The bar layer is created before any curve is styled; UpgradeOpen is needed because the
        // table was opened for read.
        var layers = (LayerTable)tr.GetObject(space.Database.LayerTableId, OpenMode.ForRead);
        if (!layers.Has(settings.BarLayer))
        {
            layers.UpgradeOpen();
            using (var layer = new LayerTableRecord { Name = settings.BarLayer })
            {
                layers.Add(layer);
                tr.AddNewlyCreatedDBObject(layer, true);
            }
        }

        // Keyed by slot; Add throws if two placed sources share a slot.
        var curves = new Dictionary<string, (ObjectId, BarCurveDocument, BeamPlacedSource)>();
        foreach (BeamPlacedSource source in placed)
        {
            using (Polyline curve = PolylineConverter.CreatePolyline(source.Document))
            {
                curve.SetDatabaseDefaults(space.Database);
                GalbeTorCommands.ApplyBarStyle(
                    curve,
                    settings,
                    true,
                    source.Document.ReinforcementRole);
                space.AppendEntity(curve);
                tr.AddNewlyCreatedDBObject(curve, true);
                BarCurveStorage.WriteDocument(curve, tr, source.Document);
                // The stored ObjectId is only valid here, after AppendEntity has added the curve
                // to the space.
                curves.Add(source.Slot, (curve.ObjectId, source.Document, source));
                if (source.Document.ReinforcementRole == Localization.Messages.Bc())
                    BeamOutlineHelper.UpsertOutline(curve, tr, source.Document);
            }
        }
        // Runs over the whole space once every bar curve exists.
        StirrupDistributor.DistributeStirrups(space, tr);

        // Draws a straight line for each Bc()-role source without a distribution. Example: station
        // 1500, cover 30, diameter 12, height 500, unit 10 gives x offset 150 and y from 3.6 to
        // 46.4 drawing units.
        foreach (BeamPlacedSource main in placed.Where(s => s.Document.ReinforcementRole == Localization.Messages.Bc() && s.Document.Distribution is null))
        {
            // Single throws unless the matching source has exactly one station.
            double station = sources
                .First(s => s.Slot == main.Slot)
                .StationsMm
                .Single();
            using var bar = new Line(
                backing.Block.Position + new Vector3d(station / unit, (plan.CoverMm + main.Document.DiameterMm / 2) / unit, 0),
                backing.Block.Position + new Vector3d(station / unit, (plan.HeightMm - plan.CoverMm - main.Document.DiameterMm / 2) / unit, 0));
            bar.SetDatabaseDefaults(space.Database);
            GalbeTorCommands.ApplyBarStyle(
                bar,
                settings,
                true,
                Localization.Messages.Bc());
            space.AppendEntity(bar);
            tr.AddNewlyCreatedDBObject(bar, true);
        }

        // Text height converted to model size; used as the spacing step for every mark lane below.
        double groupInterval = settings.DrawingPresentation.ModelSize(
            settings.Dimensions.TextHeightPaperMm, false);
        // Each (group, batch) pair gets one lane, numbered separately for top and bottom faces.
        var directionCounts = new Dictionary<(string Bar, int Batch), int>();
        int bottomCount = 0, topCount = 0;
        var batches = stock.Parts.ToDictionary(static p => p.Source.Slot);
        foreach (BeamPlacedSource main in placed.Where(static p => p.Document.ReinforcementRole == Localization.Messages.S()))
        {
            BeamBarGroup group = plan.Bars.First(b => b.Id == main.ParentSlot);
            (ObjectId Curve, BarCurveDocument Document, BeamPlacedSource Placed) mark = curves[main.Slot];
            // A group counts as top only when its face equals GZ().
            bool top = group.Face == Localization.Messages.GZ();
            var direction = (group.Id, batches[main.Slot].Batch);
            if (!directionCounts.TryGetValue(direction, out int lane))
            {
                lane = top ? topCount++ : bottomCount++;
                directionCounts.Add(direction, lane);
            }
            // Example with groupInterval 25: top lane 1 gives HeightMm + 187.5; bottom lane 0
            // gives -100.
            double localY = top
                ? plan.HeightMm + 4 * groupInterval + lane * groupInterval * 3.5
                : -4 * groupInterval - lane * groupInterval * 3.5;
            // The mark sits at the leftmost segment start X; the empty using body only disposes
            // the returned object.
            if (settings.ShowBarMarks)
                using (MarkPlacement.InsertMarkForCurve(
                    space, tr, mark.Curve, mark.Document,
                    ToModelPoint(new Point2(mark.Document.Segments
                        .Min(static s => s.StartMm.X), mark.Placed.OriginMm.Y + localY)),
                    null, null, null, null))
                { }
        }

        for (int cut = 0; cut < cuts.Length; cut++)
        {
            Point2 origin = ToSheetPoint(cuts[cut].Block.Position);
            double station = plan.Cuts[cut].StationMm;
            // Picks the earliest-starting zone that covers the station, with a 1e-6 mm tolerance
            // at both ends.
            BeamStirrupZone? nearby = plan.Zones
                .OrderBy(static z => z.StartMm)
                .FirstOrDefault(z => z.StartMm <= station + 1e-6 && z.EndMm >= station - 1e-6);
            IReadOnlyList<BeamSectionPoint> points = BeamStockDetailing.SectionPoints(
                plan, station, stock);
            BarMarkStyle style = settings.DrawingPresentation.Marks(settings.SectionMarks, true, false);
            BeamSectionAnnotationLayout layout = BeamSectionAnnotationLayout.Create(
                plan.SectionOutline(),
                plan.HeightMm,
                points,
                style.TextHeightMm,
                groupInterval);
            if (nearby is not null)
            {
                (ObjectId Curve, BarCurveDocument Document, BeamPlacedSource Placed) mark = curves[nearby.Id];
                // When the zone's curve was placed for another section, a same-scale detail block
                // of it is placed here. It is shifted by the curve's extents minimum relative to
                // its placed origin, so it keeps the same offset from this cut's origin.
                if (mark.Placed.SectionIndex != cut)
                {
                    Point3d curveMin = ((Polyline)tr.GetObject(mark.Curve, OpenMode.ForRead)).GeometricExtents.MinPoint;
                    Point2 relative = ToSheetPoint(curveMin), current = mark.Placed.OriginMm;
                    using var link = DetailScaleHelper.CreateDetailBlock(space, tr, new[] { mark.Curve },
                        new DetailScalePlan
                        {
                            SheetScale = settings.DrawingPresentation.ScaleDenominator,
                            DetailScale = settings.DrawingPresentation.ScaleDenominator,
                        },
                        ToModelPoint(new Point2(origin.X + relative.X - current.X, origin.Y + relative.Y - current.Y)),
                        settings,
                        null,
                        false);
                }
                // The stirrup mark goes only on the section where the curve itself was placed, at
                // the layout's stirrup knee.
                if (settings.ShowBarMarks && mark.Placed.SectionIndex == cut)
                    using (MarkPlacement.InsertMarkForCurve(space, tr, mark.Curve, mark.Document,
                        ToModelPoint(new Point2(origin.X + layout.StirrupKnee.X, origin.Y + layout.StirrupKnee.Y)),
                        null, null, null, null))
                    {
                    }
            }
            // Points are grouped by slot; each point gets a bar section insert, and the inserted
            // ids feed the sectioned mark.
            foreach (IGrouping<string, BeamSectionPoint> group in points.GroupBy(static p => p.Slot))
            {
                (ObjectId Curve, BarCurveDocument Document, BeamPlacedSource Placed) source = curves[group.Key];
                var curve = (Polyline)tr.GetObject(source.Curve, OpenMode.ForRead);
                ObjectId[] endpoints = group.Select(point =>
                    BarSectionDrawing.InsertBarSectionAt(
                        space, tr, curve,
                        BarSectionProjection.FromBar(source.Document),
                        ToModelPoint(new Point2(origin.X + point.Centre.X, origin.Y + point.Centre.Y)),
                        unit)).ToArray();
                if (settings.ShowSectionMarks)
                {
                    // Single requires exactly one layout row per slot.
                    BeamSectionAnnotationRow row = layout.Rows.Single(r =>
                        r.Slot == group.Key);
                    Point3d knee = ToModelPoint(new Point2(origin.X + row.Knee.X, origin.Y + row.Knee.Y));
                    // The leader runs from the knee to a point one drawing unit to the right.
                    using var marker = MarkPlacement.InsertSectionedMark(
                        space,
                        tr,
                        source.Curve,
                        source.Document,
                        endpoints,
                        knee,
                        knee + Vector3d.XAxis,
                        unit);
                }
            }
        }

        if (settings.ShowBarMarks)
        {
            // Maps each owner curve to an entity in the space that refers to it; a later entity
            // for the same curve overwrites an earlier one.
            var detailEntities = new Dictionary<ObjectId, ObjectId>();
            foreach (ObjectId objectId in space)
            {
                if (objectId.IsErased || tr.GetObject(objectId, OpenMode.ForRead) is not Entity entity)
                    continue;
                ObjectId curveId = StirrupDistributor.FindOwnerObject(entity, tr);
                if (!curveId.IsNull)
                    detailEntities[curveId] = objectId;
            }
            // Zone mark lanes continue after the bottom bar lanes, so zone marks stack further
            // below the beam.
            int stirrupMark = 0;
            foreach (BeamStirrupZone zone in plan.Zones.OrderBy(static z => z.StartMm))
            {
                (ObjectId Curve, BarCurveDocument Document, BeamPlacedSource Placed) source = curves[zone.Id];
                double zoneCenter = (zone.StartMm + zone.EndMm) / 2;
                // The backing position is scaled to millimetres here and scaled back by
                // ToModelPoint; the target sits at cover plus half the zone's bar diameter.
                Point3d target = ToModelPoint(new Point2(
                    backing.Block.Position.X * unit + zoneCenter,
                    backing.Block.Position.Y * unit + plan.CoverMm + zone.DiameterMm / 2));
                // Example: with bottomCount 2, the first zone lands 4 + 3.5 × 2 = 11 intervals
                // below the beam.
                Point3d landing = ToModelPoint(new Point2(
                    backing.Block.Position.X * unit + zoneCenter,
                    backing.Block.Position.Y * unit - 4 * groupInterval - groupInterval * 3.5
                        * (bottomCount + stirrupMark++)));
                using (MarkPlacement.InsertMarkForCurve(
                    space, tr, source.Curve, source.Document, landing, target, null, null,
                    detailEntities.TryGetValue(source.Curve, out ObjectId detail) ? (ObjectId?)detail : null))
                {
                    // Curves not tied to a section get a second mark 8 intervals left of their
                    // origin, at half the beam height.
                    if (source.Placed.SectionIndex < 0)
                        using (MarkPlacement.InsertMarkForCurve(
                            space, tr, source.Curve, source.Document,
                            ToModelPoint(new Point2(source.Placed.OriginMm.X - 8 * groupInterval,
                                source.Placed.OriginMm.Y + plan.HeightMm / 2)),
                            null, null, null, null))
                        { }
                }
            }
        }

        // Erases the staged block definitions themselves, which is why this comes last, after
        // every copy has been read from them.
        foreach (StagedView item in items)
            tr.GetObject(item.Block.BlockTableRecord, OpenMode.ForWrite).Erase();

        // Drawing units to millimetres multiplies by the unit factor; ToModelPoint divides back
        // and sets Z to 0.
        Point2 ToSheetPoint(Point3d p) => new(p.X * unit, p.Y * unit);
        Point3d ToModelPoint(Point2 p) => new(p.X / unit, p.Y / unit, 0);
    }
}
