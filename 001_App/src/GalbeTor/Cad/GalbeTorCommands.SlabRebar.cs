/*
 * Runs the interactive commands that create and edit slab reinforcement layouts bounded by closed
 * polylines in the active drawing's current space. CreateSlabRebar works out a host contour from
 * the picked entity and reads its stored bar curve document as a template. It then builds a
 * SlabRebarDocument from either two picked corners or a closed outline with coplanar opening
 * blocks cut out, and passes it to PlaceSlabRebar. PlaceSlabRebar shows the placement dialog,
 * optionally drags a tag position, and writes the layout, marks and tag record in one transaction.
 * EditExistingSlabRebar reads the record behind a picked entity, optionally swaps its contour,
 * reopens the matching dialog and rewrites the layout over the old bar polylines. Lengths go into
 * the documents in millimetres by multiplying drawing coordinates by the unit factor, and come
 * back out by dividing by it.
 */
using System.Globalization;

using App.BeamOutlines;
using App.BlockOverrules;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
using GalbeTor.UI.Forms;
using GalbeTor.UI.Settings;

using Localization;

namespace GalbeTor.Cad;

public sealed partial class GalbeTorCommands
{
    /// <summary>
    /// Create flow: any exception, including the ArgumentExceptions thrown for unsuitable picks,
    /// ends the command with a message on the editor instead of propagating.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void CreateSlabRebar()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }
        Document document = Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }
        try
        {
            GalbeTorSettings settings = GalbeTorSettingsStore.Load();
            // drawingUnitMm is millimetres per drawing unit, because points are multiplied by it
            // before going into documents; with a factor of 10, a point at X = 25 becomes 250 mm.
            double drawingUnitMm = DocumentStartup.GetUnitFactor(document.Database, settings.LengthUnit);
            PromptEntityResult selected = document.Editor.GetEntity(Messages.Fy());
            if (selected.Status != PromptStatus.OK)
            {
                return;
            }
            ObjectId hostId;
            BarCurveDocument template, existing;
            ElementCatalogue catalogue;
            PromptPointOptions firstOptions;
            PromptPointResult firstResult;
            Polyline? extent, temporaryContour = null;
            MeshBoundary boundaries;
            double directionAngle;
            bool orthogonalDirectionTwo;
            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                Entity selectedEntity = (Entity)transaction.GetObject(selected.ObjectId, OpenMode.ForRead);
                // hostId starts as the picked entity; for a block reference it is redirected to an
                // owning polyline further down.
                hostId = selected.ObjectId;
                if (selectedEntity is BlockReference blockReference)
                {
                    // Three lookups run in order, each only while hostId is still null: detail
                    // owner, bar curve owner, then the outline behind a slab boundary whose stored
                    // model has a SourcePlacement.
                    hostId = DetailScaleHelper.FindDetailOwner(blockReference, transaction);
                    if (hostId.IsNull)
                    {
                        hostId = BarDistributionOps.FindBarCurveOwner(blockReference, transaction);
                    }
                    if (hostId.IsNull && SlabRebarPlacement.GetBoundaryPolyline(blockReference, transaction) is { } boundary
                        && SlabRebarStore.ReadRecord(boundary, transaction)?.Model.SourcePlacement is not null)
                    {
                        hostId = RebarSourceOps.RequireOutline(boundary, transaction).ObjectId;
                    }
                }
                // Whatever was resolved must be a Polyline, otherwise the pick is rejected.
                if (hostId.IsNull || transaction.GetObject(hostId, OpenMode.ForRead) is not Polyline contour)
                {
                    throw new ArgumentException(Messages.FZ());
                }
                // The contour must already hold a bar curve document; it serves as the template
                // for the new layout.
                template = BarCurveStorage.ReadDocument(contour, transaction, true) ?? throw new ArgumentException(Messages.Fz());
                // Only templates whose ReinforcementRole equals Messages.S() are accepted.
                if (template.ReinforcementRole != Messages.S())
                {
                    throw new ArgumentException(Messages.fA());
                }
                // A contour that already has a distribution, a slab area id or a single beam view
                // reference, or whose picked entity has a scale record, is used only as a
                // template; clearing hostId gives the new layout its own identity and mark.
                if (template.BarDistribution is not null || template.SlabRebarAreaId is not null
                    || !BeamViewStore.FindSoleReference(contour, transaction).IsNull
                    || DetailScaleHelper.HasScaleRecord(selectedEntity, transaction))
                {
                    hostId = ObjectId.Null;
                }
            }

            // existing is the template reset for reuse, and every later path builds on it.
            existing = RebarSourceOps.ResetForTemplate(template);
            if (hostId.IsNull)
            {
                using Transaction numbering = document.Database.TransactionManager.StartTransaction();
                BlockTableRecord space = (BlockTableRecord)numbering.GetObject(document.Database.CurrentSpaceId, OpenMode.ForRead);
                // The empty id set means no entity is left out, so every mark in the current space
                // counts as taken.
                HashSet<string> marks = CollectUsedMarks(document.Database, space, numbering, new HashSet<ObjectId>());
                int mark = 1;
                // Finds the smallest unused positive integer mark; with marks "1", "2" and "4"
                // taken, the loop stops at 3.
                while (marks.Contains(mark.ToString(CultureInfo.InvariantCulture)))
                {
                    mark++;
                }
                existing = existing with { EntityId = Guid.NewGuid().ToString(), Mark = mark.ToString(CultureInfo.InvariantCulture) };
            }

            catalogue = CatalogueStore.RebuildCatalogue(document.Database);
            // Three-way first prompt: a point starts drawing an outline, keyword fB picks an
            // existing closed contour, and keyword fb picks a rectangle by two corners.
            firstOptions = new PromptPointOptions(Messages.fa());
            firstOptions.Keywords.Add(Messages.fB());
            firstOptions.Keywords.Add(Messages.fb());
            firstResult = document.Editor.GetPoint(firstOptions);
            if (firstResult.Status == PromptStatus.Keyword && firstResult.StringResult == Messages.fb())
            {
                PromptPointResult first = document.Editor.GetPoint(Messages.fC());
                if (first.Status != PromptStatus.OK)
                {
                    return;
                }
                PromptPointOptions cornerOptions = new PromptPointOptions(Messages.fc()) { BasePoint = first.Value, UseBasePoint = true };
                PromptPointResult otherCorner = document.Editor.GetPoint(cornerOptions);
                if (otherCorner.Status != PromptStatus.OK)
                {
                    return;
                }
                // Both corners must lie at Z = 0 within 0.01 mm after scaling.
                if (Math.Abs(first.Value.Z * drawingUnitMm) > 0.01 || Math.Abs(otherCorner.Value.Z * drawingUnitMm) > 0.01)
                {
                    throw new ArgumentException(Messages.fD());
                }

                // The rectangle path builds its document with SlabConstantSeries.Create and skips
                // the opening search and the temporary contour entirely.
                SlabRebarDocument rectangle = SlabConstantSeries.Create(existing, new Point2(first.Value.X * drawingUnitMm, first.Value.Y * drawingUnitMm), new Point2(otherCorner.Value.X * drawingUnitMm, otherCorner.Value.Y * drawingUnitMm), drawingUnitMm);
                PlaceSlabRebar(document, rectangle, catalogue, settings, hostId);
                return;
            }

            if (firstResult.Status == PromptStatus.Keyword && firstResult.StringResult == Messages.fB())
            {
                PromptEntityResult contourSelection = document.Editor.GetEntity(Messages.fd());
                if (contourSelection.Status != PromptStatus.OK)
                {
                    return;
                }
                using Transaction contourRead = document.Database.TransactionManager.StartTransaction();
                // The contour must be a closed polyline without its own bar curve document.
                if (contourRead.GetObject(contourSelection.ObjectId, OpenMode.ForRead) is not Polyline polyline || !polyline.Closed
                    || BarCurveStorage.HasDocument(polyline, contourRead))
                {
                    throw new ArgumentException(Messages.fE());
                }
                // The clone is a standalone object that outlives the read transaction; it becomes
                // temporaryContour and is disposed in the finally block.
                extent = (Polyline)polyline.Clone();
            }
            else if (firstResult.Status == PromptStatus.OK)
            {
                // Drawing can return null, which the check inside the try block turns into a quiet
                // return.
                extent = DrawOpeningPolyline(document.Editor, firstResult.Value, drawingUnitMm, settings, Messages.fe());
            }
            else
            {
                return;
            }

            // From here on, temporaryContour owns the outline, and the finally block disposes it
            // on every path.
            temporaryContour = extent;
            try
            {
                if (temporaryContour is null)
                {
                    return;
                }
                boundaries = new MeshBoundary { Outer = ToOutlineMm(temporaryContour, drawingUnitMm) };
                using (Transaction holeRead = document.Database.TransactionManager.StartTransaction())
                {
                    // Every block reference in the current space that has an opening mark adds its
                    // boundary polyline as a hole in the mesh boundary.
                    foreach (ObjectId id in (BlockTableRecord)holeRead.GetObject(document.Database.CurrentSpaceId, OpenMode.ForRead))
                    {
                        if (id.IsErased || holeRead.GetObject(id, OpenMode.ForRead) is not BlockReference marker || !OpeningBlocks.HasOpeningMark(marker, holeRead))
                        {
                            continue;
                        }
                        using Polyline hole = OpeningBlocks.ResolveBoundaryPolyline(marker, holeRead);
                        // Only holes at elevation 0 (tolerance 1e-5) whose normal matches +Z
                        // (tolerance 1e-8) are used; tilted or raised ones are skipped.
                        if (Math.Abs(hole.Elevation) > 0.00001 || (hole.Normal - Vector3d.ZAxis).Length > 0.00000001)
                        {
                            continue;
                        }
                        boundaries = MeshAreaPlanner.AddOpening(boundaries, ToOutlineMm(hole, drawingUnitMm));
                    }
                }
                directionAngle = RebarSourceOps.GetPrimaryAngleDegrees(existing);
                // Direction 2 is chosen when the primary angle is nearer vertical: at 60° |sin| =
                // 0.866 exceeds |cos| = 0.5, so Direction2 is enabled; at 30° Direction1 is.
                orthogonalDirectionTwo = Math.Abs(Math.Sin(directionAngle * Math.PI / 180d)) > Math.Abs(Math.Cos(directionAngle * Math.PI / 180d));
                SlabBarSourcePlacement placement = new()
                {
                    Template = existing,
                    Direction = orthogonalDirectionTwo ? 2 : 1,
                    PlacementMode = Messages.fF(),
                    VerticalBendPlane = true,
                    Layout = new StirrupDistribution { StartMm = new Point2(0, 0), EndMm = new Point2(0, 1000) }
                };
                // Exactly one of Direction1 and Direction2 is enabled, and both carry the
                // template's diameter and angle.
                SlabRebarDocument created = new()
                {
                    Version = 2,
                    Boundary = boundaries,
                    DrawingUnitMm = drawingUnitMm,
                    ContourToleranceMm = MeasureContourTolerance(temporaryContour),
                    ElementId = existing.ElementId ?? catalogue.CurrentElementId,
                    SteelGrade = existing.SteelGrade,
                    SourcePlacement = placement,
                    Direction1 = new SlabRebarDirection { Enabled = !orthogonalDirectionTwo, DiameterMm = existing.DiameterMm, AngleDegrees = directionAngle },
                    Direction2 = new SlabRebarDirection { Enabled = orthogonalDirectionTwo, DiameterMm = existing.DiameterMm, AngleDegrees = directionAngle }
                };
                // Refit's result replaces created before the dialog sees it.
                created = SlabContourSeries.Refit(created);
                PlaceSlabRebar(document, created, catalogue, settings, hostId, temporaryContour);
            }
            finally
            {
                temporaryContour?.Dispose();
            }
        }
        catch (System.Exception exception)
        {
            // The exception text is appended to the fixed prefix so the user sees why the command
            // stopped.
            document.Editor.WriteMessage(Messages.ff() + exception.Message);
        }
    }


    /// <summary>
    /// Cancelling the dialog, or a missing result or layout, returns before any transaction opens;
    /// the write happens only after the optional tag drag also succeeds.
    /// </summary>
    static void PlaceSlabRebar(Document document, SlabRebarDocument parameters, ElementCatalogue elements, GalbeTorSettings settings, ObjectId slabId, Polyline? contour = null)
    {
        using SlabBarPlacementForm form = new(parameters, elements, false);
        // The callback lets the form re-pick an element catalogue from this database.
        form.ConfigureElements(elements, () => PickElementCatalogue(document.Database));
        if (Application.ShowModalDialog(form) != System.Windows.Forms.DialogResult.OK || form.Result is not { } accepted || form.AcceptedLayout is not { } layout)
        {
            return;
        }

        Point2? tagPosition = null;
        // The tag position is dragged only when the placement's presentation for settings.SlabBars
        // shows tags; cancelling the drag abandons placement.
        if (accepted.SourcePlacement.Presentation(settings.SlabBars).ShowTags)
        {
            using RebarJig drag = new(accepted, layout, settings, document.Database, 1d, null);
            if (document.Editor.Drag(drag).Status != PromptStatus.OK)
            {
                return;
            }
            tagPosition = drag.Position;
        }
        using Transaction transaction = document.Database.TransactionManager.StartTransaction();
        BlockTableRecord space = (BlockTableRecord)transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite);
        // A non-null slabId is the single id in the set handed to CollectUsedMarks; a null one
        // gives an empty set.
        Polyline host = SlabRebarStore.WriteRebarLayout(space, transaction, accepted, layout, settings, CollectUsedMarks(document.Database, space, transaction, slabId.IsNull ? new HashSet<ObjectId>() : new HashSet<ObjectId> { slabId }), null, null, null, contour, slabId);
        if (tagPosition is { } placedTagPosition)
        {
            SlabRebarStore.Record hostRecord = SlabRebarStore.ReadRecord(host, transaction);
            // The stored record is rewritten with a new TagPositions dictionary holding one entry,
            // keyed by the placement's Direction (1 or 2); the host is then redrawn by
            // SlabRebarPlacement.
            SlabRebarStore.WriteRecord(host, transaction, hostRecord with { TagPositions = new Dictionary<int, Point2> { [accepted.SourcePlacement.Direction] = placedTagPosition } });
            SlabRebarPlacement.PlaceSlabRebar(space, transaction, host, settings);
        }
        // Marks are refreshed inside the same transaction, before the commit and the regen.
        MarkPlacement.RefreshMarks(space, transaction, null);
        transaction.Commit();
        document.Editor.Regen();
        // Reports the member count and the number of distinct ShapeKey values; 12 members with 3
        // distinct keys report 12 and 3.
        document.Editor.WriteMessage($"{Messages.fG()}{layout.Members.Count}{Messages.fg()}{layout.Members.Select(static member => member.ShapeKey).Distinct().Count()}{Messages.fH()}");
    }

    [CommandMethod("GALBETOR_EDITSLABREBAR")]
    public void EditSlabRebar()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }
        BeginSlabRebarEdit();
    }

    /// <summary>
    /// Edit entry without a preselected entity, so the user is prompted for one.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void BeginSlabRebarEdit()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }
        EditExistingSlabRebar(ObjectId.Null);
    }

    /// <summary>
    /// Edit flow: nothing is written until both the optional recovery prompt and the dialog are
    /// accepted, and every write happens in the single apply transaction at the end.
    /// </summary>
    void EditExistingSlabRebar(ObjectId preselectedId)
    {
        Document document = Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }
        try
        {
            ObjectId selected = PromptForEntity(preselectedId, Messages.fh());
            if (selected.IsNull)
            {
                return;
            }
            ObjectId hostId;
            SlabRebarStore.Record record;
            SlabRebarDocument updated;
            bool degraded = false;
            SlabBarSourcePlacement? sourcePlacement;
            SlabRebarDocument recovered;
            SlabRebarLayout layout;
            ElementCatalogue catalogue;
            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                // Maps the picked entity to the contour polyline that carries the slab record.
                hostId = SlabRebarStore.GetOrCreateRecordId((Entity)transaction.GetObject(selected, OpenMode.ForRead), transaction);
                if (hostId.IsNull || hostId.IsErased || transaction.GetObject(hostId, OpenMode.ForRead) is not Polyline contour)
                {
                    throw new ArgumentException(Messages.fI());
                }
                record = SlabRebarStore.ReadRecord(contour, transaction);
                updated = RebarSourceOps.ReadRebarDocument(contour, record, transaction);
                // A strict collection runs first; a MissingSlotException triggers a tolerant retry
                // and sets degraded, so the user must confirm before editing goes on.
                try
                {
                    SlabRebarStore.CollectBarPolylines(contour, record, updated, transaction, false);
                }
                catch (SlabRebarStore.MissingSlotException)
                {
                    SlabRebarStore.CollectBarPolylines(contour, record, updated, transaction, true);
                    degraded = true;
                }

                // If another polyline in the current space stores a model with the same Id, the
                // edited model gets a new Guid; the first match is enough, so the loop stops
                // there.
                foreach (ObjectId id in (BlockTableRecord)transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForRead))
                {
                    if (id == hostId || id.IsErased || transaction.GetObject(id, OpenMode.ForRead) is not Polyline other)
                    {
                        continue;
                    }
                    if (SlabRebarStore.ReadRecord(other, transaction)?.Model.Id == updated.Id)
                    {
                        updated = updated with { Id = Guid.NewGuid().ToString() };
                        break;
                    }
                }
            }
            if (degraded)
            {
                // In degraded state only an explicit fJ continues; the default fj, Enter or cancel
                // all end the command.
                PromptKeywordOptions recovery = new(Messages.fi()) { AllowNone = true };
                recovery.Keywords.Add(Messages.fJ());
                recovery.Keywords.Add(Messages.fj());
                recovery.Keywords.Default = Messages.fj();
                PromptResult repair = document.Editor.GetKeywords(recovery);
                if (repair.Status != PromptStatus.OK || repair.StringResult != Messages.fJ())
                {
                    return;
                }
            }

            sourcePlacement = updated.SourcePlacement;
            // A contour swap is offered only when PlacementMode equals fK; Enter or fL picks a new
            // contour, and fl keeps the stored boundary.
            if (sourcePlacement is not null && sourcePlacement.PlacementMode == Messages.fK())
            {
                PromptKeywordOptions modeOptions = new(Messages.fk()) { AllowNone = true };
                modeOptions.Keywords.Add(Messages.fL());
                modeOptions.Keywords.Add(Messages.fl());
                modeOptions.Keywords.Default = Messages.fL();
                PromptResult mode = document.Editor.GetKeywords(modeOptions);
                if (mode.Status is not (PromptStatus.None or PromptStatus.OK))
                {
                    return;
                }
                if (mode.Status == PromptStatus.None || mode.StringResult == Messages.fL())
                {
                    PromptEntityResult contourSelection = document.Editor.GetEntity(Messages.fM());
                    if (contourSelection.Status != PromptStatus.OK)
                    {
                        return;
                    }
                    using Transaction contourRead = document.Database.TransactionManager.StartTransaction();
                    if (contourRead.GetObject(contourSelection.ObjectId, OpenMode.ForRead) is not Polyline polyline || !polyline.Closed
                        || BarCurveStorage.HasDocument(polyline, contourRead))
                    {
                        throw new ArgumentException(Messages.fm());
                    }
                    // The new outline is converted with the model's stored DrawingUnitMm, and the
                    // mode is switched to fF before refitting.
                    updated = updated with
                    {
                        Boundary = new MeshBoundary { Outer = ToOutlineMm(polyline, updated.DrawingUnitMm) },
                        ContourToleranceMm = MeasureContourTolerance(polyline),
                        SourcePlacement = sourcePlacement with { PlacementMode = Messages.fF(), VerticalBendPlane = true }
                    };
                    updated = SlabContourSeries.Refit(updated);
                }
            }

            catalogue = CatalogueStore.RebuildCatalogue(document.Database);
            // Models with a SourcePlacement reopen SlabBarPlacementForm; others use SlabRebarForm;
            // both open in edit mode.
            if (updated.SourcePlacement is not null)
            {
                using SlabBarPlacementForm block = new(updated, catalogue, true);
                block.ConfigureElements(catalogue, () => PickElementCatalogue(document.Database));
                if (Application.ShowModalDialog(block) != System.Windows.Forms.DialogResult.OK
                    || block.Result is not { } placed || block.AcceptedLayout is not { } editedLayout)
                {
                    return;
                }
                recovered = placed;
                layout = editedLayout;
            }
            else
            {
                using SlabRebarForm dialog = new(updated, catalogue, true);
                dialog.ConfigureElements(catalogue, () => PickElementCatalogue(document.Database));
                if (Application.ShowModalDialog(dialog) != System.Windows.Forms.DialogResult.OK
                    || dialog.Result is not { } edited || dialog.AcceptedLayout is not { } editedLayout)
                {
                    return;
                }
                recovered = edited;
                layout = editedLayout;
            }

            using Transaction apply = document.Database.TransactionManager.StartTransaction();
            Polyline host = (Polyline)apply.GetObject(hostId, OpenMode.ForWrite);
            // A locked host layer aborts before the current space is opened for write.
            if (((LayerTableRecord)apply.GetObject(((Entity)host).LayerId, OpenMode.ForRead)).IsLocked)
            {
                throw new ArgumentException(Messages.fN());
            }
            // The old bar polylines are collected again inside this transaction, honouring
            // degraded, and any of them on a locked layer also aborts.
            Dictionary<string, Polyline> oldBoundaries =
                SlabRebarStore.CollectBarPolylines(host, record, RebarSourceOps.ReadRebarDocument(host, record, apply), apply, degraded);
            foreach (Polyline boundary in oldBoundaries.Values)
            {
                if (((LayerTableRecord)apply.GetObject(((Entity)boundary).LayerId, OpenMode.ForRead)).IsLocked)
                {
                    throw new ArgumentException(Messages.fn());
                }
            }
            BlockTableRecord space = (BlockTableRecord)apply.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite);

            // The ids of the old bar polylines about to be rewritten are handed to
            // CollectUsedMarks.
            HashSet<string> marks = CollectUsedMarks(document.Database, space, apply,
                oldBoundaries.Values.Select(static boundary => boundary.ObjectId).ToHashSet());
            // Moving from fK to fF replaces the host's vertices with the new outer boundary,
            // divided back into drawing units: 2500 mm with factor 10 becomes 250. Bulges and
            // widths are zero, so each segment becomes straight.
            if (record.Model.SourcePlacement?.PlacementMode == Messages.fK() && recovered.SourcePlacement?.PlacementMode == Messages.fF())
            {
                while (host.NumberOfVertices > 0)
                {
                    host.RemoveVertexAt(host.NumberOfVertices - 1);
                }
                foreach (Point2 point in recovered.Boundary.Outer)
                {
                    host.AddVertexAt(host.NumberOfVertices, new Point2d(point.X / recovered.DrawingUnitMm, point.Y / recovered.DrawingUnitMm), 0, 0, 0);
                }
                host.Closed = true;
            }
            // Settings are loaded again here rather than reused from earlier in the command.
            SlabRebarStore.WriteRebarLayout(space, apply, recovered, layout, GalbeTorSettingsStore.Load(), marks, host, record, oldBoundaries, null, default);
            MarkPlacement.RefreshMarks(space, apply, null);
            // Section blocks are refreshed after the marks and before the commit.
            BarSectionDrawing.RefreshSectionBlocks(document.Database, apply);
            apply.Commit();
            document.Editor.Regen();
            document.Editor.WriteMessage(Messages.fO());
        }
        catch (System.Exception exception)
        {
            document.Editor.WriteMessage(Messages.fo() + exception.Message);
        }
    }
}
