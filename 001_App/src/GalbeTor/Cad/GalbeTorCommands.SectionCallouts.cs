/*
 * Implements AutoCAD commands that rescale selected detail geometry, draw a section callout along
 * picked points, edit an existing callout and place section marks for a selection. Each public
 * command checks the license and calls a NoInlining Run method. That method checks the license
 * again, works on the active document and writes any exception message to the command line instead
 * of throwing it. Rescaling sorts the selection and builds a preview in a read transaction, shows
 * a modal dialog, then applies the chosen plan in a second transaction. Callout creation gathers
 * points with one jig, places the label with a second, then writes everything in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using App.BeamOutlines;
using App.BlockOverrules;
using Localization;
using GalbeTor.Core.Detailing;
using GalbeTor.Geometry;
using GalbeTor.UI.Forms;
using GalbeTor.UI.Settings;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GalbeTor.Cad;

public sealed partial class GalbeTorCommands {
    /// <summary>
    /// Rescales the selection. Entities are split into existing detail blocks, slab blocks, masks
    /// and everything else. One plan is shown in the dialog, and the result is applied to each
    /// group in its own way.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RunScaleDetail() {
        if (!LicenseGuard.EnsureLicensed()) return;
        var document = CoreApplication.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        try {
            var scaler = new DetailPathScaler();
            // Rescaling is refused in paper space before anything is prompted.
            if (LayoutUnits.IsPaperSpace(document.Database, document.Database.CurrentSpaceId, null)) throw new ArgumentException(Messages.Fh());
            var selection = document.Editor.GetSelection(new PromptSelectionOptions { MessageForAdding = Messages.FI() }, new SelectionFilter([new TypedValue((int)DxfCode.Start, Messages.Fi())]));
            if (selection.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
            var settings = GalbeTorSettingsStore.Load();
            // Distinct keeps a repeated pick from counting twice in the count passed to the dialog
            // and in the set differences below.
            var selectedIds = selection.Value.GetObjectIds()
                .Distinct().ToArray();
            ObjectId[] maskIds, unknownIds, relatedIds;
            var outlines = new List<IReadOnlyList<Point2>>();
            var readState = new DetailReadState();
            readState.scaler = scaler;
            using (var read = document.Database.TransactionManager.StartTransaction())
            {
                readState.read = read;
                var selectedEntities = DetailScaleHelper.GetEntities(selectedIds, read);
                // A single hidden entity aborts the whole command before anything is read or
                // changed.
                if (selectedEntities.Any(DelegateCache.Instance.IsHidden))
                    throw new ArgumentException(Messages.FJ());
                scaler.existing = selectedEntities.Where(readState.PassesBlockFilter).Select(DelegateCache.Instance.ObjectIdOf).ToArray();
                scaler.slabs = selectedEntities.OfType<BlockReference>().Where(readState.HasBlockOwner).Select(DelegateCache.Instance.BlockObjectIdOf).ToArray();
                maskIds = selectedEntities.Where(readState.IsUnclaimed).Select(DelegateCache.Instance.EntityObjectIdOf).ToArray();
                // Whatever falls into none of the three groups is left over. Each of these ids
                // later seeds a new detail block.
                unknownIds = selectedIds
                    .Except(scaler.existing)
                    .Except(scaler.slabs)
                    .Except(maskIds)
                    .ToArray();
                var currentSpace = (BlockTableRecord)read.GetObject(document.Database.CurrentSpaceId, OpenMode.ForRead);
                relatedIds = unknownIds.Length is 0 ? Array.Empty<ObjectId>() : DetailScaleHelper.CollectRelatedIds(unknownIds, currentSpace, read);
                // The masks are replaced by their expanded related set, so the preview, the
                // extents and the update all include the related entities.
                if (maskIds.Length is not 0) maskIds = DetailScaleHelper.CollectRelatedIds(maskIds, currentSpace, read);
                // The plan comes from the first existing block if there is one, otherwise from the
                // first slab, otherwise from the first mask. It is null when all three groups are
                // empty.
                var plan = scaler.existing.Length is not 0
                    ? DetailScaleHelper.ReadScaleRecord((BlockReference)read.GetObject(scaler.existing[0], OpenMode.ForRead), read).Plan
                    : scaler.slabs.Length is not 0
                        ? DetailScaling.ReadScalePlan((BlockReference)read.GetObject(scaler.slabs[0], OpenMode.ForRead), read)
                        : maskIds.Length is not 0
                            ? DetailScaleStorage.ReadScalePlan((Entity)read.GetObject(maskIds[0], OpenMode.ForRead), read)
                            : null;
                // With nothing stored, the default plan uses the settings' sheet scale and a
                // detail scale of 50.
                if (plan is null) plan = new DetailScalePlan { SheetScale = settings.DrawingPresentation.ScaleDenominator, DetailScale = 50 };
                scaler.plan = plan;
                // The sheet scale is always taken from the current settings, even for a plan read
                // from the drawing. For example, a stored 100 becomes 50 when the settings say 50.
                scaler.plan = scaler.plan with { SheetScale = settings.DrawingPresentation.ScaleDenominator };
                // Existing blocks add their member entities rather than the block reference
                // itself. Distinct drops ids reached by more than one route.
                var previewIds = relatedIds.Concat(maskIds).Concat(scaler.slabs).Concat(scaler.existing.SelectMany(readState.GetBlockMembers)).Distinct().ToArray();
                using var preview = ScaledPreview.Create(DetailScaleHelper.GetEntities(previewIds, read), read, scaler.plan, settings, false);
                // The outlines are copied into a list that outlives the transaction and the
                // disposed preview, because the dialog needs them after both are gone.
                outlines.AddRange(preview.GetOutlines().Select(scaler.ScalePath));
            }
            // The last argument is true when the selection contains any existing detail block or
            // slab.
            var dialog = new ScaleDetailForm(scaler.plan, outlines, selectedIds.Length, scaler.existing.Length + scaler.slabs.Length > 0);
            try
            {
                // If the dialog is cancelled, nothing is written, and the finally block still
                // disposes the dialog.
                if (Application.ShowModalDialog(dialog) != DialogResult.OK) return;
                var updateState = new DetailUpdateState();
                using (var update = document.Database.TransactionManager.StartTransaction())
                {
                    updateState.update = update;
                    foreach (var id in scaler.existing) {
                        var reference = (BlockReference)update.GetObject(id, OpenMode.ForRead);
                        var layer = (LayerTableRecord)update.GetObject(reference.LayerId, OpenMode.ForRead);
                        // A locked layer throws inside the uncommitted transaction, so blocks
                        // already synced in this loop are rolled back.
                        if (layer.IsLocked) throw new ArgumentException(Messages.Fj());
                        DetailScaleHelper.SyncDetailBlock(reference, update, dialog.Result, settings);
                    }
                    if (maskIds.Length is not 0) {
                        var masks = DetailScaleHelper.GetEntities(maskIds, update);
                        var extents = masks.Select(DelegateCache.Instance.GeometricExtentsOf).ToArray();
                        // The origin is the lower-left corner of all mask extents combined, at Z =
                        // 0. For example, minimum X values of 10 and 25 and minimum Y values of 5
                        // and -3 give (10, -3, 0).
                        var origin = new Point3d(extents.Min(DelegateCache.Instance.MinXOf), extents.Min(DelegateCache.Instance.MinYOf), 0);
                        foreach (var mask in masks) DetailScaleStorage.ApplyScalePlan(mask, update, dialog.Result, origin);
                    }
                    foreach (var id in scaler.slabs) DetailScaling.ApplyScalePlan((BlockReference)update.GetObject(id, OpenMode.ForRead), update, dialog.Result, settings);
                    if (relatedIds.Length is not 0)
                    {
                        var tracker = new CoverTracker();
                        var currentSpace = (BlockTableRecord)update.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite);
                        tracker.covered = new HashSet<ObjectId>();
                        // Each leftover id seeds one group in this order. An id already swept into
                        // an earlier group is skipped, so no entity ends up in two detail blocks.
                        // For example, if A and B are related, A creates a block holding both and
                        // B is skipped.
                        foreach (var id in unknownIds.OrderBy(updateState.NeedsUpdate))
                        {
                            if (tracker.covered.Contains(id)) continue;
                            var ids = DetailScaleHelper.CollectRelatedIds(new[] { id }, currentSpace, update).Where(tracker.IsNotCovered).ToArray();
                            // The value returned by CreateDetailBlock is disposed as soon as the
                            // covered set is updated.
                            using (DetailScaleHelper.CreateDetailBlock(currentSpace, update, ids, dialog.Result, Point3d.Origin, settings, 1, true))
                            {
                                tracker.covered.UnionWith(ids);
                            }
                        }
                    }
                    update.Commit();
                }
                // These steps run only after a successful commit. They mark the document pending,
                // clear the pickfirst set and regenerate the view.
                DocumentWatcher.MarkPending(document);
                document.Editor.SetImpliedSelection(Array.Empty<ObjectId>());
                document.Editor.Regen();
                document.Editor.WriteMessage(Messages.FK() + dialog.Result.DetailScale + Messages.Fk());
            }
            finally
            {
                dialog.Dispose();
            }
        }
        catch (System.Exception ex)
        {
            // A failure before Commit leaves both transactions uncommitted, so no partial changes
            // remain.
            document.Editor.WriteMessage(Messages.FL() + ex.Message);
        }
    }

    [CommandMethod("GALBETOR_SECTIONCALLOUT")]
    public void SectionCallout() {
        if (!LicenseGuard.EnsureLicensed()) return;
        RunSectionCallout();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RunSectionCallout() {
        if (!LicenseGuard.EnsureLicensed()) return;
        var document = CoreApplication.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        try {
            // Choosing the keyword at the first prompt switches to editing an existing callout.
            var options = new PromptPointOptions(Messages.Fl()) { Keywords = { Messages.DX() } };
            var result = document.Editor.GetPoint(options);
            if (result.Status == PromptStatus.Keyword) {
                EditSectionCallout();
                return;
            }
            if (result.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
            // The picked point is in UCS and is transformed to WCS, the system the jig points use.
            var points = new List<Point3d> { result.Value.TransformBy(document.Editor.CurrentUserCoordinateSystem) };
            while (true) {
            // A new jig is built on each pass over the current point list, and it is disposed at
            // the end of that pass.
            using var jig = new CalloutPointJig(points);
            var status = document.Editor.Drag(jig);
            if (jig.Error is { } error) throw new InvalidOperationException(error);
            // The undo keyword removes the last point but never the first one.
            if (jig.Keyword == Messages.FM()) {
                if (points.Count > 1) points.RemoveAt(points.Count - 1);
                continue;
            }
            // Finishing is accepted only once the path has at least two points. Otherwise
            // prompting continues.
            if (jig.Finished || jig.Keyword == Messages.j()) {
                if (points.Count >= 2) break;
                continue;
            }
            if (status.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
            // Points must lie in the Z = 0 plane, within 1e-7.
            if (Math.Abs(jig.End.Z) > 1e-7) throw new ArgumentException(Messages.Fm());
            // A point that coincides with the previous one is skipped and not added.
            if (jig.End.DistanceTo(points[^1]) < 1e-7) continue;
            points.Add(jig.End);
            // The path is capped at 1000 points.
            if (points.Count >= 1000) break;
            }
            // The first point is checked here because the loop only checks points added after it.
            if (Math.Abs(points[0].Z) > 1e-7) throw new ArgumentException(Messages.Fm());
            var settings = GalbeTorSettingsStore.Load();
            var unit = LayoutUnits.GetPlotScale(document.Database, document.Database.CurrentSpaceId, settings.LengthUnit);
            // Points are converted by the plot-scale unit. For example, with a unit of 10, (1.5,
            // 2) becomes (15, 20).
            var userPoints = points.Select(p => new Point2(p.X * unit, p.Y * unit)).ToArray();
            var calloutOptions = new SectionCalloutOptions { Label = SectionCalloutFactory.NextSectionLabel(document.Database, settings.SectionCallouts.LabelSequence), ScaleDenominator = settings.DrawingPresentation.ScaleDenominator };
            var style = settings.DrawingPresentation.Callouts(settings.SectionCallouts, LayoutUnits.IsPaperSpace(document.Database, document.Database.CurrentSpaceId, null));
            // Apart from one exempt name, the style's linetype must already exist in the drawing's
            // dash patterns. Otherwise the error message names the missing linetype.
            if (style.LinetypeName != Messages.FN() && !ReadLinetypeDashPatterns(document.Database).ContainsKey(style.LinetypeName)) throw new ArgumentException(Messages.Fn() + style.LinetypeName + Messages.FO());
            using var preview = new CalloutPlacementJig(calloutOptions, style, unit, points[0], userPoints, document.Database);
            if (document.Editor.Drag(preview).Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
            // The write transaction opens only after the placement is accepted, so cancelling the
            // jig changes nothing.
            using var write = document.Database.TransactionManager.StartTransaction();
            var space = (BlockTableRecord)write.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite);
            SectionCalloutFactory.CreateCallout(space, write, userPoints, preview.Position, calloutOptions, style, unit);
            write.Commit();
            document.Editor.Regen();
            document.Editor.WriteMessage(Messages.Fo());
        }
        catch (System.Exception ex)
        {
            document.Editor.WriteMessage(Messages.FP() + ex.Message);
        }
    }

    [CommandMethod("GALBETOR_EDITSECTIONCALLOUT")]
    public void EditSectionCallout() {
        if (!LicenseGuard.EnsureLicensed()) return;
        RunEditSectionCallout();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RunEditSectionCallout() {
        if (!LicenseGuard.EnsureLicensed()) return;
        EditCalloutEntity(ObjectId.Null);
    }

    /// <summary>
    /// A null id is passed through to PromptForEntity; the edit command uses it.
    /// </summary>
    private void EditCalloutEntity(ObjectId id) {
        var document = CoreApplication.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        try {
            var callout = PromptForEntity(id, Messages.Fp());
            if (callout.IsNull) return;
            ObjectId target;
            SectionCalloutFactory.Record record;
            Point2[] targetPoints;
            SectionCalloutForm dialog;
            using (var read = document.Database.TransactionManager.StartTransaction()) {
                target = SectionCalloutFactory.GetCalloutId((Entity)read.GetObject(callout, OpenMode.ForRead), read);
                // The callout must resolve to a live Polyline, which holds the stored record.
                if (target.IsNull || target.IsErased || read.GetObject(target, OpenMode.ForRead) is not Polyline targetLine) throw new ArgumentException(Messages.FQ());
                record = SectionCalloutFactory.ReadCalloutRecord(targetLine, read) ?? throw new ArgumentException(Messages.Fq());
                // The vertices are rescaled with the unit stored in the record, so the dialog
                // shows them in that unit.
                targetPoints = SectionCalloutFactory.GetScaledVertices(targetLine, record.UnitMm);
            }
            dialog = new SectionCalloutForm(record.Options, record.Style, GalbeTorSettingsStore.Load().LengthUnit, targetPoints, ReadLinetypeDashPatterns(document.Database));
            using (dialog)
            {
                if (Application.ShowModalDialog(dialog) != DialogResult.OK) return;
                using var write = document.Database.TransactionManager.StartTransaction();
                // Only Options and Style are replaced. Every other field of the stored record is
                // kept.
                SectionCalloutFactory.ApplyCalloutGeometry((Polyline)write.GetObject(target, OpenMode.ForWrite), write, record with { Options = dialog.ResultOptions, Style = dialog.ResultStyle });
                // Refreshing with null updates callouts across the database, not just this one.
                SectionCalloutFactory.RefreshCallouts(document.Database, write, null);
                write.Commit();
                document.Editor.Regen();
            }
        }
        catch (System.Exception ex)
        {
            document.Editor.WriteMessage(Messages.FR() + ex.Message);
        }
    }

    [CommandMethod("GALBETOR_SECTIONMARKS")]
    public void SectionMarks() {
        if (!LicenseGuard.EnsureLicensed()) return;
        RunSectionMarks();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RunSectionMarks() {
        if (!LicenseGuard.EnsureLicensed()) return;
        var document = CoreApplication.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        try {
            var options = new PromptSelectionOptions { MessageForAdding = Messages.Fr() };
            var selection = document.Editor.GetSelection(options, new SelectionFilter([new TypedValue((int)DxfCode.Start, Messages.FS())]));
            if (selection.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
            // The filtered ids go to PlaceSelectedBarDetail. Any exception it raises is reported
            // by the catch below.
            PlaceSelectedBarDetail(document, selection.Value.GetObjectIds());
        }
        catch (System.Exception ex)
        {
            document.Editor.WriteMessage(Messages.Fs() + ex.Message);
        }
    }
}
