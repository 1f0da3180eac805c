/*
 * Provides the AutoCAD commands that place bar sections, draw standard bar shapes, refresh
 * schedules and insert reinforcement schedules. Each public command checks the license, then calls
 * a non-inlined Core method that checks it again and does the work. Section placement collects
 * candidate bars and shows a selection form. When following stirrups, it also validates a host
 * stirrup and its guides. It then loops over a drag jig, inserting one section per pick in its own
 * transaction until the user cancels. The schedule commands build bar rows and mesh rows, show a
 * form, and insert each requested schedule block at a picked point.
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
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.UI.Forms;

namespace GalbeTor.Cad;
using Database = Autodesk.AutoCAD.DatabaseServices.Database;

public sealed partial class GalbeTorCommands
{
    /// <summary>
    /// Lists every polyline in the layouts that carries a bar document.
    /// </summary>
    private static List<(Polyline Line, BarCurveDocument Document)> CollectBarPolylines(Database database, Transaction transaction)
    {
        // Entries come in block-table order, then in entity order within each layout; the list is
        // empty when no layout holds a polyline with a document.
        List<(Polyline Line, BarCurveDocument Document)> bends = [];
        BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId blockId in blockTable)
        {
            BlockTableRecord block = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead);
            // Only layout blocks are scanned; block definitions and blocks from external
            // references are skipped, so polylines nested inside block definitions are never
            // listed.
            if (!block.IsLayout || block.IsFromExternalReference)
                continue;
            foreach (ObjectId entityId in block)
            {
                // Erased ids are skipped before opening, and HasDocument is tested first, so
                // ReadDocument only runs on polylines that carry a document.
                if (entityId.IsErased || transaction.GetObject(entityId, OpenMode.ForRead) is not Polyline line || !BarCurveStorage.HasDocument(line, transaction))
                    continue;
                BarCurveDocument? document = BarCurveStorage.ReadDocument(line, transaction, false);
                // A null read result is dropped, so every returned pair holds a non-null document.
                if (document is not null)
                    bends.Add((line, document));
            }
        }
        return bends;
    }

    /// <summary>
    /// Climbs from a selected entity up to the bar polyline that carries it.
    /// The walk stays purely topological and rejects invalid loops between entities.
    /// </summary>
    internal static ObjectId ResolveHostId(ObjectId selectedId, Transaction transaction)
    {
        // The visited set ends the walk on a repeated id, because Add returns false and the loop
        // then falls through to ObjectId.Null.
        HashSet<ObjectId> visited = [];
        ObjectId currentId = selectedId;
        // The id is added before the count test, so at most 10 entities are examined: the 11th
        // distinct id raises Count to 11, the loop exits, and Null is returned.
        while (!currentId.IsNull && currentId.IsValid && !currentId.IsErased && visited.Add(currentId) && visited.Count <= 10)
        {
            // An id that opens to something other than an Entity ends the walk with Null.
            if (transaction.GetObject(currentId, OpenMode.ForRead) is not Entity entity)
                return ObjectId.Null;
            // A bar polyline is the answer unless FindDistributionId returns a distribution for
            // it. In that case the walk continues from that distribution.
            if (entity is Polyline line && BarCurveStorage.HasDocument(line, transaction))
            {
                ObjectId parentBend = DistributionTools.FindDistributionId(line, transaction);
                if (parentBend.IsNull)
                    return currentId;
                currentId = parentBend;
                continue;
            }
            // The owner lookups run in a fixed order, and the first non-null id wins. The circle,
            // polyline and scaled block reference lookups only apply to those entity types.
            ObjectId barId = BeamOutlineHelper.GetLinkedId(entity, transaction, Localization.Messages.SectionBarLinkKey());
            if (barId.IsNull)
                barId = BarDistributionOps.FindBarCurveOwner(entity, transaction);
            if (barId.IsNull)
                barId = StirrupDistributor.FindOwnerObject(entity, transaction);
            if (barId.IsNull)
                barId = BarSectionDrawing.ResolvePlacementId(entity, transaction);
            if (barId.IsNull && entity is Circle sectionCircle)
                barId = SectionBarSynchronizer.FindOwnerId(sectionCircle, transaction);
            if (barId.IsNull && entity is Polyline barLine)
                barId = BeamOutlineHelper.GetOwnerId(barLine, transaction);
            if (barId.IsNull && entity is BlockReference blockReference && DetailScaleHelper.HasScaleRecord(blockReference, transaction))
                barId = DetailScaleHelper.FindDetailOwner(blockReference, transaction);
            // If every lookup returned Null, currentId becomes Null, the loop condition fails, and
            // the method returns Null.
            currentId = barId;
        }
        return ObjectId.Null;
    }

    [CommandMethod("GALBETOR_BARSECTION")]
    public void BarSection()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        BarSectionCore();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    // Domain dependencies are resolved at run time only when the feature is actually used.
    private void BarSectionCore()
    {
        // The license is checked again here, so a failed check at either level stops the command
        // before any dialog opens.
        if (!LicenseGuard.EnsureLicensed())
            return;
        PlaceSectionBars(followStirrupBars: false);
    }

    [CommandMethod("GALBETOR_STIRRUPBARS")]
    public void StirrupBars()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        StirrupBarsCore();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    // Domain dependencies are resolved at run time only when the feature is actually used.
    private void StirrupBarsCore()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        PlaceSectionBars(followStirrupBars: true);
    }

    /// <summary>
    /// Places successive sections of the chosen bar, optionally attached to a host stirrup.
    /// </summary>
    private void PlaceSectionBars(bool followStirrupBars)
    {
        // The target is passed by ref to ShowGuidesDialog, which works on this same document
        // holder.
        DocumentTarget target = default;
        target.doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (target.doc is null)
            return;

        try
        {
            var session = new SectionSession();
            // Each entry pairs a bar id (Item1) with its section data (Item2). An empty result
            // ends the command with a message.
            var availableSections = CollectSectionBars(target.doc.Database);
            if (availableSections.Count == 0)
            {
                target.doc.Editor.WriteMessage(Localization.Messages.NoBarForSection());
                return;
            }
            // The form only receives the Item2 values; the user's choice is matched back to an id
            // through session.MatchesSelectedBar.
            session.dialog = new SingleBarSectionForm(availableSections.Select(section => section.Item2).ToArray());
            using (session.dialog)
            {
                if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(session.dialog) != System.Windows.Forms.DialogResult.OK)
                    return;
                var selectedSection = availableSections.FirstOrDefault(session.MatchesSelectedBar);
                // When nothing matches, FirstOrDefault yields a default tuple whose Item1 is
                // ObjectId.Null, so the command ends silently.
                if (selectedSection.Item1.IsNull)
                    return;

                ObjectId selectedBarId = selectedSection.Item1;
                // The session state is reset for this run. factor starts as the projection's
                // DrawingUnitMm and is replaced by the host's value when a stirrup is followed.
                session.hostId = ObjectId.Null;
                session.projection = selectedSection.Item2.Projection;
                session.host = null;
                session.settings = null;
                session.guidePoints = new List<Point3d>();
                session.placed = new List<Point3d>();
                session.factor = session.projection.DrawingUnitMm;
                if (followStirrupBars)
                {
                    PromptEntityResult selection = target.doc.Editor.GetEntity(Localization.Messages.PromptSelectStirrup());
                    if (selection.Status != PromptStatus.OK)
                        return;
                    using (Transaction transaction = target.doc.Database.TransactionManager.StartTransaction())
                    {
                        // A pick that is not a polyline, or whose document is not a stirrup with a
                        // rectangular, polygonal or custom shape, throws ArgumentException. The
                        // outer catch reports it.
                        Polyline? barLine = transaction.GetObject(selection.ObjectId, OpenMode.ForRead) as Polyline;
                        if (barLine is null)
                            throw new ArgumentException(Localization.Messages.InvalidStirrup());
                        BarCurveDocument? selectedDocument = BarCurveStorage.ReadDocument(barLine, transaction, true);
                        bool isStirrupHost = selectedDocument is not null
                            && selectedDocument.ReinforcementRole == Localization.Messages.StirrupRole()
                            && selectedDocument.StirrupShape is { } stirrupShape
                            && (stirrupShape.Shape == Localization.Messages.RectangularShape()
                                || stirrupShape.Shape == Localization.Messages.PolygonalShape()
                                || stirrupShape.Shape == Localization.Messages.CustomShape());
                        if (!isStirrupHost)
                            throw new ArgumentException(Localization.Messages.InvalidStirrup());
                        session.host = selectedDocument;
                        session.hostId = selection.ObjectId;
                        session.factor = selectedDocument!.DrawingUnitMm;
                        // The guides are loaded from the host inside the same transaction.
                        // Cancelling the guides dialog that follows ends the command before any
                        // section is placed.
                        session.settings = GuideStorage.LoadGuides(barLine, transaction);
                    }
                    if (!session.ShowGuidesDialog(ref target))
                        return;
                }

                target.doc.Editor.WriteMessage($"{Localization.Messages.PlacingSectionsPrefix()}{session.projection.Mark}{Localization.Messages.PlacingSectionsDiameter()}{session.projection.DiameterMm.ToString(Localization.Messages.DiameterFormat())}{Localization.Messages.PlacingSectionsSuffix()}");
                int count = 0;
                var placedSectionIds = new List<ObjectId>();
                // Each pass builds a fresh jig circle. A non-OK drag ends the loop, and an
                // EditGuides request reopens the guides dialog and restarts the pass without
                // placing anything.
                while (true)
                {
                    // The radius is diameter / (2 × factor); for example, a 12 mm bar with factor
                    // 10 gives 12 / 20 = 0.6 drawing units.
                    using var jigCircle = new Circle(Point3d.Origin, Vector3d.ZAxis, session.projection.DiameterMm / (2.0 * session.factor));
                    jigCircle.SetDatabaseDefaults();
                    // The section takes on the properties of the chosen bar.
                    using (Transaction prototypeTransaction = target.doc.Database.TransactionManager.StartTransaction())
                        jigCircle.SetPropertiesFrom((Entity)prototypeTransaction.GetObject(selectedBarId, OpenMode.ForRead));
                    // Only guide points accepted by session.IsUnplaced are offered to the jig.
                    // Recording each placed center below therefore changes what the next pass
                    // offers.
                    Point3d[] orientationGuides = session.guidePoints.Where(session.IsUnplaced).ToArray();
                    using ViewTableRecord view = target.doc.Editor.GetCurrentView();
                    // When VIEWSIZE is not a Point2d, 800 is used as the screen height.
                    double screenHeight = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("VIEWSIZE") is Point2d viewSize ? viewSize.Y : 800.0;
                    // The snap tolerance is view height / max(1, screen height) × 4; for example,
                    // a view height of 400 against 800 gives 2.0 drawing units. The Max keeps the
                    // divisor at least 1.
                    using var jig = new CircleSnapJig(
                        jigCircle,
                        target.doc.Editor,
                        orientationGuides,
                        view.Height / Math.Max(1.0, screenHeight) * 4.0,
                        session.host is not null);
                    PromptResult result = target.doc.Editor.Drag(jig);
                    if (jig.EditGuides)
                    {
                        session.ShowGuidesDialog(ref target);
                        continue;
                    }
                    if (result.Status != PromptStatus.OK)
                        break;

                    Point3d center = jigCircle.Center;
                    // A center with a Z offset beyond 1e-7 throws, which stops the whole loop
                    // through the outer catch. Sections already committed stay in the drawing.
                    if (Math.Abs(center.Z) > 1e-7)
                        throw new ArgumentException(Localization.Messages.SectionNotPlanar());
                    using (Transaction transaction = target.doc.Database.TransactionManager.StartTransaction())
                    {
                        // The bar and its document are read again in each transaction, so every
                        // section is built from the bar's current document. A missing document
                        // throws.
                        Polyline line = (Polyline)transaction.GetObject(selectedBarId, OpenMode.ForRead);
                        BarCurveDocument section = BarCurveStorage.ReadDocument(line, transaction, true) ?? throw new ArgumentException(Localization.Messages.SourceBarMissing());
                        BlockTableRecord currentSpace = (BlockTableRecord)transaction.GetObject(target.doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                        // The host factor is passed only when a stirrup host is set; otherwise
                        // InsertBarSection receives null.
                        double? hostFactor = session.host is not null ? session.factor : null;
                        placedSectionIds.Add(BarSectionDrawing.InsertBarSectionAt(currentSpace, transaction, line, BarSectionProjection.FromBar(section), jigCircle.Center, hostFactor));
                        // Each section is committed on its own, so a later failure or cancel keeps
                        // the earlier ones. The center is recorded only after the commit.
                        transaction.Commit();
                        session.placed.Add(jigCircle.Center);
                        count++;
                        target.doc.Editor.Regen();
                    }
                }

                target.doc.Editor.WriteMessage($"{Localization.Messages.SectionPlacementSummaryPrefix()}{count}{Localization.Messages.SectionPlacementSummarySuffix()}");
                // Section details are added only when at least one section was placed and the
                // stored settings enable section marks.
                if (placedSectionIds.Count > 0 && GalbeTor.UI.Settings.GalbeTorSettingsStore.Load().ShowSectionMarks)
                    PlaceSelectedBarDetail(target.doc, placedSectionIds);
            }
        }
        catch (System.Exception exception)
        {
            target.doc.Editor.WriteMessage(Localization.Messages.SectionPlacementFailure() + exception.Message);
        }
    }

    [CommandMethod("GALBETOR_BARSHAPES")]
    public void BarShapes()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        BarShapesCore();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    // Domain dependencies are resolved at run time only when the feature is actually used.
    private void BarShapesCore()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        Document? document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null)
            return;

        try
        {
            GalbeTor.UI.Settings.GalbeTorSettings settings = GalbeTor.UI.Settings.GalbeTorSettingsStore.Load();
            // The form starts from the next free mark in the database.
            using var dialog = new GalbeTor.UI.Forms.BarShapesForm(NextFreeMark(document.Database));
            // The catalogue is rebuilt from the database for the form, and the callback lets the
            // form pick an element catalogue later.
            dialog.ConfigureElements(CatalogueStore.RebuildCatalogue(document.Database), () => PickElementCatalogue(document.Database));
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dialog) != System.Windows.Forms.DialogResult.OK)
                return;

            // The with expression copies the accepted document, replacing only DrawingUnitMm with
            // the unit factor for the configured length unit.
            BarCurveDocument standard = dialog.AcceptedDocument with
            {
                DrawingUnitMm = DocumentStartup.GetUnitFactor(document.Database, settings.LengthUnit)
            };
            using Polyline shape = PolylineConverter.CreatePolyline(standard);
            shape.SetDatabaseDefaults();
            ApplyBarStyle(shape, settings, false, Localization.Messages.FunctionalLayer());
            var cursor = new PositionDrawJig(shape, standard.DrawingUnitMm);

            if (document.Editor.Drag(cursor).Status != PromptStatus.OK)
                return;
            // The picked position is converted from drawing units to millimetres before the
            // segments are moved; for example, point (100, 50) with factor 10 becomes (1000, 500).
            // The last argument passed to Transform is 0.0.
            standard = standard with
            {
                Segments = GalbeTor.Core.Detailing.StirrupShapeFactory.Transform(standard.Segments, new GalbeTor.Geometry.Point2(cursor.Position.X * standard.DrawingUnitMm, cursor.Position.Y * standard.DrawingUnitMm), 0.0)
            };
            // Validation runs after the move and before PlaceBar, so an invalid shape is reported
            // by the catch and nothing is placed.
            standard.Validate();
            PlaceBar(document.Database, document.Editor, standard, settings, default);
        }
        catch (System.Exception exception)
        {
            document.Editor.WriteMessage(Localization.Messages.StandardShapeFailure() + exception.Message);
        }
    }

    [CommandMethod("GALBETOR_REFRESH_SCHEDULES")]
    public void RefreshSchedules()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        RefreshScheduleCore();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    // Domain dependencies are resolved at run time only when the feature is actually used.
    private void RefreshScheduleCore()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        Document? document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // The update is queued for the active document rather than run inside this command;
        // without an active document nothing happens.
        if (document is not null)
            DocumentScheduleSync.QueueDocumentUpdate(document);
    }

    [CommandMethod("GALBETOR_BBS")]
    public void BarBendingSchedulePreview()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        BarBendingScheduleCore();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    // Domain dependencies are resolved at run time only when the feature is actually used.
    private void BarBendingScheduleCore()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        ShowReinforcementSchedules(Localization.Messages.BarBendingScheduleMode());
    }

    [CommandMethod("GALBETOR_BOM")]
    public void BillOfMaterial()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        BillOfMaterialCore();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    // Domain dependencies are resolved at run time only when the feature is actually used.
    private void BillOfMaterialCore()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        ShowReinforcementSchedules(Localization.Messages.BillOfMaterialMode());
    }

    [CommandMethod("GALBETOR_SHAPECUTLIST")]
    public void RebarShapeCutList()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        RebarShapeCutListCore();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    // Domain dependencies are resolved at run time only when the feature is actually used.
    private void RebarShapeCutListCore()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        ShowReinforcementSchedules(Localization.Messages.ShapeCutListMode());
    }

    [CommandMethod("GALBETOR_DETAILS")]
    public void ReinforcementDetails()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        ReinforcementDetailsCore();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    // Domain dependencies are resolved at run time only when the feature is actually used.
    private void ReinforcementDetailsCore()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        ShowReinforcementSchedules(Localization.Messages.ReinforcementDetailsMode());
    }

    [CommandMethod("GALBETOR_MESHRECAP")]
    public void MeshMaterialRecap()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        MeshMaterialRecapCore();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    // Domain dependencies are resolved at run time only when the feature is actually used.
    private void MeshMaterialRecapCore()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        ShowReinforcementSchedules(Localization.Messages.MeshMaterialRecapMode());
    }

    private static void ShowReinforcementSchedules(string requestedSchedule)
    {
        Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null)
            return;

        try
        {
            // Both row lists start empty, so the form still opens when one build fails. Each build
            // has its own try, so a bar error does not hide the mesh rows and a mesh error does
            // not hide the bar rows.
            IReadOnlyList<BarBendingScheduleRow> barRows = Array.Empty<BarBendingScheduleRow>();
            IReadOnlyList<MeshScheduleRow> meshRows = Array.Empty<MeshScheduleRow>();
            string? barError = null;
            string? meshError = null;
            try
            {
                ElementCatalogue catalogue = CatalogueStore.RebuildCatalogue(document.Database);
                // Bar curves are scheduled and consolidated, and each row is totalled against the
                // catalogue. Spiral block rows are then appended, and the combined list is
                // consolidated again so rows from both sources can merge.
                barRows = ReinforcementDetailing.Consolidate(
                    ReinforcementDetailing.Consolidate(BarBendingSchedule.Build(CollectBarCurves(document, null)))
                        .Select(row => ElementSpecification.Total(row, catalogue))
                        .Concat(SpiralBarBlocks.ReadBarSchedule(document.Database, null)));
            }
            catch (System.Exception exception)
            {
                barError = exception.Message;
            }
            try
            {
                meshRows = BuildMeshSchedule(document, null);
            }
            catch (System.Exception exception)
            {
                meshError = exception.Message;
            }

            // The dialog's return value is ignored; what to draw is read from the form's request
            // properties afterwards.
            using var form = new ReinforcementDetailsForm(barRows, meshRows, barError, meshError, requestedSchedule, ConstructiveRebarDimensioner.GetRebarTotals(document.Database));
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form);
            IReadOnlyList<DrawingSchedule> requests;
            // The request list takes precedence over the single request; a lone request is wrapped
            // in a one-item list, and with neither nothing is drawn.
            if (form.DrawingRequests.Count > 0)
                requests = form.DrawingRequests;
            else if (form.DrawingRequest is null)
                requests = Array.Empty<DrawingSchedule>();
            else
                requests = new SingleItemList<DrawingSchedule>(form.DrawingRequest);

            for (int index = 0; index < requests.Count; index++)
            {
                DrawingSchedule schedule = requests[index];
                PromptPointResult position = document.Editor.GetPoint($"{Localization.Messages.SchedulePointPrefix()}{index + 1}{Localization.Messages.SchedulePointOf()}{requests.Count}{Localization.Messages.SchedulePointTitle()}{schedule.Title}{Localization.Messages.SchedulePointSuffix()}");
                // Cancelling a point prompt stops all remaining schedules, while schedules already
                // committed stay.
                if (position.Status != PromptStatus.OK)
                    return;
                using Transaction transaction = document.Database.TransactionManager.StartTransaction();
                // Settings are reloaded for each schedule inside its transaction.
                GalbeTor.UI.Settings.GalbeTorSettings settings = GalbeTor.UI.Settings.GalbeTorSettingsStore.Load();
                double unitFactor = DocumentStartup.GetUnitFactor(document.Database, settings.LengthUnit);
                // In paper space the numerator is 1, otherwise the drawing scale denominator; for
                // example, a denominator of 50 with unit factor 10 gives 50 / 10 = 5, and paper
                // space with unit factor 1 gives 1.
                double scale = (LayoutUnits.IsPaperSpace(document.Database, document.Database.CurrentSpaceId, transaction) ? 1 : settings.DrawingPresentation.ScaleDenominator) / unitFactor;
                ScheduleSheet.InsertScheduleBlock(document.Database, transaction, schedule, position.Value, document.Editor.CurrentUserCoordinateSystem, scale);
                // Each schedule block is committed on its own, followed by a regen and a
                // confirmation message.
                transaction.Commit();
                document.Editor.Regen();
                document.Editor.WriteMessage(Localization.Messages.SchedulePlaced());
            }
        }
        catch (System.Exception exception)
        {
            // This catch covers failures outside the two build blocks, such as the form or block
            // insertion, and names the requested schedule mode in the message.
            document.Editor.WriteMessage(Localization.Messages.ScheduleFailurePrefix() + requestedSchedule + Localization.Messages.ScheduleFailureSeparator() + exception.Message);
        }
    }
}
