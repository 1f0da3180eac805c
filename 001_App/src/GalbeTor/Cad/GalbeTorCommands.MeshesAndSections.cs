/*
 * Implements the AutoCAD commands that create, edit, optimize, schedule and split mesh areas, plus
 * the two multi-bar section commands that hand off to PlaceBarSection. Each public command checks
 * the licence and then calls a non-inlined private runner, which repeats the check. The runners
 * follow one pattern: read geometry or a stored MeshAreaDocument in a read transaction, close it,
 * show a modal form, and then build a mesh block with MeshAreaStorage in a separate write
 * transaction. Stored mesh data lives on the block reference, so edit, schedule and split all
 * reload it from there with LoadDocument and check it with ValidateDrawingUnits before use.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using App.BeamOutlines;
using App.BlockOverrules;
using GalbeTor.Core.Detailing;

namespace GalbeTor.Cad
{
    public sealed partial class GalbeTorCommands
    {
        /// <summary>
        /// Generates mesh area with holes. Select closed polyline, then optionally select hole polylines.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateMeshArea()
        {
            // The licence check comes before the active document is read, so an unlicensed call
            // returns without any prompt or message.
            if (!LicenseGuard.EnsureLicensed()) return;
            global::Autodesk.AutoCAD.ApplicationServices.Document? doc = global::Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;

            try
            {
                // The plane context gathers the unit factor and the boundary normal, and it is
                // passed by ref to every ProjectPolylineToPlane call so the outer boundary and all
                // openings are projected into the same plane.
                PlaneContext plane = default;
                // Any status other than OK for the boundary pick ends the command before the
                // settings are loaded or anything else is prompted.
                var boundarySelection = doc.Editor.GetEntity(global::Localization.Messages.Ew());
                if (boundarySelection.Status != global::Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
                global::GalbeTor.UI.Settings.GalbeTorSettings settings = global::GalbeTor.UI.Settings.GalbeTorSettingsStore.Load();
                // The unit factor serves twice: it scales the elevation tolerance for opening
                // blocks, and it is passed to the form as the drawing unit.
                plane.factor = DocumentStartup.GetUnitFactor(doc.Database, settings.LengthUnit);
                MeshBoundary boundary;
                global::Autodesk.AutoCAD.Geometry.Point3d origin;
                global::Autodesk.AutoCAD.EditorInput.PromptSelectionOptions openingOptions = new()
                {
                    MessageForAdding = global::Localization.Messages.EX(),
                    AllowDuplicates = false
                };
                // The filter matches on the DXF Start code, which is the entity type name, taken
                // from the message table; the user picks openings before any transaction is
                // opened.
                global::Autodesk.AutoCAD.EditorInput.PromptSelectionResult openingSelection = doc.Editor.GetSelection(
                    openingOptions,
                    new global::Autodesk.AutoCAD.EditorInput.SelectionFilter(new[]
                    {
                        new global::Autodesk.AutoCAD.DatabaseServices.TypedValue((int)global::Autodesk.AutoCAD.DatabaseServices.DxfCode.Start, global::Localization.Messages.Ex())
                    }));
                // Only Cancel aborts here. Any other non-OK status, such as an empty response,
                // goes on with the outer boundary alone, and marked opening blocks in the current
                // space are still collected below.
                if (openingSelection.Status == global::Autodesk.AutoCAD.EditorInput.PromptStatus.Cancel) return;

                using (global::Autodesk.AutoCAD.DatabaseServices.Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    LocalTransform localTransform = default;
                    global::Autodesk.AutoCAD.DatabaseServices.Polyline? outerPolyline = tr.GetObject(boundarySelection.ObjectId, global::Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as global::Autodesk.AutoCAD.DatabaseServices.Polyline;
                    // An entity that is not a polyline, or a polyline that is open, throws; the
                    // outer catch reports the error and the transaction is disposed without any
                    // change.
                    if (outerPolyline is null || !outerPolyline.Closed) throw new global::System.ArgumentException(global::Localization.Messages.EY());
                    plane.normal = outerPolyline.Normal;
                    // Vertex 0 of the outer polyline is both the origin of the local frame and,
                    // later, the insertion position of the new mesh reference.
                    origin = outerPolyline.GetPoint3dAt(0);
                    global::Autodesk.AutoCAD.Geometry.Matrix3d worldToPlane = global::Autodesk.AutoCAD.Geometry.Matrix3d.WorldToPlane(plane.normal);
                    // Only the Z of this plane-space origin is used: it is the plane's elevation,
                    // which opening blocks must match.
                    var normalizedOrigin = origin.TransformBy(worldToPlane);
                    // Matrix products apply right to left, so points are first shifted so that the
                    // origin lands on the world origin and then rotated into the plane; the
                    // boundary's first vertex maps to (0,0,0).
                    localTransform.toLocal = global::Autodesk.AutoCAD.Geometry.Matrix3d.WorldToPlane(plane.normal)
                        * global::Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(global::Autodesk.AutoCAD.Geometry.Point3d.Origin - origin);

                    // The boundary starts with the outer loop only; AddOpening returns a new
                    // boundary each time, and the result is reassigned so each opening builds on
                    // the previous one.
                    boundary = new()
                    {
                        Outer = ProjectPolylineToPlane(outerPolyline, ref plane, ref localTransform)
                    };

                    if (openingSelection.Status == global::Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
                    {
                        foreach (global::Autodesk.AutoCAD.DatabaseServices.ObjectId objectId in openingSelection.Value.GetObjectIds())
                        {
                            // If the user picked the outer polyline again in the opening
                            // selection, it is skipped so it does not become a hole in itself.
                            if (objectId == boundarySelection.ObjectId) continue;
                            using global::Autodesk.AutoCAD.DatabaseServices.Polyline openingPolyline = OpeningBlocks.ResolveBoundaryPolyline((global::Autodesk.AutoCAD.DatabaseServices.Entity)tr.GetObject(objectId, global::Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead), tr);
                            // Each explicitly selected entity is turned into a boundary polyline
                            // and projected with the same plane and transform, so hole coordinates
                            // share the outer loop's local frame.
                            boundary = MeshAreaPlanner.AddOpening(boundary, ProjectPolylineToPlane(openingPolyline, ref plane, ref localTransform));
                        }
                    }

                    // Opening blocks are also found by scanning the whole current space for block
                    // references that carry the opening mark, whether or not the user selected
                    // them.
                    global::Autodesk.AutoCAD.DatabaseServices.BlockTableRecord space = (global::Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, global::Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    foreach (global::Autodesk.AutoCAD.DatabaseServices.ObjectId entityId in space)
                    {
                        if (tr.GetObject(entityId, global::Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is global::Autodesk.AutoCAD.DatabaseServices.BlockReference blockReference &&
                            OpeningBlocks.HasOpeningMark(blockReference, tr))
                        {
                            using global::Autodesk.AutoCAD.DatabaseServices.Polyline blockPolyline = OpeningBlocks.ResolveBoundaryPolyline(blockReference, tr);
                            // The block is accepted when its normal is parallel to the plane
                            // normal in either direction. For example, a dot product of −1 gives
                            // |−1|−1 = 0 and is kept, while 0.99 gives a difference of 0.01 and is
                            // skipped.
                            if (Math.Abs(Math.Abs(blockPolyline.Normal.DotProduct(plane.normal)) - 1) > 1e-8) continue;
                            var blockPoint = blockPolyline.GetPoint3dAt(0);
                            blockPoint = blockPoint.TransformBy(worldToPlane);
                            // The elevation difference is scaled by the unit factor and compared
                            // with 0.01. For example, with factor 10 a Z gap of 0.002 becomes
                            // 0.02, and the block is skipped as lying on another level.
                            if (Math.Abs(blockPoint.Z - normalizedOrigin.Z) * plane.factor > 0.01) continue;
                            boundary = MeshAreaPlanner.AddOpening(boundary, ProjectPolylineToPlane(blockPolyline, ref plane, ref localTransform));
                        }
                    }
                }

                // The element catalogue is rebuilt from the drawing after the read transaction has
                // closed; ConfigureElements rebuilds it again and gets a callback so the form can
                // pick a catalogue on demand.
                ElementCatalogue elementCatalogue = CatalogueStore.RebuildCatalogue(doc.Database);
                using global::GalbeTor.UI.Forms.MeshAreaForm form = new(
                    new global::GalbeTor.Database.MeshProductCatalog(global::GalbeTor.Database.MeshProductCatalog.ApplicationPath).Read(),
                    boundary,
                    elementCatalogue,
                    DocumentStartup.ResolveLengthUnit(doc.Database, settings.LengthUnit),
                    plane.factor,
                    null,
                    false
                );
                form.ConfigureElements(CatalogueStore.RebuildCatalogue(doc.Database), () => PickElementCatalogue(doc.Database));
                // Nothing is written unless the dialog returns OK and supplies both a result
                // document and an accepted layout; otherwise the command returns silently.
                if (global::Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form) != DialogResult.OK || form.Result is null || form.AcceptedLayout is null) return;
                MeshAreaDocument document = form.Result;
                MeshLayout layout = form.AcceptedLayout;

                // Writing happens in its own transaction; if anything throws before Commit,
                // disposing the transaction rolls back the block definition and the reference
                // together.
                using (global::Autodesk.AutoCAD.DatabaseServices.Transaction placeTr = doc.Database.TransactionManager.StartTransaction())
                {
                    // The block definition is built from the accepted document and layout in
                    // plane-local coordinates, with the mesh display style worked out from the
                    // settings and the current space.
                    global::Autodesk.AutoCAD.DatabaseServices.ObjectId blockId = MeshAreaStorage.BuildMeshBlock(doc.Database, placeTr, document, layout, LayoutUnits.GetMeshStyle(settings, doc.Database, doc.Database.CurrentSpaceId, placeTr));
                    global::Autodesk.AutoCAD.DatabaseServices.BlockTableRecord space = (global::Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)placeTr.GetObject(doc.Database.CurrentSpaceId, global::Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                    using global::Autodesk.AutoCAD.DatabaseServices.BlockReference meshReference = new(global::Autodesk.AutoCAD.Geometry.Point3d.Origin, blockId);
                    // Database defaults are applied before the transform so that the later
                    // orientation and position are not overwritten.
                    meshReference.SetDatabaseDefaults();
                    // The block is drawn in local coordinates, so PlaneToWorld turns it back into
                    // the boundary's plane; Position is set afterwards because the transform would
                    // otherwise also move the insertion point, and together they undo toLocal.
                    meshReference.TransformBy(global::Autodesk.AutoCAD.Geometry.Matrix3d.PlaneToWorld(plane.normal));
                    meshReference.Position = origin;
                    space.AppendEntity(meshReference);
                    placeTr.AddNewlyCreatedDBObject(meshReference, true);
                    // Layer settings, regulation data and display style are applied only after the
                    // reference has been appended and registered with the transaction.
                    MeshAreaStorage.ApplyLayerSettings(meshReference, placeTr, settings);
                    ApplyMeshRegulations(meshReference, placeTr, document);
                    MeshAreaStorage.SaveDisplayStyle(meshReference, placeTr, LayoutUnits.GetMeshStyle(settings, doc.Database, doc.Database.CurrentSpaceId, placeTr));
                    placeTr.Commit();
                }

                doc.Editor.Regen();
                // The summary reports the number of panels and the number of stock sheets; when
                // the layout has no cutting plan, the panel count is shown in place of the sheet
                // count.
                doc.Editor.WriteMessage($"{(global::Localization.Messages.Ey())}{layout.Panels.Count}{(global::Localization.Messages.EZ())}{layout.CuttingPlan?.StockSheets ?? layout.Panels.Count}{(global::Localization.Messages.Ez())}");
            }
            catch (global::System.Exception ex)
            {
                // Every exception from the steps above, including the ArgumentExceptions thrown
                // for bad picks, ends up here as a command-line message instead of reaching
                // AutoCAD.
                doc.Editor.WriteMessage(global::Localization.Messages.eA() + ex.Message);
            }
        }

        [CommandMethod("GALBETOR_EDITMESH")]
        public void EditMeshArea()
        {
            if (!LicenseGuard.EnsureLicensed()) return;
            RunEditMeshArea();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RunEditMeshArea()
        {
            if (!LicenseGuard.EnsureLicensed()) return;
            // Passing false opens the full editing form for the picked mesh.
            EditBlockMeshArea(false);
        }

        [CommandMethod("GALBETOR_OPTIMIZEMESH")]
        public void OptimizeMeshArea()
        {
            if (!LicenseGuard.EnsureLicensed()) return;
            RunOptimizeMeshArea();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RunOptimizeMeshArea()
        {
            if (!LicenseGuard.EnsureLicensed()) return;
            // Passing true opens the same form in optimize-only mode; single-sheet meshes are
            // refused with a message.
            EditBlockMeshArea(true);
        }

        /// <summary>
        /// The default preselectedId is handed to PromptForEntity, so callers that already have a
        /// mesh reference can skip picking.
        /// </summary>
        private static void EditBlockMeshArea(bool optimizeOnly, global::Autodesk.AutoCAD.DatabaseServices.ObjectId preselectedId = default)
        {
            global::Autodesk.AutoCAD.ApplicationServices.Document? doc = global::Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;

            try
            {
                global::Autodesk.AutoCAD.DatabaseServices.ObjectId entityId = PromptForEntity(preselectedId, global::Localization.Messages.ea());
                // A null id from the prompt ends the command without a message.
                if (entityId.IsNull) return;

                MeshAreaDocument current;
                using (global::Autodesk.AutoCAD.DatabaseServices.Transaction readTr = doc.Database.TransactionManager.StartTransaction())
                {
                    global::Autodesk.AutoCAD.DatabaseServices.BlockReference? meshReference = readTr.GetObject(entityId, global::Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as global::Autodesk.AutoCAD.DatabaseServices.BlockReference;
                    // A picked entity that is not a block reference, or one with no stored mesh
                    // document, throws an ArgumentException that the catch below reports.
                    if (meshReference is null) throw new global::System.ArgumentException(global::Localization.Messages.eB());
                    current = MeshAreaStorage.LoadDocument(meshReference, readTr) ?? throw new global::System.ArgumentException(global::Localization.Messages.eb());
                    // The stored document is checked against the current length-unit factor before
                    // any dialog opens, so a mismatch stops the edit inside the read transaction.
                    MeshAreaStorage.ValidateDrawingUnits(meshReference, readTr, current, DocumentStartup.GetUnitFactor(doc.Database, global::GalbeTor.UI.Settings.GalbeTorSettingsStore.Load().LengthUnit));
                }

                // Single-sheet meshes never reach the area form: optimizing them only prints a
                // message, and editing them goes to EditPlacedMesh.
                if (current.Options.SingleSheet)
                {
                    if (optimizeOnly)
                    {
                        doc.Editor.WriteMessage(global::Localization.Messages.eC());
                    }
                    else
                    {
                        EditPlacedMesh(entityId, current);
                    }
                    return;
                }

                // The unit label comes from the unit stored with the mesh, not from the current
                // settings, using exact comparison: 1 selects aG, 10 selects aH, and any other
                // value, such as 1000, falls through to ag.
                string unitLabel = current.DrawingUnitMm == 1d
                    ? global::Localization.Messages.aG()
                    : current.DrawingUnitMm == 10d ? global::Localization.Messages.aH() : global::Localization.Messages.ag();
                using global::GalbeTor.UI.Forms.MeshAreaForm form = new(
                    new global::GalbeTor.Database.MeshProductCatalog(global::GalbeTor.Database.MeshProductCatalog.ApplicationPath).Read(),
                    current.Boundary,
                    CatalogueStore.RebuildCatalogue(doc.Database),
                    unitLabel,
                    current.DrawingUnitMm,
                    current,
                    optimizeOnly);
                form.ConfigureElements(CatalogueStore.RebuildCatalogue(doc.Database), () => PickElementCatalogue(doc.Database));
                // The acceptance rule is the same as for creation: OK plus a non-null result and
                // layout, otherwise return without changes.
                if (global::Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form) != DialogResult.OK || form.Result is null || form.AcceptedLayout is null) return;
                MeshAreaDocument document = form.Result;
                MeshLayout layout = form.AcceptedLayout;

                global::GalbeTor.UI.Settings.GalbeTorSettings settings = global::GalbeTor.UI.Settings.GalbeTorSettingsStore.Load();
                using (global::Autodesk.AutoCAD.DatabaseServices.Transaction writeTr = doc.Database.TransactionManager.StartTransaction())
                {
                    // The existing reference is kept and only its block definition is replaced, so
                    // its position, orientation and identity stay the same for other objects.
                    global::Autodesk.AutoCAD.DatabaseServices.BlockReference meshReference = (global::Autodesk.AutoCAD.DatabaseServices.BlockReference)writeTr.GetObject(entityId, global::Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                    meshReference.BlockTableRecord = MeshAreaStorage.BuildMeshBlock(doc.Database, writeTr, document, layout, LayoutUnits.GetMeshStyle(settings, doc.Database, doc.Database.CurrentSpaceId, writeTr));
                    ApplyMeshRegulations(meshReference, writeTr, document);
                    MeshAreaStorage.SaveDisplayStyle(meshReference, writeTr, LayoutUnits.GetMeshStyle(settings, doc.Database, doc.Database.CurrentSpaceId, writeTr));
                    MeshAreaStorage.ApplyLayerSettings(meshReference, writeTr, settings);
                    writeTr.Commit();
                }
                doc.Editor.Regen();
            }
            catch (global::System.Exception ex)
            {
                // Exceptions from loading, validating or rebuilding are reported here, and the
                // uncommitted write transaction leaves the drawing unchanged.
                doc.Editor.WriteMessage(global::Localization.Messages.ec() + ex.Message);
            }
        }

        [CommandMethod("GALBETOR_MESHSCHEDULE")]
        public void MeshSchedule()
        {
            if (!LicenseGuard.EnsureLicensed()) return;
            RunMeshSchedule();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RunMeshSchedule()
        {
            if (!LicenseGuard.EnsureLicensed()) return;
            // The schedule view is opened through ShowReinforcementSchedules, with a message-table
            // string as its argument.
            ShowReinforcementSchedules(global::Localization.Messages.bO());
        }

        /// <summary>
        /// Collects one schedule row for each mesh reference in the given block table record, or in
        /// the current space when containerId is null.
        /// </summary>
        private static IReadOnlyList<MeshScheduleRow> BuildMeshSchedule(
            global::Autodesk.AutoCAD.ApplicationServices.Document doc,
            global::Autodesk.AutoCAD.DatabaseServices.ObjectId? containerId = null)
        {
            List<MeshScheduleRow> rows = new();
            // Failures are collected rather than thrown at once, so every mesh is tried and all
            // problems are reported together.
            List<string> failures = new();
            ElementCatalogue elementCatalogue = CatalogueStore.RebuildCatalogue(doc.Database);
            using global::Autodesk.AutoCAD.DatabaseServices.Transaction tr = doc.Database.TransactionManager.StartTransaction();
            global::Autodesk.AutoCAD.DatabaseServices.BlockTableRecord container = (global::Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(
                containerId ?? doc.Database.CurrentSpaceId,
                global::Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            double drawingUnit = DocumentStartup.GetUnitFactor(doc.Database, global::GalbeTor.UI.Settings.GalbeTorSettingsStore.Load().LengthUnit);
            foreach (global::Autodesk.AutoCAD.DatabaseServices.ObjectId entityId in container)
            {
                // Erased ids are still listed by the container's enumerator, so they are skipped
                // before GetObject.
                if (entityId.IsErased) continue;
                // Only block references that carry the mesh extension are scheduled; every other
                // entity is ignored without a failure.
                if (tr.GetObject(entityId, global::Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is not global::Autodesk.AutoCAD.DatabaseServices.BlockReference meshReference ||
                    !MeshAreaStorage.HasMeshExtension(meshReference, tr)) continue;
                try
                {
                    MeshAreaDocument document = MeshAreaStorage.LoadDocument(meshReference, tr);
                    MeshAreaStorage.ValidateDrawingUnits(meshReference, tr, document, drawingUnit);
                    // Each row comes from a new plan built from the stored boundary, product and
                    // options, then totalled against the element catalogue for the mesh's element
                    // id; the handle string identifies the row.
                    rows.Add(ElementSpecification.Total(
                        MeshScheduleRow.From(
                            meshReference.Handle.ToString(),
                            document,
                            MeshAreaPlanner.Plan(document.Boundary, document.Product, document.Options, default)),
                        elementCatalogue,
                        document.ElementId));
                }
                catch (global::System.Exception ex)
                {
                    // The failure text names the offending reference by its handle, followed by
                    // the exception message.
                    failures.Add($"{(global::Localization.Messages.eD())}{meshReference.Handle}{(global::Localization.Messages.Bs())}{ex.Message}");
                }
            }
            // A single failure rejects the whole schedule. For example, with five meshes of which
            // one fails, the exception lists that one and none of the four good rows are returned.
            if (failures.Count > 0) throw new global::System.ArgumentException(global::Localization.Messages.ed() + string.Join(global::Localization.Messages.ak(), failures));
            return rows;
        }

        [CommandMethod("GALBETOR_SPLITMESH")]
        public void SplitMeshArea()
        {
            if (!LicenseGuard.EnsureLicensed()) return;
            RunSplitMeshArea();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RunSplitMeshArea()
        {
            // The context holds the loaded model and the reference's block transform;
            // ToModelPoint2 reads it by ref to turn picked points into model coordinates.
            MeshAreaContext context = default;
            if (!LicenseGuard.EnsureLicensed()) return;
            global::Autodesk.AutoCAD.ApplicationServices.Document? doc = global::Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;

            try
            {
                global::Autodesk.AutoCAD.EditorInput.PromptEntityResult selection = doc.Editor.GetEntity(global::Localization.Messages.eE());
                if (selection.Status != global::Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
                global::Autodesk.AutoCAD.DatabaseServices.ObjectId ownerId;
                global::GalbeTor.UI.Settings.GalbeTorSettings settings = global::GalbeTor.UI.Settings.GalbeTorSettingsStore.Load();
                using (global::Autodesk.AutoCAD.DatabaseServices.Transaction readTr = doc.Database.TransactionManager.StartTransaction())
                {
                    global::Autodesk.AutoCAD.DatabaseServices.BlockReference? meshReference = readTr.GetObject(selection.ObjectId, global::Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as global::Autodesk.AutoCAD.DatabaseServices.BlockReference;
                    // The stored document is assigned inside the condition, so a non-block entity
                    // and a block with no mesh data both raise the same error.
                    if (meshReference is null || (context.model = MeshAreaStorage.LoadDocument(meshReference, readTr)) is null)
                    {
                        throw new global::System.ArgumentException(global::Localization.Messages.ee());
                    }
                    // Single-sheet meshes cannot be split and are refused before any point is
                    // requested.
                    if (context.model.Options.SingleSheet)
                    {
                        throw new global::System.ArgumentException(global::Localization.Messages.eF());
                    }
                    // A reference on a locked layer is refused up front, because the split ends by
                    // erasing it.
                    if (((global::Autodesk.AutoCAD.DatabaseServices.LayerTableRecord)readTr.GetObject(meshReference.LayerId, global::Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)).IsLocked)
                    {
                        throw new global::System.ArgumentException(global::Localization.Messages.ef());
                    }
                    MeshAreaStorage.ValidateDrawingUnits(meshReference, readTr, context.model, DocumentStartup.GetUnitFactor(doc.Database, settings.LengthUnit));
                    // The block transform is captured so picked points can be mapped into block
                    // space, and so both halves can later be placed exactly where the original
                    // was.
                    context.transform = meshReference.BlockTransform;
                    // Keeping the owner id lets the halves go into the same block table record as
                    // the original, which need not be the current space.
                    ownerId = meshReference.OwnerId;
                }

                // Two picked points define the split line; the second prompt rubber-bands from the
                // first, and cancelling either one ends the command.
                global::Autodesk.AutoCAD.EditorInput.PromptPointResult firstPoint = doc.Editor.GetPoint(global::Localization.Messages.eG());
                if (firstPoint.Status != global::Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
                global::Autodesk.AutoCAD.EditorInput.PromptPointOptions secondOptions = new(global::Localization.Messages.eg())
                {
                    BasePoint = firstPoint.Value,
                    UseBasePoint = true
                };
                global::Autodesk.AutoCAD.EditorInput.PromptPointResult secondPoint = doc.Editor.GetPoint(secondOptions);
                if (secondPoint.Status != global::Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;

                using global::GalbeTor.UI.Forms.MeshSplitForm form = new(
                    context.model,
                    ToModelPoint2(firstPoint.Value, ref context),
                    ToModelPoint2(secondPoint.Value, ref context));
                // The split form must return OK and a non-null pair of halves, which are unpacked
                // as the halves tuple.
                if (global::Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form) != DialogResult.OK || form.Result is not { } halves) return;

                using (global::Autodesk.AutoCAD.DatabaseServices.Transaction writeTr = doc.Database.TransactionManager.StartTransaction())
                {
                    global::Autodesk.AutoCAD.DatabaseServices.BlockReference original = (global::Autodesk.AutoCAD.DatabaseServices.BlockReference)writeTr.GetObject(selection.ObjectId, global::Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                    global::Autodesk.AutoCAD.DatabaseServices.BlockTableRecord owner = (global::Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)writeTr.GetObject(ownerId, global::Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                    // Each half is checked by RegulationAuthority.RequireMesh before its block is
                    // built; a throw there abandons the transaction, so no half is added and the
                    // original stays.
                    foreach (MeshAreaDocument part in new[] { halves.Item1, halves.Item2 })
                    {
                        RegulationAuthority.RequireMesh(part);
                        // Each half gets a new layout planned from its own boundary, product and
                        // options with the default for the last argument.
                        MeshLayout layout = MeshAreaPlanner.Plan(part.Boundary, part.Product, part.Options, default);
                        global::Autodesk.AutoCAD.DatabaseServices.ObjectId blockId = MeshAreaStorage.BuildMeshBlock(doc.Database, writeTr, part, layout, LayoutUnits.GetMeshStyle(settings, doc.Database, ownerId, writeTr));
                        using global::Autodesk.AutoCAD.DatabaseServices.BlockReference partReference = new(global::Autodesk.AutoCAD.Geometry.Point3d.Origin, blockId);
                        partReference.SetDatabaseDefaults();
                        // Copying the original's entity properties first keeps its look; the layer
                        // settings applied after appending can still change the layer.
                        partReference.SetPropertiesFrom(original);
                        // Both halves reuse the original's block transform, so their local
                        // geometry lines up with the mesh they replace.
                        partReference.TransformBy(context.transform);
                        owner.AppendEntity(partReference);
                        writeTr.AddNewlyCreatedDBObject(partReference, true);
                        MeshAreaStorage.ApplyLayerSettings(partReference, writeTr, settings);
                        ApplyMeshRegulations(partReference, writeTr, part);
                        MeshAreaStorage.SaveDisplayStyle(partReference, writeTr, LayoutUnits.GetMeshStyle(settings, doc.Database, ownerId, writeTr));
                    }
                    // The original is erased only after both halves have been appended, inside the
                    // same transaction, so the commit applies the replacement as one change.
                    original.Erase();
                    writeTr.Commit();
                }
                doc.Editor.Regen();
                doc.Editor.WriteMessage(global::Localization.Messages.eH());
            }
            catch (global::System.Exception ex)
            {
                doc.Editor.WriteMessage(global::Localization.Messages.eh() + ex.Message);
            }
        }

        [CommandMethod("GALBETOR_MULTIBARSECTIONS")]
        public void MultiBarSections()
        {
            if (!LicenseGuard.EnsureLicensed()) return;
            RunMultiBarSections();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RunMultiBarSections()
        {
            if (!LicenseGuard.EnsureLicensed()) return;
            // False starts a new section placement, with the second argument passed as its
            // default.
            PlaceBarSection(false, default);
        }

        [CommandMethod("GALBETOR_EDITMULTIBARSECTIONS")]
        public void EditMultiBarSections()
        {
            if (!LicenseGuard.EnsureLicensed()) return;
            RunEditMultiBarSections();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RunEditMultiBarSections()
        {
            if (!LicenseGuard.EnsureLicensed()) return;
            // True starts editing of existing sections, with the second argument passed as its
            // default.
            PlaceBarSection(true, default);
        }
    }
}
