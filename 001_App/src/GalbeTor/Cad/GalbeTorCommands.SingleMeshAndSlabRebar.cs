/*
 * Runs several GalbeTor drawing operations: placing one bar mark for a group of selected bar
 * instances, gathering typical rebar candidates from all layouts, placing a single reinforcement
 * mesh by dragging, editing a placed mesh, and starting slab rebar creation. Bar mark placement
 * reads the selection in one transaction, runs an interactive jig with no transaction open, then
 * writes the mark in a second transaction. Mesh placement and editing follow the same path: load
 * settings, get a request from SingleMeshForm, plan the layout with MeshAreaPlanner, and build the
 * block with MeshAreaStorage. They then apply layer settings, regulations and display style inside
 * one transaction before committing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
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
using GalbeTor.Database;
using GalbeTor.UI.Forms;
using GalbeTor.UI.Settings;

namespace GalbeTor.Cad;

/// <summary>AutoCAD session entry point for GalbeTor commands.</summary>
public sealed partial class GalbeTorCommands
{
    /// <summary>
    /// Places one sectioned bar mark for every selected instance of a single bar type. It throws
    /// ArgumentException for an empty or oversized selection, for entities that do not resolve to a
    /// bar, and for a mix of bar types.
    /// </summary>
    private static void PlaceSelectedBarDetail(Document document, IReadOnlyList<ObjectId> sourceIds)
    {
        // Duplicate ids are dropped first, so picking the same entity twice counts once toward the
        // 1000 limit.
        var selectedSourceIds = sourceIds.Distinct().ToArray();
        if (selectedSourceIds.Length is > 1000 or 0)
        {
            throw new ArgumentException(Messages.SectionScheduleSelectionSize());
        }
        var sourceId = ObjectId.Null;
        var settings = GalbeTorSettingsStore.Load();
        var drawingUnitMm = DocumentStartup.GetUnitFactor(document.Database, settings.LengthUnit);
        BarCurveDocument bar;
        Point3d[] selectedPoints;
        using (var transaction = document.Database.TransactionManager.StartTransaction())
        {
            // The first resolved id becomes sourceId, and every later entity must resolve to that
            // same id. For example, three instances of bar A pass, but A, A, B throws on B.
            foreach (var id in selectedSourceIds)
            {
                var candidate = BarSectionDrawing.ResolvePlacementId(
                    (Entity)transaction.GetObject(id, OpenMode.ForRead), transaction);
                if (candidate.IsNull)
                {
                    throw new ArgumentException(Messages.SectionScheduleSelectionInvalid());
                }
                if (!sourceId.IsNull && candidate != sourceId)
                {
                    throw new ArgumentException(Messages.SectionScheduleOneType());
                }
                sourceId = candidate;
            }
            // The bar data is read with the false flag as elsewhere here, and a missing document
            // becomes an ArgumentException instead of a null.
            bar = BarCurveStorage.ReadDocument(
                (Polyline)transaction.GetObject(sourceId, OpenMode.ForRead), transaction, false)
                ?? throw new ArgumentException(Messages.BarDataMissing());
            selectedPoints = MarkPlacement.CollectAnchorPoints(transaction, selectedSourceIds, sourceId);
        }
        // The empty check also protects the Average calls below, which throw on an empty sequence.
        if (selectedPoints.Length is > 10000 or 0)
        {
            throw new ArgumentException(Messages.SectionScheduleCloudTooLarge());
        }
        // The mark quantity becomes the number of anchor points, and both distributions are
        // cleared. The mark therefore describes the picked instances rather than the bar's stored
        // distribution.
        bar = bar with
        {
            Quantity = selectedPoints.Length,
            Distribution = null,
            BarDistribution = null,
            DrawingUnitMm = drawingUnitMm
        };
        // The section centre is the XY centroid of the anchor points with Z forced to 0. For
        // example, (0,0), (100,0) and (50,300) give (50,100,0).
        var sectionCenter = new Point3d(
            selectedPoints.Average(static point => point.X),
            selectedPoints.Average(static point => point.Y),
            0);
        // The helper line runs one unit along X from the centre. It is never added to the
        // database, and the using statement disposes it.
        using var directionHelper = new Line(sectionCenter, sectionCenter + Vector3d.XAxis);
        using var jig = new BarMarkPlacementJig(
            bar,
            directionHelper,
            sectionCenter,
            LayoutUnits.GetBarMarkStyle(
                settings,
                document.Database,
                document.Database.CurrentSpaceId,
                true,
                null,
                false),
            document.Database,
            selectedPoints);
        // A cancelled jig returns before the commit transaction starts, so nothing is written. The
        // read transaction was already disposed without a commit.
        if (!jig.RunJig(document.Editor)) return;
        using var commitTransaction = document.Database.TransactionManager.StartTransaction();
        // The mark goes into the current space using the jig's final position and text direction
        // point, the stored source bar and all selected instance ids.
        MarkPlacement.InsertSectionedMark(
            (BlockTableRecord)commitTransaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite),
            commitTransaction,
            sourceId,
            bar,
            selectedSourceIds,
            jig.Position,
            jig.TextDirectionPoint,
            drawingUnitMm);
        commitTransaction.Commit();
        document.Editor.Regen();
    }

    /// <summary>
    /// Scans every layout block that is not from an external reference, in model and paper space.
    /// It collects bars whose role equals the typical rebar role, then returns them sorted by mark,
    /// ignoring case, and then by diameter.
    /// </summary>
    private static List<(ObjectId SourceId, SectionBarChoice Choice)> CollectSectionBars(Autodesk.AutoCAD.DatabaseServices.Database database)
    {
        var result = new List<(ObjectId SourceId, SectionBarChoice Choice)>();
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            var table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId layoutId in table)
            {
                var layout = (BlockTableRecord)transaction.GetObject(layoutId, OpenMode.ForRead);
                if (!layout.IsLayout || layout.IsFromExternalReference) continue;
                foreach (ObjectId entityId in layout)
                {
                    // Block references carrying a beam view with CutIndex -1 are treated as
                    // containers, and the polylines in their block definition are the candidates.
                    if (!entityId.IsErased &&
                        transaction.GetObject(entityId, OpenMode.ForRead) is BlockReference reference &&
                        BeamViewStore.ReadView(reference, transaction) is { } view &&
                        view.CutIndex == -1)
                    {
                        foreach (ObjectId sourceId in ((BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead)))
                        {
                            // A definition shared by several references is scanned once per
                            // reference. The Any check keeps each source id in the result only
                            // once.
                            if (sourceId.IsErased ||
                                result.Any(item => item.SourceId == sourceId) ||
                                transaction.GetObject(sourceId, OpenMode.ForRead) is not Polyline sourcePoly ||
                                BarCurveStorage.ReadDocument(sourcePoly, transaction, false) is not { } bar ||
                                bar.ReinforcementRole != Messages.TypicalRebarRole()) continue;
                            var projection = BarSectionProjection.FromBar(bar);
                            var schedule = BarBendingSchedule.Build([bar])[0];
                            result.Add((sourceId, new(
                                sourcePoly.Handle.ToString(),
                                projection,
                                schedule)));
                        }
                        // An entity already handled as a beam view is not tested again as a
                        // standalone polyline.
                        continue;
                    }
                    // Standalone polylines qualify only if they carry bar data and have no
                    // distribution.
                    if (!entityId.IsErased &&
                        transaction.GetObject(entityId, OpenMode.ForRead) is Polyline poly &&
                        BarCurveStorage.HasDocument(poly, transaction) &&
                        !DistributionTools.HasDistribution(poly, transaction) &&
                        BarCurveStorage.ReadDocument(poly, transaction, false) is { } curve &&
                        curve.ReinforcementRole == Messages.TypicalRebarRole())
                    {
                        // The schedule is built from a copy with BarDistribution cleared, while
                        // the projection still uses the unchanged curve.
                        var choiceBar = curve with { BarDistribution = null };
                        var projection = BarSectionProjection.FromBar(curve);
                        var schedule = BarBendingSchedule.Build([choiceBar])[0];
                        result.Add((entityId, new(
                            poly.Handle.ToString(),
                            projection,
                            schedule)));
                    }
                }
            }
            return result
                .OrderBy(r => r.Choice.Projection.Mark, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.Choice.Projection.DiameterMm)
                .ToList();
        }
    }

    /// <summary>Creates a regular single mesh reinforcement layout by dragging.</summary>
    [CommandMethod("GALBETOR_SINGLEMESH")]
    public void SingleMesh()
    {
        if (!LicenseGuard.EnsureLicensed()) return;
        PlaceSingleMesh();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlaceSingleMesh()
    {
        // The licence is checked again here as well as in SingleMesh.
        if (!LicenseGuard.EnsureLicensed()) return;
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // With no active document the method returns without a message, because the catch block
        // below needs doc.Editor.
        if (doc is null) return;
        try
        {
            var settings = GalbeTorSettingsStore.Load();
            var drawingUnitMm = DocumentStartup.GetUnitFactor(doc.Database, settings.LengthUnit);
            var elements = CatalogueStore.RebuildCatalogue(doc.Database);
            // A null document and an angle of 0 open the dialog for a new mesh rather than an
            // edit.
            using var dialog = new SingleMeshForm(
                new MeshProductCatalog(MeshProductCatalog.ApplicationPath).Read(), elements, drawingUnitMm,
                null, 0);
            dialog.ConfigureElements(elements, () => PickElementCatalogue(doc.Database));
            // Cancelling the dialog or getting a null result returns before any transaction is
            // started.
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(IntPtr.Zero, dialog, false) != DialogResult.OK ||
                dialog.Result is not { } request)
                return;
            var product = request.Product;
            var layout = MeshAreaPlanner.Plan(request.Boundary, product, request.Options);

            using var transaction = doc.Database.TransactionManager.StartTransaction();
            var block = MeshAreaStorage.BuildMeshBlock(
                doc.Database, transaction, request, layout,
                LayoutUnits.GetMeshStyle(settings, doc.Database, doc.Database.CurrentSpaceId, transaction));
            // The block reference starts at the origin and is transformed into the current UCS.
            // The dialog angle is then added in radians, so 90 degrees adds π/2.
            using var reference = new BlockReference(Point3d.Origin, block);
            reference.SetDatabaseDefaults();
            reference.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
            reference.Rotation += dialog.PlacementAngle * Math.PI / 180.0;
            var jig = new BlockRotationJig(reference);
            // Phase 0 positions the block and phase 1 sets its direction. A rotate request turns
            // the block and drags again in the same phase.
            for (var phase = 0; phase < 2; phase++)
            {
                if (phase == 1)
                    jig.BeginDirectionPhase();
                while (true)
                {
                    var dragResult = doc.Editor.Drag(jig);
                    if (jig.RotateRequested)
                    {
                        jig.AdvanceRotation();
                        continue;
                    }
                    // In phase 1, accepting the current direction ends the loop even when the drag
                    // status is not OK.
                    if (phase == 1 && jig.AcceptCurrentDirection)
                        break;
                    // Any other non-OK drag status leaves the method, and the transaction is
                    // disposed without a commit.
                    if (dragResult.Status != PromptStatus.OK)
                        return;
                    if (phase != 1 || jig.HasDirection)
                        break;
                    // In phase 1, an OK drag without a direction prints a message and repeats the
                    // drag.
                    doc.Editor.WriteMessage(Messages.DirectionRequired());
                }
            }

            // The reference is added to the current space only after both jig phases finish. Layer
            // settings, regulations and display style are applied after it is in the database.
            var space = (BlockTableRecord)transaction.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
            space.AppendEntity(reference);
            transaction.AddNewlyCreatedDBObject(reference, true);
            MeshAreaStorage.ApplyLayerSettings(reference, transaction, settings);
            ApplyMeshRegulations(reference, transaction, request);
            MeshAreaStorage.SaveDisplayStyle(reference, transaction,
                LayoutUnits.GetMeshStyle(settings, doc.Database, doc.Database.CurrentSpaceId, transaction));
            transaction.Commit();
            doc.Editor.Regen();
            // The message reports the largest X and Y of the outer boundary divided by the unit
            // factor. For example, a maximum X of 6000 with a factor of 1000 prints 6 in the
            // resolved unit.
            doc.Editor.WriteMessage(
                Messages.MeshPlacedPrefix() + product.Designation + Messages.MeshPlacedSeparator() +
                (request.Boundary.Outer.Max(point => point.X) / drawingUnitMm).ToString(Messages.DimensionFormat()) +
                Messages.DimensionSeparator() +
                (request.Boundary.Outer.Max(point => point.Y) / drawingUnitMm).ToString(Messages.DimensionFormat()) +
                Messages.UnitSeparator + DocumentStartup.ResolveLengthUnit(doc.Database, settings.LengthUnit) +
                Messages.MessageEnd());
        }
        catch (System.Exception ex)
        {
            // Any exception is shown on the command line, and the open transaction is disposed
            // without a commit.
            doc.Editor.WriteMessage(Messages.SingleMeshFailed() + ex.Message);
        }
    }

    /// <summary>
    /// Edits an existing mesh block reference from its stored document. Unlike PlaceSingleMesh, it
    /// has no catch, so its ArgumentExceptions reach the caller.
    /// </summary>
    private static void EditPlacedMesh(ObjectId referenceId, MeshAreaDocument document)
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        double initialAngle;
        // The current rotation is read in a short transaction and passed to the dialog in degrees,
        // so π/2 becomes 90.
        using (var rotationTransaction = doc.Database.TransactionManager.StartTransaction())
            initialAngle = ((BlockReference)rotationTransaction.GetObject(referenceId, OpenMode.ForRead)).Rotation;
        using var dialog = new SingleMeshForm(
            new MeshProductCatalog(MeshProductCatalog.ApplicationPath).Read(),
            CatalogueStore.RebuildCatalogue(doc.Database), document.DrawingUnitMm,
            document, initialAngle * 180 / Math.PI);
        dialog.ConfigureElements(CatalogueStore.RebuildCatalogue(doc.Database), () => PickElementCatalogue(doc.Database));
        if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(IntPtr.Zero, dialog, false) != DialogResult.OK ||
            dialog.Result is not { } request)
            return;
        var layout = MeshAreaPlanner.Plan(request.Boundary, request.Product, request.Options);
        var settings = GalbeTorSettingsStore.Load();

        using var transaction = doc.Database.TransactionManager.StartTransaction();
        var reference = (BlockReference)transaction.GetObject(referenceId, OpenMode.ForRead);
        var layer = (LayerTableRecord)transaction.GetObject(reference.LayerId, OpenMode.ForRead);
        // A mesh on a locked layer is rejected before anything is opened for write.
        if (layer.IsLocked)
            throw new ArgumentException(Messages.MeshLayerLocked());
        var stored = MeshAreaStorage.LoadDocument(reference, transaction);
        // The stored document is compared with the given document after taking the given
        // ElementName. Any other difference, or a missing stored document, means the mesh has
        // changed since the edit began.
        if (stored is null || (stored with { ElementName = document.ElementName }).Serialize() != document.Serialize())
            throw new ArgumentException(Messages.MeshChanged());
        MeshAreaStorage.ValidateDrawingUnits(reference, transaction, document, document.DrawingUnitMm);
        reference.UpgradeOpen();
        // The rotation is replaced with the dialog angle rather than added to the existing one.
        reference.Rotation = dialog.PlacementAngle * Math.PI / 180.0;
        // A new block is built and assigned to the reference, and the mesh style is taken from the
        // reference's owner space instead of the current space.
        reference.BlockTableRecord = MeshAreaStorage.BuildMeshBlock(
            doc.Database, transaction, request, layout,
            LayoutUnits.GetMeshStyle(settings, doc.Database, reference.OwnerId, transaction));
        // Here regulations are applied before layer settings, the reverse of the order used in
        // PlaceSingleMesh.
        ApplyMeshRegulations(reference, transaction, request);
        MeshAreaStorage.ApplyLayerSettings(reference, transaction, settings);
        MeshAreaStorage.SaveDisplayStyle(reference, transaction,
            LayoutUnits.GetMeshStyle(settings, doc.Database, reference.OwnerId, transaction));
        transaction.Commit();
        doc.Editor.Regen();
    }

    [CommandMethod("GALBETOR_NEWSLABREBAR")]
    public void NewSlabRebar()
    {
        // Slab rebar creation is reached only after the licence check passes.
        if (!LicenseGuard.EnsureLicensed()) return;
        CreateSlabRebar();
    }
}
