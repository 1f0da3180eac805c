/*
 * Implements three AutoCAD command paths built on polylines that carry a stored bar curve
 * document: assembling a drawing schedule for a space, drawing one bar as a new block, and placing
 * a constructive rebar dimension between two picked points. Block references are mapped back to
 * their bar curve polyline by one shared resolver, except beam view blocks, which supply their bar
 * documents directly. The schedule path gathers every document in a space and also checks helper
 * blocks against their owners. It then fails as a whole if any entity produced an error. Each
 * command reads in one transaction, and writes and commits in another, before regenerating the
 * display.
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
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Messages = Localization.Messages;

namespace GalbeTor.Cad;

/// <summary>GalbeTor command group.</summary>
public sealed partial class GalbeTorCommands
{
    /// <summary>
    /// Chooses row sources by the selection kind. A kind equal to bo() gets no bar rows, and gets
    /// mesh rows only if it also starts with the bO() prefix. A kind starting with bO() gets mesh
    /// rows only. Any other kind gets bar rows and no mesh rows. The details form is then used only
    /// to rebuild the snapshot for the selection.
    /// </summary>
    internal static GalbeTor.Core.Detailing.DrawingSchedule BuildDrawingSchedule(Document document,
        GalbeTor.Core.Detailing.ScheduleSelection selection, ObjectId spaceId)
    {
        // The catalogue is rebuilt from the database on every call and used to total each
        // consolidated bar row.
        GalbeTor.Core.Detailing.ElementCatalogue catalogue = CatalogueStore.RebuildCatalogue(document.Database);
        // Consolidation runs twice: first on the schedule built from the collected curves, then
        // again after the spiral bar rows from the same space are appended. This way both sources
        // pass through the same merge. CollectBarCurves throws if any entity reported a problem,
        // so one bad bar aborts the whole schedule.
        IReadOnlyList<GalbeTor.Core.Detailing.BarBendingScheduleRow> bars =
            selection.Kind.StartsWith(Messages.bO(), StringComparison.Ordinal) || selection.Kind == Messages.bo()
                ? Array.Empty<GalbeTor.Core.Detailing.BarBendingScheduleRow>()
                : GalbeTor.Core.Detailing.ReinforcementDetailing.Consolidate(
                    GalbeTor.Core.Detailing.ReinforcementDetailing.Consolidate(
                            GalbeTor.Core.Detailing.BarBendingSchedule.Build(CollectBarCurves(document, spaceId)))
                        .Select(r => GalbeTor.Core.Detailing.ElementSpecification.Total(r, catalogue))
                        .Concat(SpiralBarBlocks.ReadBarSchedule(document.Database, spaceId)));
        IReadOnlyList<GalbeTor.Core.Detailing.MeshScheduleRow> meshes =
            selection.Kind.StartsWith(Messages.bO(), StringComparison.Ordinal)
                ? BuildMeshSchedule(document, spaceId)
                : Array.Empty<GalbeTor.Core.Detailing.MeshScheduleRow>();
        using var form = new GalbeTor.UI.Forms.ReinforcementDetailsForm(bars, meshes, null, null,
            selection.Kind, ConstructiveRebarDimensioner.GetRebarTotals(document.Database));
        return form.RebuildDrawingSnapshot(selection);
    }

    /// <summary>
    /// Collects the bar curve documents of a space and reports every entity
    /// whose bar data is missing, unreadable or duplicated.
    /// </summary>
    private static IReadOnlyList<GalbeTor.Core.Persistence.BarCurveDocument> CollectBarCurves(Document document,
        ObjectId? spaceId = default)
    {
        // documents accumulates the results; seen keeps each owner polyline from being read twice
        // when a polyline and its helper blocks resolve to it. firstHandles maps each metadata
        // EntityId, case-insensitively, to the first polyline handle carrying it.
        var documents = new List<GalbeTor.Core.Persistence.BarCurveDocument>();
        var seen = new HashSet<ObjectId>();
        var firstHandles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Problems are gathered rather than thrown at once, so a single run reports every faulty
        // entity.
        var errors = new List<string>();
        using (var metadataTransaction = document.Database.TransactionManager.StartTransaction())
        {
            // With no space given, the current space is scanned.
            var container = (BlockTableRecord)metadataTransaction.GetObject(
                spaceId ?? document.Database.CurrentSpaceId, OpenMode.ForRead);
            foreach (ObjectId entityId in container)
            {
                if (entityId.IsErased)
                    continue;
                var entity = metadataTransaction.GetObject(entityId, OpenMode.ForRead) as Entity;
                // A block reference that carries a beam view contributes its bar documents
                // directly and skips owner resolution, whether or not reading them fails.
                if (entity is BlockReference reference)
                {
                    var view = BeamViewStore.ReadView(reference, metadataTransaction);
                    if (view != null)
                    {
                        try
                        {
                            documents.AddRange(BeamViewStore.ReadBarDocuments(reference, view, metadataTransaction));
                        }
                        catch (Exception viewException)
                        {
                            errors.Add(Messages.bP() + reference.Handle + Messages.Bs() + viewException.Message);
                        }
                        continue;
                    }
                }
                // A null id means the entity is neither a polyline nor a block linked to one, so
                // it is skipped without an error.
                var borderId = ResolveBarCurveId(entity, metadataTransaction);
                if (borderId.IsNull)
                    continue;
                // An invalid or erased owner is reported only when the entity is a block
                // reference. A polyline resolves to itself and has already passed the erased
                // check.
                if (!borderId.IsValid || borderId.IsErased)
                {
                    if (entity is BlockReference invalidReference)
                        errors.Add(Messages.bp() + invalidReference.Handle + Messages.bQ());
                    continue;
                }
                // Example: a polyline and two of its helper blocks all resolve to the same id;
                // only the first of the three visits reads the document.
                if (!seen.Add(borderId))
                    continue;
                var border = metadataTransaction.GetObject(borderId, OpenMode.ForRead) as Polyline;
                // Ordinary polylines without bar data are skipped silently. Only block references
                // whose owner lacks readable data are reported.
                if (border == null || !BarCurveStorage.HasDocument(border, metadataTransaction))
                {
                    if (entity is BlockReference unreadReference)
                        errors.Add(Messages.bp() + unreadReference.Handle + Messages.bq());
                    continue;
                }
                try
                {
                    // A null document is turned into an exception so that the catch below records
                    // it with the border handle.
                    var metadata = BarCurveStorage.ReadDocument(border, metadataTransaction, true) ??
                        throw new InvalidOperationException(Messages.bR());
                    var borderHandle = border.Handle.ToString();
                    // For a repeated EntityId, the error names both the first handle and the
                    // current one, and the document is still added below. The recorded error then
                    // aborts the collection anyway.
                    if (firstHandles.TryGetValue(metadata.EntityId, out var first))
                        errors.Add(Messages.br() + metadata.EntityId + Messages.bS() + first + Messages.aP() +
                            borderHandle + Messages.aR());
                    else
                        firstHandles.Add(metadata.EntityId, borderHandle);
                    documents.Add(metadata);
                }
                catch (Exception exception)
                {
                    errors.Add(Messages.bs() + border.Handle + Messages.Bs() + exception.Message);
                }
            }
            // In the second pass, each block reference's owner is looked up first as a bar
            // distribution owner and then as a stirrup owner. The helper is then validated against
            // that owner's stored document.
            foreach (ObjectId entityId in container)
            {
                if (entityId.IsErased ||
                    metadataTransaction.GetObject(entityId, OpenMode.ForRead) is not BlockReference helper)
                    continue;
                var source = BarDistributionOps.FindBarCurveOwner(helper, metadataTransaction);
                if (source.IsNull)
                    source = StirrupDistributor.FindOwnerObject(helper, metadataTransaction);
                if (source.IsNull || source.IsErased)
                    continue;
                if (metadataTransaction.GetObject(source, OpenMode.ForRead) is not Polyline border)
                    continue;
                try
                {
                    var metadata = BarCurveStorage.ReadDocument(border, metadataTransaction, true);
                    // Either validation, or both, runs depending on which distribution kinds the
                    // document holds; a missing document validates nothing.
                    if (metadata?.BarDistribution != null)
                        BarDistributionOps.ValidateMemberInstances(helper, border, metadata, metadataTransaction);
                    if (metadata?.Distribution != null)
                        StirrupDistributor.ValidateDistribution(helper, border, metadata, metadataTransaction);
                }
                catch (Exception exception)
                {
                    errors.Add(Messages.bT() + helper.Handle + Messages.bt() + border.Handle + Messages.Bs() +
                        exception.Message);
                }
            }
            // Any recorded error discards all collected documents; the messages are joined with
            // the ak() separator.
            if (errors.Count > 0)
                throw new InvalidOperationException(Messages.bU() + string.Join(Messages.ak(), errors));
            return documents;
        }
    }

    /// <summary>
    /// Resolves either an editable AutoCAD polyline or an associated helper block
    /// selection to the id of its bar curve polyline.
    /// </summary>
    private static ObjectId ResolveBarCurveId(Entity entity, Transaction t)
    {
        // Lookup order is the polyline itself, then detail owner, then stirrup owner, then bar
        // distribution owner, and the first non-null id wins. A null or unsupported entity yields
        // ObjectId.Null. The returned id may be erased or invalid, so callers check it.
        if (entity is Polyline)
            return entity.ObjectId;
        if (entity is not BlockReference)
            return ObjectId.Null;
        var detailOwner = DetailScaleHelper.FindDetailOwner(entity, t);
        if (!detailOwner.IsNull)
            return detailOwner;
        var distributionOwner = StirrupDistributor.FindOwnerObject(entity, t);
        if (!distributionOwner.IsNull)
            return distributionOwner;
        return BarDistributionOps.FindBarCurveOwner(entity, t);
    }

    [Autodesk.AutoCAD.Runtime.CommandMethod("GALBETOR_DRAWINGDIMENSIONING")]
    public void ReinforcementDrawingDimensioning()
    {
        // The license check runs before any prompt.
        if (!LicenseGuard.EnsureLicensed())
            return;
        CreateReinforcementDrawing();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateReinforcementDrawing()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        var document = CoreApplication.DocumentManager.MdiActiveDocument;
        if (document == null)
            return;
        try
        {
            // The context carries the model, text height, write transaction and block definition
            // that AddLabel uses.
            var context = new DrawingContext();
            var result = document.Editor.GetEntity(Messages.bu());
            if (result.Status != PromptStatus.OK)
                return;
            using (var inspect = document.Database.TransactionManager.StartTransaction())
            {
                var selected = inspect.GetObject(result.ObjectId, OpenMode.ForRead) as Entity;
                // A pick that resolves to nothing leaves patternBorder null and ends in the bV()
                // argument exception.
                var helperId = ResolveBarCurveId(selected, inspect);
                Polyline? patternBorder = null;
                if (!helperId.IsNull)
                    patternBorder = inspect.GetObject(helperId, OpenMode.ForRead) as Polyline;
                if (patternBorder == null)
                    throw new ArgumentException(Messages.bV());
                context.model = BarCurveStorage.ReadDocument(patternBorder, inspect, true) ??
                    throw new ArgumentException(Messages.bv());
                var pattern = context.model.BarDistribution?.Taper;
                // When the bar curve has a tapered bar distribution and the pick was a block
                // reference without a scale record, the drawn bar is matched to the picked
                // instance. Otherwise the model is reduced to one bar, with no distributions and a
                // quantity of 1.
                if (pattern != null && selected is BlockReference && !DetailScaleHelper.HasScaleRecord(selected, inspect))
                    {
                        // The start of the nearest curve at the pick point is scaled into
                        // millimetres by the model's DrawingUnitMm.
                        using (var line = MarkPlacement.CloneNearestCurve(inspect, result.ObjectId, result.PickedPoint))
                        {
                            var startPoint = new GalbeTor.Geometry.Point2(line.StartPoint.X * context.model.DrawingUnitMm,
                                line.StartPoint.Y * context.model.DrawingUnitMm);
                            // Segments are computed at every station, and the station whose first
                            // segment starts closest to the picked start wins. Example: stations
                            // at 0, 200 and 400 mm and a pick near 210 mm select the 200 mm
                            // station.
                            var stations = context.model.BarDistribution.StationsMm().Select(context.GetSegmentsAt)
                                .MinBy(paths => paths[0].StartMm.DistanceTo(startPoint));
                            // bodyLength is the length of the tapered segment at the chosen
                            // station.
                            var bodyLength = stations[pattern.SegmentIndex].StartMm
                                .DistanceTo(stations[pattern.SegmentIndex].EndMm);
                            // From the trapezoidal variants, the one whose tapered segment is
                            // closest to bodyLength is kept, with its segments replaced by the
                            // station's. Example: variant lengths 1200, 1250 and 1300 against 1240
                            // select 1250, a difference of 10.
                            context.model = GalbeTor.Core.Detailing.TrapezoidalDistributionGeometry.Variants(context.model)
                                .MinBy(variant => Math.Abs(variant.Segments[pattern.SegmentIndex].StartMm
                                    .DistanceTo(variant.Segments[pattern.SegmentIndex].EndMm) - bodyLength))
                                with { Segments = stations };
                        }
                    }
                    else
                        context.model = context.model with { Distribution = null, BarDistribution = null, Quantity = 1 };
            }
            var unit = GalbeTor.UI.Settings.GalbeTorSettingsStore.Load().LengthUnit;
            // The schedule is built from the single document, and its first row drives the form,
            // the labels and the title.
            var row = GalbeTor.Core.Detailing.BarBendingSchedule.Build(
                new SingleItemList<GalbeTor.Core.Persistence.BarCurveDocument>(context.model))[0];
            using (var form = new GalbeTor.UI.Forms.ReinforcementDrawingForm(row, unit))
            {
                if (Application.ShowModalDialog(form) != System.Windows.Forms.DialogResult.OK)
                    return;
                var insert = document.Editor.GetPoint(Messages.bW());
                if (insert.Status != PromptStatus.OK)
                    return;
                // The picked point is converted from the user coordinate system to world
                // coordinates for the block insertion.
                var origin = insert.Value.TransformBy(document.Editor.CurrentUserCoordinateSystem);
                var scale = DocumentStartup.GetUnitFactor(document.Database, unit);
                // The form's text height is multiplied by the unit factor and divided by the
                // drawing scale. Example: 2.5 with factor 10 and scale 1 gives 25 drawing units.
                context.textHeight = form.TextHeight * GalbeTor.Core.Detailing.DrawingUnits.Factor(unit) / scale;
                // The polyline is built at the drawing scale, then shifted so that its extents'
                // lower-left corner sits at the block origin. The same offset moves the labels
                // into that frame.
                using (var component = PolylineConverter.CreatePolyline(context.model with { DrawingUnitMm = scale }))
                {
                    component.SetDatabaseDefaults();
                    var extents = component.GeometricExtents;
                    var offset = Point3d.Origin - extents.MinPoint;
                    component.TransformBy(Matrix3d.Displacement(offset));
                    using (context.write = document.Database.TransactionManager.StartTransaction())
                    {
                        var space = (BlockTableRecord)context.write.GetObject(document.Database.CurrentSpaceId,
                            OpenMode.ForWrite);
                        var table = (BlockTable)context.write.GetObject(document.Database.BlockTableId,
                            OpenMode.ForWrite);
                        // A fresh Guid in the name keeps repeated runs from colliding with earlier
                        // block definitions.
                        context.definition = new BlockTableRecord
                        {
                            Name = Messages.bw() + Guid.NewGuid().ToString(Messages.t())
                        };
                        // The definition and component are added to the transaction before the
                        // using blocks dispose their wrappers.
                        using (context.definition)
                        {
                            table.Add(context.definition);
                            context.write.AddNewlyCreatedDBObject(context.definition, true);
                            context.definition.AppendEntity(component);
                            context.write.AddNewlyCreatedDBObject(component, true);
                            // Label positions come in millimetres, so they are divided by the
                            // scale and shifted by the offset. The label size is 2.5 times
                            // textHeight × scale, which equals the form height times the unit
                            // factor.
                            foreach (var label in GalbeTor.Core.Detailing.ReinforcementDrawingLayout.Labels(row,
                                         context.textHeight * scale * 2.5, form.DimensionUnit))
                                context.AddLabel(label.Text,
                                    new Point3d(label.PositionMm.X / scale, label.PositionMm.Y / scale, 0) + offset,
                                    label.RotationRadians, true);
                            // The title line sits five text heights below the block origin and
                            // combines mark, diameter, quantity and grade.
                            context.AddLabel(row.Mark + Messages.bX() + row.DiameterMm.ToString(Messages.bx()) +
                                Messages.bY() + row.Quantity + Messages.by() + row.SteelGrade,
                                Point3d.Origin - new Vector3d(0, context.textHeight * 5, 0), 0, false);
                            // The reference is appended at the picked origin, and only then is the
                            // transaction committed, so the definition and its reference appear
                            // together.
                            using (var view = new BlockReference(origin, context.definition.ObjectId))
                            {
                                view.SetDatabaseDefaults();
                                space.AppendEntity(view);
                                context.write.AddNewlyCreatedDBObject(view, true);
                                context.write.Commit();
                                document.Editor.Regen();
                                document.Editor.WriteMessage(Messages.bZ());
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // If a failure happens before commit, the write transaction is disposed uncommitted
            // and its changes are discarded; only the message text is shown.
            document.Editor.WriteMessage(Messages.bz() + ex.Message);
        }
    }

    [Autodesk.AutoCAD.Runtime.CommandMethod("GALBETOR_CONSTRUCTIVEREBAR")]
    public void ConstructiveRebar()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        CreateConstructiveRebar();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateConstructiveRebar()
    {
        // Each step is written to the dimensioner log, starting with the assembly location, so a
        // failing run can be traced.
        if (!LicenseGuard.EnsureLicensed())
            return;
        ConstructiveRebarDimensioner.AppendLog(Messages.CA() + typeof(GalbeTorCommands).Assembly.Location);
        var document = CoreApplication.DocumentManager.MdiActiveDocument;
        if (document == null)
            return;
        try
        {
            ConstructiveRebarDimensioner.AppendLog(Messages.Ca());
            var first = document.Editor.GetPoint(Messages.CB());
            if (first.Status != PromptStatus.OK)
                return;
            ConstructiveRebarDimensioner.AppendLog(Messages.Cb());
            // The second point is rubber-banded from the first.
            var second = document.Editor.GetPoint(new PromptPointOptions(Messages.CC())
            {
                BasePoint = first.Value,
                UseBasePoint = true
            });
            if (second.Status != PromptStatus.OK)
                return;
            var start = first.Value.TransformBy(document.Editor.CurrentUserCoordinateSystem);
            var end = second.Value.TransformBy(document.Editor.CurrentUserCoordinateSystem);
            // Both points, after conversion to world coordinates, must lie on Z = 0 within 1e-7.
            if (Math.Abs(start.Z) > 0.0000001 || Math.Abs(end.Z) > 0.0000001)
                throw new ArgumentException(Messages.Cc());
            var settings = GalbeTor.UI.Settings.GalbeTorSettingsStore.Load();
            // The plot scale converts drawing distance into the millimetre length used below.
            // Example: picks 250 units apart with a factor of 10 give 2500 mm.
            var input = LayoutUnits.GetPlotScale(document.Database, document.Database.CurrentSpaceId,
                settings.LengthUnit);
            var length = start.DistanceTo(end) * input;
            // Lengths under 1 mm are rejected before the form opens.
            if (length < 1)
                throw new ArgumentException(Messages.CD());
            // Bar length and range are both seeded from the measured length. The label text is
            // chosen by a factor of 10, a factor of 1000, or any other value.
            using var form = new GalbeTor.UI.Forms.ConstructiveRebarForm(
                new GalbeTor.Core.Detailing.ConstructiveRebar { BarLengthMm = length, RangeMm = length },
                input == 10 ? Messages.aH() : input == 1000 ? Messages.ag() : Messages.aG());
            // The form receives the rebuilt catalogue plus a callback that lets the user pick a
            // catalogue from the drawing.
            form.ConfigureElements(CatalogueStore.RebuildCatalogue(document.Database),
                () => PickElementCatalogue(document.Database));
            ConstructiveRebarDimensioner.AppendLog(Messages.Cd());
            if (Application.ShowModalDialog(form) != System.Windows.Forms.DialogResult.OK)
                return;
            var rebar = form.Result;
            if (rebar == null)
                return;
            // The dimension side point is the midpoint of the two picks.
            var side = start + (end - start) * 0.5;
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)transaction.GetObject(document.Database.CurrentSpaceId,
                    OpenMode.ForWrite);
                ConstructiveRebarDimensioner.AppendLog(Messages.CE());
                // Drawing and commit happen in one transaction, so a failure inside
                // DrawRebarDimension leaves the space unchanged.
                ConstructiveRebarDimensioner.DrawRebarDimension(space, transaction, start, end, side, rebar, input,
                    settings);
                ConstructiveRebarDimensioner.AppendLog(Messages.Ce());
                transaction.Commit();
                ConstructiveRebarDimensioner.AppendLog(Messages.CF());
                document.Editor.Regen();
                ConstructiveRebarDimensioner.AppendLog(Messages.Cf());
            }
        }
        catch (Exception ex)
        {
            // The full exception goes to the log; the user sees only its message.
            ConstructiveRebarDimensioner.AppendLog(ex.ToString());
            document.Editor.WriteMessage(Messages.CG() + ex.Message);
        }
    }
}
