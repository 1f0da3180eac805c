/*
 * Implements the AutoCAD commands that edit a bar stored as a polyline with attached bar data:
 * changing an end hook, extending one end, and splitting a bar into two marked pieces, plus a
 * command that hands off to stirrup distribution. Each edit follows the same sequence. It reads
 * the bar model in one transaction, runs an interactive jig in a second transaction that hides the
 * source and is always aborted, then opens a final transaction that writes the result. That final
 * transaction first re-reads the bar and compares its serialized form with the model read at the
 * start, then writes the result and refreshes dependent section, distribution and mark drawings
 * before committing. Exceptions from any step are caught and reported on the command line, and
 * uncommitted transactions are discarded when disposed.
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
using Autodesk.AutoCAD.Runtime;
using Localization;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.UI.Forms;
using GalbeTor.UI.Settings;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Application;

namespace GalbeTor.Cad;

public sealed partial class GalbeTorCommands
{
    /// <summary>
    /// The hook edit does not prompt for a bar; its bar, end, angle and flip flag all come from the
    /// request held by RotationQueue.
    /// </summary>
    [CommandMethod("GALBETOR_ENDHOOK")]
    public void EndHookFromGrip()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }
        ApplyEndHook();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyEndHook()
    {
        // With no pending request the command ends without a message.
        var request = RotationQueue.TakePending();
        if (request is null)
        {
            return;
        }

        // The guard is checked again here, so this core method returns early whenever the guard
        // reports false, whichever entry point reached it.
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }

        var document = request.Document;
        var sourceId = request.Source;
        try
        {
            BarCurveDocument original;
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                // A source that is invalid, erased or no longer a polyline ends the command
                // silently; returning inside the using disposes the uncommitted transaction, which
                // AutoCAD aborts.
                if (!sourceId.IsValid
                    || sourceId.IsErased
                    || transaction.GetObject(sourceId, OpenMode.ForRead) is not Polyline source)
                {
                    return;
                }
                original = BarCurveStorage.ReadDocument(source, transaction, true)
                    ?? throw new ArgumentException(Messages.SelectedBarHasInvalidGalbeTorData);
                // A non-null slab record id means the bar belongs to a slab, which this edit
                // refuses; this first transaction is never committed, so nothing it touches is
                // kept.
                if (!SlabRebarStore.GetOrCreateRecordId(source, transaction).IsNull)
                {
                    throw new ArgumentException(Messages.CannotSplitOrExtendInsideSlab);
                }
                if (((LayerTableRecord)transaction.GetObject(source.LayerId, OpenMode.ForRead)).IsLocked)
                {
                    throw new ArgumentException(Messages.CurrentLayerIsLockedForSplit);
                }
            }

            // The current hook state is needed only when flipping, to invert the existing mirror
            // flag at the chosen end.
            var currentHooks = BarEndHookEditor.Read(original);
            var degrees = request.Degrees;
            // A flip with a zero angle has nothing to flip, so the command stops before any
            // change.
            if (request.Flip && degrees == 0)
            {
                return;
            }
            // The mirror argument is the inverse of the current flag at the edited end when
            // flipping and false otherwise; for example, Flip with Start true and MirrorStart
            // false passes true.
            var edited = BarEndpointHookEdit.Change(original, request.Start, degrees, request.Flip ? !(request.Start ? currentHooks.MirrorStart : currentHooks.MirrorFinish) : false, request.Flip);
            var appearance = GalbeTorSettingsStore.Load();
            // Only a positive angle without a flip opens the drag jig; flips and non-positive
            // angles go straight to writing the result of Change.
            if (degrees > 0 && !request.Flip)
            {
                // This transaction exists only to hide the source while dragging; the finally
                // block restores visibility and aborts it, so the change never reaches the
                // database, and each Regen makes the hide or restore appear on screen.
                using var transaction = document.Database.TransactionManager.StartTransaction();
                var body = (Polyline)transaction.GetObject(sourceId, OpenMode.ForWrite);
                var originalSourceVisible = body.Visible;
                body.Visible = false;
                document.Editor.Regen();
                try
                {
                    // Every preview polyline is styled like a committed bar, using database
                    // defaults, the bar layer and style, and the width from settings scaled by the
                    // drawing unit.
                    using var rotateJig = new BarEndpointJig(original, request.Start, degrees, preview =>
                    {
                        preview.SetDatabaseDefaults(document.Database);
                        ApplyBarStyle(preview, appearance, false, Messages.BarLayerName);
                        preview.ConstantWidth = appearance.DisplayWidth(Messages.BarWidthKey, original.DrawingUnitMm);
                    });
                    // Cancelling the drag ends the command with nothing written; the finally block
                    // still restores the source.
                    if (document.Editor.Drag(rotateJig).Status != PromptStatus.OK) { return; }
                    // The jig's result replaces the model built by Change, so the dragged shape is
                    // what gets applied.
                    edited = rotateJig.Result;
                }
                finally
                {
                    body.Visible = originalSourceVisible;
                    transaction.Abort();
                    document.Editor.Regen();
                }
            }

            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var body = (Polyline)transaction.GetObject(sourceId, OpenMode.ForWrite);
                // The stored bar is re-read and compared as serialized text with the model read at
                // the start; any difference means it changed in the meantime, and the edit is
                // refused.
                if (BarCurveCodec.Serialize(BarCurveStorage.ReadDocument(body, transaction, true) ?? throw new ArgumentException(Messages.EditedBarHasInvalidGalbeTorData)) != BarCurveCodec.Serialize(original))
                {
                    throw new ArgumentException(Messages.SourceChangedBeforeHookApply);
                }

                // Geometry is applied first, then style and width, and the bar data is saved last
                // so it describes the final polyline.
                PolylineConverter.ApplyToPolyline(body, edited);
                ApplyBarStyle(body, appearance, false, Messages.BarLayerName);
                body.ConstantWidth = appearance.DisplayWidth(Messages.BarWidthKey, edited.DrawingUnitMm);
                BarCurveStorage.SaveDocument(body, transaction, edited, true, true);
                // All dependent refreshes run inside this transaction, so an exception from any of
                // them leaves nothing committed.
                var space = (BlockTableRecord)transaction.GetObject(body.OwnerId, OpenMode.ForRead);
                DistributionTools.RefreshDistributions(space, transaction, false);
                StirrupDistributor.DistributeStirrups(space, transaction);
                BarDistributionOps.UpdateBarDistributions(space, transaction, null);
                SectionBarSynchronizer.SyncSectionBars(space, transaction);
                BarSectionDrawing.RefreshSectionBlocks(document.Database, transaction);
                MarkPlacement.RefreshAllLayouts(document.Database, transaction, null);
                transaction.Commit();
                document.Editor.Regen();
            }
        }
        catch (System.Exception ex)
        {
            // Only the exception message is shown; any open transaction is disposed without commit
            // while unwinding.
            document.Editor.WriteMessage(Messages.CommandError + ex.Message);
        }
    }

    [CommandMethod("GALBETOR_EXTENDBAR")]
    public void ExtendBar()
    {
        // Extend runs ProcessBarCommand with split set to false once the guard passes.
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }
        ExtendBarCore();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ExtendBarCore()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }
        ProcessBarCommand(false);
    }

    [CommandMethod("GALBETOR_SPLITBAR")]
    public void SplitBar()
    {
        // Split runs ProcessBarCommand with split set to true once the guard passes.
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }
        SplitBarCore();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SplitBarCore()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }
        ProcessBarCommand(true);
    }

    /// <summary>
    /// Runs the interactive extension loop on one end of the bar and returns the new model, or null
    /// when the user cancels or adds no segments; style is applied to preview entities.
    /// </summary>
    private static BarCurveDocument? PromptBarEdit(Document document, ObjectId sourceId, BarCurveDocument model, bool fromStart, System.Action<Entity> style)
    {
        var editor = document.Editor;
        var u = model.DrawingUnitMm;
        // The unit label follows DrawingUnitMm: 10 gives centimetres, 1000 gives metres, and any
        // other value falls back to millimetres.
        var unit = u == 10 ? Messages.CentimeterUnit : u == 1000 ? Messages.MeterUnit : Messages.MillimeterUnit;
        editor.WriteMessage(Messages.OriginalBarLabel + (fromStart ? Messages.LeftBarEndpoint : Messages.RightBarEndpoint) + Messages.TypeLengthToTheRightClickDraw);

        BarCurveDocument? committed;
        using (var transaction = document.Database.TransactionManager.StartTransaction())
        {
            // As with the hook jig, the source is opened only to hide it during the drag, and the
            // transaction is aborted in the finally block.
            var source = (Polyline)transaction.GetObject(sourceId, OpenMode.ForWrite);
            var originalSourceVisible = source.Visible;
            source.Visible = false;
            editor.Regen();
            try
            {
                using var jig = new BarCurveJig(model, fromStart, style);
                // Each pass checks keywords before the drag status: finish or revert ends the
                // loop, line and arc switch modes and drag again, the close keyword asks for a
                // length, a non-OK status cancels, and anything else commits the pending segment.
                while (true)
                {
                    var jigResult = jig.RunDrag(editor);
                    if (jig.FinishedByEnter || jig.RequestedMode == Messages.RevertKeyword())
                    {
                        // Enter and the revert keyword end the loop the same way; a result is
                        // returned only if at least one segment was committed.
                        committed = jig.HasSegments ? jig.CommittedModel : null;
                        break;
                    }
                    if (jig.RequestedMode == Messages.LineKeyword()) { jig.RestartWithLine(); continue; }
                    if (jig.RequestedMode == Messages.ArcKeyword()) { jig.RestartWithArcVia(); continue; }
                    if (jig.RequestedMode == Messages.CloseKeyword())
                    {
                        // Zero is rejected while negative values are accepted; the typed value is
                        // multiplied by the drawing unit, so 25 in a centimetre drawing passes 250
                        // to Extend.
                        var options = new PromptDoubleOptions(Messages.EnterCuttingLengthPrefix + unit + Messages.AlwaysPositive)
                        {
                            AllowNegative = true,
                            AllowZero = false
                        };
                        var result = editor.GetDouble(options);
                        if (result.Status != PromptStatus.OK) { committed = null; break; }
                        committed = BarBodyOperations.Extend(model, fromStart, result.Value * u);
                        break;
                    }
                    if (jigResult.Status != PromptStatus.OK) { committed = null; break; }
                    // A segment that cannot be committed prints the jig's error and the loop
                    // continues, so the user can try again.
                    if (!jig.CommitPendingSegment()) { editor.WriteMessage(Messages.InformationPrefix + jig.Error); }
                }
            }
            finally
            {
                source.Visible = originalSourceVisible;
                transaction.Abort();
                editor.Regen();
            }
        }

        return committed;
    }

    /// <summary>
    /// Shared body of extend and split: it picks and validates a bar, collects the marks already in
    /// use, and runs the split or extend interaction. For split it then previews the pieces and
    /// asks for confirmation. Finally it re-validates and writes everything in one transaction.
    /// </summary>
    private static void ProcessBarCommand(bool split)
    {
        var document = AcadApplication.DocumentManager.MdiActiveDocument;
        if (document is null) { return; }
        var editor = document.Editor;
        var mode = split ? Messages.SplitOption : Messages.ExtendOption;
        try
        {
            var allocator = new MarkAllocator();
            var options = new PromptEntityOptions(Messages.PickBodyOfGalbeTorBar);
            options.SetRejectMessage(Messages.PleaseSelectAGalbeTorBar);
            options.AddAllowedClass(typeof(Polyline), true);
            var picked = editor.GetEntity(options);
            if (picked.Status != PromptStatus.OK) { return; }
            // Marks are compared ignoring case, so A1 and a1 count as the same mark.
            allocator.usedMarks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var source = (Polyline)transaction.GetObject(picked.ObjectId, OpenMode.ForRead);
                // Only bars owned by the current space are accepted.
                if (source.OwnerId != document.Database.CurrentSpaceId)
                {
                    throw new ArgumentException(Messages.GalbeTorBarOperationsAreAvailableOnlyInModelSpace);
                }
                allocator.original = BarCurveStorage.ReadDocument(source, transaction, true) ?? throw new ArgumentException(Messages.PickedBodyNotGalbeTorBar);
                BarBodyOperations.End(allocator.original, false);
                if (split)
                {
                    // Split is refused for a bar that has a distribution, belongs to a slab area,
                    // has distribution entities attached or has a slab record.
                    if (allocator.original.BarDistribution is not null
                        || allocator.original.SlabRebarAreaId is not null
                        || DistributionTools.HasDistribution(source, transaction)
                        || !SlabRebarStore.GetOrCreateRecordId(source, transaction).IsNull)
                    {
                        throw new ArgumentException(Messages.AssemblyEditWorksOnlyForMainBars);
                    }
                }
                var owner = (BlockTableRecord)transaction.GetObject(source.OwnerId, OpenMode.ForRead);
                // Every mark found on any entity in the owning space is recorded; entities without
                // a mark yield null and are skipped.
                foreach (ObjectId objectId in owner)
                {
                    if (transaction.GetObject(objectId, OpenMode.ForRead) is not Entity entity) { continue; }
                    var mark = GetBarMark(entity, transaction);
                    if (mark is not null) { allocator.usedMarks.Add(mark); }
                }
            }

            var unit = allocator.original.DrawingUnitMm;
            var unitName = unit == 10 ? Messages.CentimeterUnit :
                unit == 1000 ? Messages.MeterUnit : Messages.MillimeterUnit;
            IReadOnlyList<BarCurveDocument>? committed = null;
            if (split)
            {
                // Two consecutive NextFreeMark calls reserve the marks for the two pieces before
                // the options dialog opens.
                var splitState = new BarSplitState();
                splitState.allocator = allocator;
                splitState.firstMark = splitState.allocator.NextFreeMark();
                splitState.secondMark = splitState.allocator.NextFreeMark();
                using (var dialog = new BarSplitOptionsForm(splitState.allocator.original))
                {
                    if (AcadApplication.ShowModalDialog(dialog) != DialogResult.OK) { return; }

                    // The overlap is kept in millimetres and shown in drawing units; for example,
                    // 300 mm in a centimetre drawing displays as 30.
                    splitState.overlapMm = dialog.OverlapMm;
                    editor.WriteMessage(Messages.FirstPieceMarkPrefix + splitState.firstMark + Messages.SecondPieceMarkPrefix + splitState.secondMark
                        + Messages.EnterZeroForExactCutLengthPrefix + (splitState.overlapMm / unit).ToString(Messages.LengthFormat) + Messages.UnitSeparator + unitName + Messages.LineEnd);
                    using var splitJig = new BarSplitJig(Messages.PickSplitPointPrompt, unit, splitState.SplitAt, HighlightEntity, null);
                    // The drag repeats until the jig produces candidate pieces; cancelling ends
                    // the command, and a drag without candidates prints the jig's error and
                    // prompts again.
                    while (true)
                    {
                        if (editor.Drag(splitJig).Status != PromptStatus.OK) { return; }
                        var candidates = splitJig.Candidates;
                        if (candidates is not null) { committed = candidates; break; }
                        editor.WriteMessage(Messages.InformationPrefix + splitJig.Error);
                    }
                }
            }
            else
            {
                // The picked point is scaled into the model's millimetre coordinates; for example,
                // (12.5, 4) in a centimetre drawing becomes (125, 40), and SelectStart then
                // chooses which end is edited.
                var pickPoint = new GalbeTor.Geometry.Point2(picked.PickedPoint.X * unit, picked.PickedPoint.Y * unit);
                var fromStart = BarBodyOperations.SelectStart(allocator.original, pickPoint);
                var edited = PromptBarEdit(document, picked.ObjectId, allocator.original, fromStart, HighlightEntity);
                if (edited is null) { return; }
                committed = [edited];
            }

            // Each piece is reported with its mark, quantity and centerline length converted back
            // to drawing units.
            foreach (var piece in committed)
            {
                editor.WriteMessage(Messages.PieceMarkPrefix + piece.Mark + Messages.BarIncludesquantityPrefix + piece.Quantity + Messages.TheTotalLengthOfTheBarGroupPrefix
                    + (BarPathMeasurements.CenterlineLengthMm(piece) / unit).ToString(Messages.LengthFormat) + Messages.UnitSeparator + unitName + Messages.LineEnd);
            }

            if (split)
            {
                // Both previews live until the method exits; the second piece is also drawn in
                // colour index 4 so the two pieces can be told apart.
                using var firstPreview = new TransientPreview(editor, (entity, _) => HighlightEntity(entity));
                using var secondPreview = new TransientPreview(editor, (entity, _) =>
                {
                    HighlightEntity(entity);
                    entity.ColorIndex = 4;
                });
                firstPreview.Show(committed[0]);
                secondPreview.Show(committed[1]);
                var confirm = new PromptKeywordOptions(Messages.ConfirmSplitPrompt);
                confirm.Keywords.Add(Messages.ApplyKeyword);
                confirm.Keywords.Add(Messages.CancelKeyword);
                confirm.Keywords.Default = Messages.ApplyKeyword;
                confirm.AllowNone = true;
                var confirmResult = editor.GetKeywords(confirm);
                // Pressing Enter (None) or choosing Apply proceeds; the Cancel keyword or any
                // other prompt status ends the command with nothing written.
                if (confirmResult.Status is not (PromptStatus.None or PromptStatus.OK)
                    || confirmResult.StringResult == Messages.CancelKeyword)
                {
                    return;
                }
            }

            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var source = (Polyline)transaction.GetObject(picked.ObjectId, OpenMode.ForWrite);
                var current = BarCurveStorage.ReadDocument(source, transaction, true);
                // The picked bar must still serialize exactly as it did when first read, otherwise
                // the operation is refused.
                if (current is null || BarCurveCodec.Serialize(current) != BarCurveCodec.Serialize(allocator.original))
                {
                    throw new InvalidOperationException(Messages.SelectedBarWasEditedBeforeDividing);
                }
                var space = (BlockTableRecord)transaction.GetObject(source.OwnerId, OpenMode.ForWrite);
                // Every other bar polyline in the space is checked; a piece whose entity id or
                // mark matches an existing bar, ignoring case, aborts the whole write.
                foreach (ObjectId objectId in space)
                {
                    if (objectId == source.ObjectId) { continue; }
                    if (transaction.GetObject(objectId, OpenMode.ForRead) is not Polyline entity || !BarCurveStorage.HasDocument(entity, transaction)) { continue; }
                    var stored = BarCurveStorage.ReadDocument(entity, transaction, false);
                    if (stored is not null && committed.Any(m =>
                        string.Equals(m.EntityId, stored.EntityId, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(m.Mark, stored.Mark, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new InvalidOperationException(Messages.SelectedPieceCodeResultConflictsWithAnotherObject);
                    }
                }

                // The first piece replaces the source in place, so the original object keeps its
                // identity.
                PolylineConverter.ApplyToPolyline(source, committed[0]);
                BarCurveStorage.SaveDocument(source, transaction, committed[0], true, true);
                if (committed.Count == 2)
                {
                    // A second piece becomes a new polyline that copies the source's properties,
                    // gets its own bar data, and is linked to the source through a cross-section
                    // row.
                    using (var right = PolylineConverter.CreatePolyline(committed[1]))
                    {
                        right.SetDatabaseDefaults();
                        right.SetPropertiesFrom(source);
                        space.AppendEntity(right);
                        transaction.AddNewlyCreatedDBObject(right, true);
                        BarCurveStorage.WriteDocument(right, transaction, committed[1]);
                        CrossSectionLinks.AppendSourceRow(document.Database, transaction, source.ObjectId, right.ObjectId, committed[1].EntityId);
                    }
                }
                // Unlike the hook edit, marks are refreshed only in this space rather than in all
                // layouts.
                SectionBarSynchronizer.SyncSectionBars(space, transaction);
                BarSectionDrawing.RefreshSectionBlocks(document.Database, transaction);
                MarkPlacement.RefreshMarks(space, transaction, null);
                transaction.Commit();
                editor.Regen();
                editor.WriteMessage(Messages.BarOperationPrefix + mode + Messages.CompletedOriginalDesignInformationPreserved);
            }
        }
        catch (System.Exception ex)
        {
            // The error message names the mode, extend or split, that failed.
            editor.WriteMessage(Messages.BarOperationPrefix + mode + Messages.OperationErrorPrefix + ex.Message);
        }
    }

    [CommandMethod("GALBETOR_DISTRIBUTION")]
    public void DistributeBars()
    {
        // Once the guard passes, the command hands off to DistributeStirrups in this partial
        // class.
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }
        DistributeStirrups();
    }
}
