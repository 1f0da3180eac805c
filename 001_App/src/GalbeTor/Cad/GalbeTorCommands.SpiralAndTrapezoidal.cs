/*
 * Cuts a closed polyline opening into every stored slab reinforcement layout it overlaps, then
 * re-plans and rewrites those slabs' bars and marks. It also hosts two editor commands. The spiral
 * command builds a spiral bar block from a dialog and places a reference of it by dragging. The
 * trapezoidal command turns a four-sided contour, picked or drawn, into a tapered stirrup
 * distribution, but first routes a picked entity that already carries a tapered distribution into
 * editing it. Both commands load settings, convert drawing units to millimetres with one factor,
 * and report any exception as an editor message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using App.BeamOutlines;
using App.BlockOverrules;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Localization;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
using GalbeTor.UI.Forms;

namespace GalbeTor.Cad;
using Database = Autodesk.AutoCAD.DatabaseServices.Database;

public sealed partial class GalbeTorCommands
{
    /// <summary>
    /// Returns how many slab polylines in the current space had their layout rewritten. It runs
    /// inside the caller's transaction, opens the current space for write, and refreshes marks and
    /// section blocks only when at least one slab changed.
    /// </summary>
    private static int ApplyOpeningToSlabs(
        Database database,
        Transaction transaction,
        Polyline opening,
        double drawingUnitMmInMm,
        GalbeTor.UI.Settings.GalbeTorSettings settings)
    {
        // An opening off the world XY plane, or raised more than 0.01 mm, is silently ignored with
        // a count of zero. For example, an elevation of 0.02 units at 1 mm per unit gives 0.02 mm,
        // which exceeds 0.01, so no slab is touched.
        if (Math.Abs(opening.Elevation) * drawingUnitMmInMm > 0.01 ||
            (opening.Normal - Vector3d.ZAxis).Length > 1e-8)
        {
            return 0;
        }

        var openingMm = ToOpeningContour(opening, drawingUnitMmInMm);
        var updatedCount = 0;
        var currentSpace = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
        // The ids are copied to an array first, so the loop walks a fixed list even if the space
        // gains entities while layouts are written.
        foreach (var id in currentSpace.Cast<ObjectId>().ToArray())
        {
            if (id.IsErased || transaction.GetObject(id, OpenMode.ForRead) is not Polyline slab)
            {
                continue;
            }

            // Only polylines that carry a slab rebar record are candidates; ordinary polylines
            // drop out here.
            var record = SlabRebarStore.ReadRecord(slab, transaction);
            if (record is null)
            {
                continue;
            }

            // This is a coarse bounding-box rejection in millimetres, and the exact overlap is
            // decided later by AddOpening. For example, a slab spanning X 0..5000 mm against an
            // opening spanning X 6000..6500 mm fails the first test, because 5000 < 6000.
            var extents = slab.GeometricExtents;
            if (extents.MaxPoint.X * drawingUnitMmInMm < openingMm.Min(p => p.X) ||
                extents.MinPoint.X * drawingUnitMmInMm > openingMm.Max(p => p.X) ||
                extents.MaxPoint.Y * drawingUnitMmInMm < openingMm.Min(p => p.Y) ||
                extents.MinPoint.Y * drawingUnitMmInMm > openingMm.Max(p => p.Y))
            {
                continue;
            }

            if (record.Model.SourcePlacement?.PlacementMode == Messages.fK())
            {
                continue;
            }
            // A slab stored under a different unit factor stops the whole call with an exception
            // rather than being skipped, so later slabs are not processed.
            if (record.Model.DrawingUnitMm != drawingUnitMmInMm)
            {
                throw new ArgumentException(Messages.fP());
            }

            var document = SlabRebarStore.BuildDocument(slab, record);
            var boundary = MeshAreaPlanner.AddOpening(document.Boundary, openingMm);
            // AddOpening hands back the same boundary instance when the opening does not change
            // it, so reference equality means there is nothing to rewrite.
            if (ReferenceEquals(boundary, document.Boundary))
            {
                continue;
            }

            // Locked layers are checked only after a real change is confirmed, so a locked slab
            // that the opening misses does not abort the run.
            if (((LayerTableRecord)transaction.GetObject(slab.LayerId, OpenMode.ForRead)).IsLocked)
            {
                throw new ArgumentException(Messages.fp());
            }

            // These existing bars are the ones the rewrite replaces, so any of them on a locked
            // layer aborts the run.
            var bars = SlabRebarStore.CollectBarPolylines(slab, record, document, transaction, false);
            if (bars.Values.Any(bar => ((LayerTableRecord)transaction.GetObject(bar.LayerId, OpenMode.ForRead)).IsLocked))
            {
                throw new ArgumentException(Messages.fQ());
            }

            // The contour tolerance never shrinks. For example, a stored tolerance of 0.2 combined
            // with an opening that has an arc becomes 0.501, while a straight-sided opening keeps
            // 0.2.
            var updated = document with
            {
                Boundary = boundary,
                ContourToleranceMm = Math.Max(document.ContourToleranceMm, ContourToleranceFor(opening)),
            };
            if (updated.SourcePlacement?.PlacementMode == Messages.fF())
            {
                updated = SlabContourSeries.Refit(updated);
            }

            var layout = SlabRebarPlanner.Plan(updated);
            // The slab's own bars are excluded, so their current marks do not count as taken when
            // the layout is written again.
            var usedMarks = CollectUsedMarks(
                database,
                currentSpace,
                transaction,
                bars.Values.Select(b => b.ObjectId).ToHashSet());
            SlabRebarStore.WriteRebarLayout(
                currentSpace,
                transaction,
                updated,
                layout,
                settings,
                usedMarks,
                slab,
                record,
                bars,
                null,
                ObjectId.Null);
            updatedCount++;
        }

        if (updatedCount > 0)
        {
            MarkPlacement.RefreshMarks(currentSpace, transaction, null);
            BarSectionDrawing.RefreshSectionBlocks(database, transaction);
        }

        return updatedCount;
    }

    /// <summary>
    /// Returns 0.501 when any vertex bulge exceeds 1e-10, and 0 for an all-straight polyline.
    /// Because every vertex is scanned, the closing segment's bulge on a closed polyline counts
    /// too.
    /// </summary>
    private static double ContourToleranceFor(Polyline polyline)
    {
        if (!Enumerable.Range(0, polyline.NumberOfVertices).Any(i => Math.Abs(polyline.GetBulgeAt(i)) > 1e-10))
        {
            return 0d;
        }

        return 0.501;
    }

    private static Point2[] ToOpeningContour(Polyline opening, double drawingUnitMmInMm)
    {
        // This repeats the flatness test from ApplyOpeningToSlabs but throws, and it also rejects
        // an open polyline.
        if (!opening.Closed ||
            Math.Abs(opening.Elevation) * drawingUnitMmInMm > 0.01 ||
            (opening.Normal - Vector3d.ZAxis).Length > 1e-8)
        {
            throw new ArgumentException(Messages.fq());
        }

        // An identity transform is used, so points stay in the polyline's world coordinates and
        // are only scaled to millimetres.
        return PolylineApproximator.ApproximatePolyline(opening, Matrix3d.Identity, drawingUnitMmInMm, 0d);
    }

    /// <summary>
    /// Merges the marks CollectBarMarks returns with the bar marks of entities in the given space,
    /// skipping the excluded ids. The set ignores case, so "A1" and "a1" count as the same mark.
    /// </summary>
    private static HashSet<string> CollectUsedMarks(
        Database database,
        BlockTableRecord space,
        Transaction transaction,
        IReadOnlySet<ObjectId> excluded)
    {
        var marks = CollectBarMarks(database, transaction, null).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (ObjectId id in space)
        {
            if (id.IsErased || excluded.Contains(id))
            {
                continue;
            }
            if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity)
            {
                continue;
            }

            var mark = GetBarMark(entity, transaction);
            if (mark != null)
            {
                marks.Add(mark);
            }
        }

        return marks;
    }

    [CommandMethod("GALBETOR_SPIRALBAR")]
    public void SpiralBar()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }

        SpiralBarCore();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpiralBarCore()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }

        // The dialog is prefilled with NextFreeMark, but the user can change the mark, so
        // uniqueness is checked again after the dialog closes.
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;

        try
        {
            var settings = GalbeTor.UI.Settings.GalbeTorSettingsStore.Load();
            var initial = new SpiralBar { Mark = NextFreeMark(doc.Database) };
            using var dialog = new SpiralBarForm(initial, settings.LengthUnit);
            dialog.ConfigureElements(
                CatalogueStore.RebuildCatalogue(doc.Database),
                () => PickElementCatalogue(doc.Database));
            // A cancelled dialog, or one with no result, ends the command without any message.
            if (Application.ShowModalDialog(dialog) != System.Windows.Forms.DialogResult.OK ||
                dialog.Result is not { } model)
            {
                return;
            }

            var modelUnitMmInMm = DocumentStartup.GetUnitFactor(doc.Database, settings.LengthUnit);
            using var transaction = doc.Database.TransactionManager.StartTransaction();
            var currentSpace = (BlockTableRecord)transaction.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
            // The mark is checked only against entities in the current space.
            if (MarkInUse(currentSpace, transaction, model.Mark))
            {
                throw new ArgumentException(Messages.fR());
            }

            // The definition is created before placement. Its revision comes back through the out
            // parameter and is later stored in the reference's record.
            var definitionId = SpiralBarBlocks.BuildSpiralBlock(
                doc.Database,
                transaction,
                model,
                modelUnitMmInMm,
                settings,
                out var definitionRevision);

            // The reference starts at the origin and takes its position from the drag jig. If the
            // drag is cancelled, the method returns before AppendEntity, so the disposed
            // transaction is never committed and the new definition is discarded too.
            using var reference = new BlockReference(Point3d.Origin, definitionId);
            reference.SetDatabaseDefaults();
            var placementJig = new BlockPositionJig(reference);
            var placementResult = doc.Editor.Drag(placementJig);
            if (placementResult.Status != PromptStatus.OK)
            {
                return;
            }

            currentSpace.AppendEntity(reference);
            transaction.AddNewlyCreatedDBObject(reference, true);
            SpiralBarBlocks.AttachSpiralRecord(
                reference,
                transaction,
                model,
                modelUnitMmInMm,
                definitionRevision);
            transaction.Commit();

            doc.Editor.Regen();
            // The length is reported in metres: 12500 mm is divided by 1000 to give 12.5, which is
            // formatted with the message-supplied format string.
            doc.Editor.WriteMessage(
                Messages.fr() +
                $"{model.Mark}{Messages.fS()}{(model.LengthMm() / 1000d).ToString(Messages.fs())}{Messages.fT()}");
        }
        catch (System.Exception ex)
        {
            // Validation ArgumentExceptions also end up here, so no exception leaves the command.
            doc.Editor.WriteMessage(Messages.ft() + ex.Message);
        }
    }

    /// <summary>
    /// The record is read in a short read transaction, the dialog runs with no transaction open,
    /// and a new transaction performs the write. There is no catch here, so exceptions reach the
    /// caller.
    /// </summary>
    private void EditSpiralBar(ObjectId blockId)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;

        SpiralBarBlocks.Record? record;
        using (var readTransaction = doc.Database.TransactionManager.StartTransaction())
        {
            var entity = (Entity)readTransaction.GetObject(blockId, OpenMode.ForRead);
            // An entity without a spiral record throws instead of opening an empty dialog.
            record = SpiralBarBlocks.ReadRecord(entity, readTransaction) ?? throw new ArgumentException(Messages.fU());
        }

        using var dialog = new SpiralBarForm(
            record.Model,
            GalbeTor.UI.Settings.GalbeTorSettingsStore.Load().LengthUnit);
        dialog.ConfigureElements(
            CatalogueStore.RebuildCatalogue(doc.Database),
            () => PickElementCatalogue(doc.Database));

        if (Application.ShowModalDialog(dialog) != System.Windows.Forms.DialogResult.OK ||
            dialog.Result is not { } updated)
        {
            return;
        }

        using var transaction = doc.Database.TransactionManager.StartTransaction();
        var reference = (BlockReference)transaction.GetObject(blockId, OpenMode.ForWrite);
        // Uniqueness is checked only when the mark actually changed, ignoring case, so keeping its
        // own mark never collides with itself. The check runs against the space that owns the
        // reference, not the current space.
        if (!updated.Mark.Equals(record.Model.Mark, StringComparison.OrdinalIgnoreCase) &&
            MarkInUse((BlockTableRecord)transaction.GetObject(reference.OwnerId, OpenMode.ForRead), transaction, updated.Mark))
        {
            throw new ArgumentException(Messages.fu());
        }

        SpiralBarBlocks.AssignSpiralBar(reference, transaction, updated, true);
        transaction.Commit();
        doc.Editor.Regen();
    }


    [CommandMethod("GALBETOR_TRAPEZOIDALDISTRIBUTION")]
    public void TrapezoidalDistribution()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }

        TrapezoidalDistributionCore();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TrapezoidalDistributionCore()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }

        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;

        try
        {
            var settings = GalbeTor.UI.Settings.GalbeTorSettingsStore.Load();
            var drawingUnitMmInMm = DocumentStartup.GetUnitFactor(doc.Database, settings.LengthUnit);
            // The user either picks a first corner to draw a contour, or chooses one of two
            // keywords that lead to picking an existing entity.
            var options = new PromptPointOptions(Messages.fV());
            options.Keywords.Add(Messages.et());
            options.Keywords.Add(Messages.DX());
            var first = doc.Editor.GetPoint(options);
            var contour = new List<Point2>();
            Point2 pickedMm;

            if (first.Status == PromptStatus.Keyword)
            {
                var picked = doc.Editor.GetEntity(
                    first.StringResult == Messages.DX()
                        ? Messages.fW()
                        : Messages.fv());
                if (picked.Status != PromptStatus.OK)
                {
                    return;
                }
                // An entity that already holds a tapered distribution is edited and the command
                // stops. Under the second keyword, any other entity is an error instead of being
                // read as a contour.
                if (TryEditTaperedDistribution(picked.ObjectId))
                {
                    return;
                }
                if (first.StringResult == Messages.DX())
                {
                    throw new ArgumentException(Messages.fw());
                }

                using var transaction = doc.Database.TransactionManager.StartTransaction();
                // A picked contour must be a closed polyline with exactly four vertices and a
                // world-Z normal.
                if (transaction.GetObject(picked.ObjectId, OpenMode.ForRead) is not Polyline polyline ||
                    !polyline.Closed || polyline.NumberOfVertices != 4 ||
                    (polyline.Normal - Vector3d.ZAxis).Length > 1e-8)
                {
                    throw new ArgumentException(Messages.fX());
                }

                for (var i = 0; i < 4; i++)
                {
                    var pt = polyline.GetPoint3dAt(i);
                    // Every segment must be straight and every vertex within 0.01 mm of zero Z.
                    // Vertices are converted to millimetres as they are read.
                    if (Math.Abs(polyline.GetBulgeAt(i)) > 1e-10 ||
                        Math.Abs(pt.Z * drawingUnitMmInMm) > 0.01)
                    {
                        throw new ArgumentException(Messages.fx());
                    }

                    contour.Add(new Point2(pt.X * drawingUnitMmInMm, pt.Y * drawingUnitMmInMm));
                }

                var picked3d = picked.PickedPoint;
                // The pick location in millimetres is used later to choose the reference edge
                // nearest to it.
                pickedMm = new Point2(picked3d.X * drawingUnitMmInMm, picked3d.Y * drawingUnitMmInMm);
            }
            else
            {
                if (first.Status != PromptStatus.OK)
                {
                    return;
                }
                if (Math.Abs(first.Value.Z * drawingUnitMmInMm) > 0.01)
                {
                    throw new ArgumentException(Messages.fY());
                }

                using var preview = new Polyline();
                preview.SetDatabaseDefaults(doc.Database);
                var jig = new QuadrangleJig(
                    preview,
                    new Point3d(first.Value.X, first.Value.Y, 0),
                    drawingUnitMmInMm);
                // The loop keeps the jig running until four corners exist. An undo drops the last
                // point, and an invalid plane prints a message and retries. A failed point prints
                // the jig's error and keeps drawing, and only a cancelled drag leaves the command.
                while (!jig.Complete)
                {
                    var status = jig.RunDrag(doc.Editor);
                    if (jig.UndoRequested)
                    {
                        jig.UndoLastPoint();
                        continue;
                    }
                    if (jig.InvalidPlane)
                    {
                        doc.Editor.WriteMessage(Messages.fy());
                        continue;
                    }
                    if (status.Status != PromptStatus.OK)
                    {
                        return;
                    }
                    if (!jig.TryAddPoint())
                    {
                        doc.Editor.WriteMessage(Messages.ak() + jig.Error);
                    }
                }

                contour.AddRange(jig.PointsMm);
                // For a drawn contour the reference point is the first corner, so edges 0 and 3
                // both lie at distance zero. Because OrderBy is stable, edge 0 wins whenever
                // FromContour accepts it.
                pickedMm = contour[0];
                doc.Editor.WriteMessage(Messages.fZ());
            }

            var candidates = new List<(StirrupDistribution Distribution, double Distance)>();
            // Each of the four edges is tried as the reference side, and an edge whose profile
            // FromContour rejects with ArgumentException is simply left out.
            for (var i = 0; i < 4; i++)
            {
                try
                {
                    var taper = TrapezoidalProfile.FromContour(contour, i).Item1;
                    var selectedStart = contour[i];
                    var selectedEnd = contour[(i + 1) % 4];
                    var selectedDx = selectedEnd.X - selectedStart.X;
                    var selectedDy = selectedEnd.Y - selectedStart.Y;
                    // This projects the reference point onto the edge and clamps the result to the
                    // segment. For example, with edge (0,0)-(1000,0) and point (1500,200), the
                    // factor 1500*1000/1000000 = 1.5 clamps to 1, so the nearest point is (1000,0)
                    // at a distance of about 538.5.
                    var selectedFactor = Math.Clamp(
                        ((pickedMm.X - selectedStart.X) * selectedDx +
                         (pickedMm.Y - selectedStart.Y) * selectedDy) /
                        (selectedDx * selectedDx + selectedDy * selectedDy),
                        0,
                        1);
                    var selectedPoint = new Point2(
                        selectedStart.X + selectedDx * selectedFactor,
                        selectedStart.Y + selectedDy * selectedFactor);
                    candidates.Add((taper, pickedMm.DistanceTo(selectedPoint)));
                }
                catch (ArgumentException)
                {
                    continue;
                }
            }
            if (candidates.Count == 0)
            {
                throw new ArgumentException(Messages.fz());
            }

            // The nearest edge's distribution opens with no source handle, so it is treated as new
            // rather than tied to an existing curve.
            EditBarCurveDistribution(candidates.OrderBy(p => p.Distance).First().Distribution, null);
        }
        catch (System.Exception ex)
        {
            doc.Editor.WriteMessage(Messages.GA() + ex.Message);
        }
    }

    /// <summary>
    /// Returns true only after handing an existing tapered distribution to the editor. A block
    /// reference is first resolved to the bar curve polyline that owns it. Reading happens inside a
    /// transaction that is disposed before editing begins.
    /// </summary>
    private bool TryEditTaperedDistribution(ObjectId entityId)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
        {
            return false;
        }

        StirrupDistribution? taper = null;
        string? sourceHandle = null;
        using (var transaction = doc.Database.TransactionManager.StartTransaction())
        {
            if (transaction.GetObject(entityId, OpenMode.ForRead) is not Entity entity)
            {
                return false;
            }

            var candidate = entity is BlockReference ? BarDistributionOps.FindBarCurveOwner(entity, transaction) : entityId;
            if (candidate.IsNull || candidate.IsErased ||
                transaction.GetObject(candidate, OpenMode.ForRead) is not Polyline polyline ||
                !BarCurveStorage.HasDocument(polyline, transaction))
            {
                return false;
            }

            var record = BarCurveStorage.ReadDocument(polyline, transaction, false);
            // A stored distribution without a taper returns false, so the caller treats the entity
            // as an ordinary contour.
            if (record?.BarDistribution?.Taper is null)
            {
                return false;
            }

            taper = record.BarDistribution;
            // The polyline handle is passed as the source handle, where the new-contour path
            // passes null.
            sourceHandle = polyline.Handle.ToString();
        }

        EditBarCurveDistribution(taper, sourceHandle);
        return true;
    }
}
