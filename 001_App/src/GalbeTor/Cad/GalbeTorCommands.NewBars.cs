/*
 * Implements the interactive AutoCAD commands that create and edit rebar shapes, stirrups and
 * rebar cross-section blocks. Each public command checks the license, then calls a private worker
 * that checks it again. Every flow follows the same order: read drawing data in a transaction that
 * is never committed, show a modal form with no transaction open, then write the result in a new
 * transaction and regenerate. Free bars are first sketched segment by segment with a rubber-band
 * jig, then refined in a form whose changes redraw a transient preview. Stirrups are positioned
 * with a drag jig before placement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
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
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GalbeTor.Cad
{
    public sealed partial class GalbeTorCommands
    {
        /// <summary>
        /// Edits the settings of an existing dimensioned rebar, starting from any polyline that
        /// belongs to it. The first transaction only reads and is never committed. The exception
        /// for a missing record is not caught here, so it reaches the caller.
        /// </summary>
        private void EditRebar(ObjectId idPolyline)
        {
            Document doc = CoreApplication.DocumentManager.MdiActiveDocument; if (doc == null) return;
            ConstructiveRebarDimensioner.Record record; ObjectId id;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // The picked polyline may not be the entity that holds the record, so the owner is
                // resolved first and all later reads and writes use that id.
                id = ConstructiveRebarDimensioner.ResolveOwnerId((Entity)tr.GetObject(idPolyline, OpenMode.ForRead), tr);
                record = ConstructiveRebarDimensioner.ReadRecord((Entity)tr.GetObject(id, OpenMode.ForRead), tr) ?? throw new ArgumentException(Localization.Messages.Cg());
            }
            // Chooses the unit label from the stored unit size: 10 gives one text, 1000 another,
            // and every other value, such as 1, falls through to the third.
            string unitText = record.UnitMm == 10 ? Localization.Messages.aH() : record.UnitMm == 1000 ? Localization.Messages.ag() : Localization.Messages.aG();
            using (var form = new ConstructiveRebarForm(record.Options, unitText))
            {
                // The element catalogue is rebuilt from the current drawing, and the callback lets
                // the form start a catalogue pick against the same database.
                form.ConfigureElements(CatalogueStore.RebuildCatalogue(doc.Database), () => PickElementCatalogue(doc.Database));
                // Cancelling, or closing without a result, leaves the drawing untouched.
                if (CoreApplication.ShowModalDialog(form) != DialogResult.OK || form.Result == null) return;
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // The record is copied with only its options replaced, so stored fields such
                    // as the unit are kept. The owner is cast to Polyline, so any other entity
                    // type fails with a cast exception.
                    ConstructiveRebarDimensioner.UpdateDimensionLength((Polyline)tr.GetObject(id, OpenMode.ForWrite), tr, record with { Options = form.Result });
                    // The commit comes before the regen so the redraw shows the new geometry.
                    tr.Commit(); doc.Editor.Regen();
                }
            }
        }

        /// <summary>
        /// Command entry point. After the license check it hands off to the worker method.
        /// </summary>
        [CommandMethod("GALBETOR_CROSSSECTION")]
        public void CrossSection()
        {
            if (!LicenseGuard.EnsureLicensed()) return;
            CreateCrossSection();
        }

        /// <summary>
        /// Not inlined and rechecks the license, so calling the worker directly still passes the
        /// guard.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void CreateCrossSection()
        {
            if (!LicenseGuard.EnsureLicensed()) return;
            Document document = CoreApplication.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            // Every failure below is logged with its stack trace and reported on the command line.
            try
            {
                CrossSectionState state = new CrossSectionState();
                // Cross sections can only be cut in model space. Paper space is rejected before
                // any prompt.
                if (LayoutUnits.IsPaperSpace(document.Database, document.Database.CurrentSpaceId, null)) throw new ArgumentException(Localization.Messages.CH());
                GalbeTorSettings settings = GalbeTorSettingsStore.Load();
                // The unit factor converts between drawing units and the cut coordinates. Later
                // code divides by it to return to drawing coordinates.
                state.unit = DocumentStartup.GetUnitFactor(document.Database, settings.LengthUnit);

                PromptPointResult point = document.Editor.GetPoint(Localization.Messages.Ch());
                if (point.Status != PromptStatus.OK) return;
                // The second point is rubber-banded from the first, so together they define the
                // cut line.
                PromptPointOptions rearOptions = new PromptPointOptions(Localization.Messages.CI()) { UseBasePoint = true, BasePoint = point.Value };
                PromptPointResult rear = document.Editor.GetPoint(rearOptions);
                if (rear.Status != PromptStatus.OK) return;
                Point2 start = state.ToPoint2(point.Value), end = state.ToPoint2(rear.Value);
                CrossSectionLinks.Discovery discovery;
                ObjectId selectedLinkId;
                BarCurveDocument[] discoveredBars;
                ObjectId[] discoveredIds;
                CrossSectionOptions options;
                // First discovery finds the link that the raw cut crosses. The transaction only
                // reads.
                using (var tr = document.Database.TransactionManager.StartTransaction()) discovery = CrossSectionLinks.DiscoverPlacedBars(document.Database, tr, document.Database.CurrentSpaceId, start, end, state.unit, default(ObjectId));
                (start, end) = RebarCrossSection.BalancedCut(discovery.Link, start, end, CrossSectionLinks.GetCalloutClearance());
                // Discovery runs again on the adjusted cut, passing the earlier link id so the
                // same link is kept while its bars are collected.
                using (var tr = document.Database.TransactionManager.StartTransaction()) discovery = CrossSectionLinks.DiscoverPlacedBars(document.Database, tr, document.Database.CurrentSpaceId, start, end, state.unit, discovery.LinkId);
                state.link = discovery.Link;
                selectedLinkId = discovery.LinkId; discoveredBars = discovery.Bars; discoveredIds = discovery.BarIds;
                // Seeds the form. Cover falls back to 30 when the link has no nominal cover, and
                // detail and sheet scale both start from the same denominator.
                options = new CrossSectionOptions
                {
                    StirrupColorHex = discovery.StirrupColor,
                    SourceColors = discovery.SourceColors,
                    Placements = discovery.Placements,
                    DetailScale = settings.DrawingPresentation.ScaleDenominator,
                    AutoDiscover = true,
                    Label = SectionCalloutFactory.NextSectionLabel(document.Database, Localization.Messages.Ci()),
                    CoverMm = state.link.NominalCoverMm ?? 30,
                    SheetScale = settings.DrawingPresentation.ScaleDenominator,
                    Rows = discoveredBars.Select(state.ToCrossSectionRow).ToArray()
                };
                using var form = new CrossSectionForm(state.link, discoveredBars, start, end, options);
                if (CoreApplication.ShowModalDialog(form) != DialogResult.OK || form.Result == null) return;
                // The section geometry is built from the options the user confirmed, not from the
                // seeded ones.
                CrossSectionResult result = RebarCrossSection.Build(state.link, discoveredBars, start, end, form.Result);
                using var transaction = document.Database.TransactionManager.StartTransaction();
                // A locked, frozen or hidden current layer aborts before the block is built. The
                // transaction is then disposed without a commit.
                LayerTableRecord layer = (LayerTableRecord)transaction.GetObject(document.Database.Clayer, OpenMode.ForRead); if (layer.IsLocked || layer.IsFrozen || layer.IsOff) throw new ArgumentException(Localization.Messages.CJ());
                using BlockReference block = CrossSectionLinks.CreateCrossSectionBlock(document.Database, transaction, result, form.Result, state.unit);
                // If the placement drag is cancelled, the method returns without a commit, so
                // neither the block nor the callout is written.
                if (!new BlockPlacementJig(block, Localization.Messages.Cj(), state.unit, null).RunDrag(document.Editor)) return;
                BlockTableRecord currentSpace = (BlockTableRecord)transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite);
                // The block must be appended to the space before the transaction is told about it
                // as a new object.
                currentSpace.AppendEntity(block); transaction.AddNewlyCreatedDBObject(block, true);
                // The callout text point is offset 100 cut units above the cut end, then scaled.
                // For example, with unit 10 and end (5000, 2000) it lands at (500, 210, 0). Both
                // arrow directions follow the single reverse-view choice.
                var callout = new SectionCalloutOptions { ScaleDenominator = form.Result.DetailScale, Label = form.Result.Label, ReverseStart = form.Result.ReverseView, ReverseEnd = form.Result.ReverseView }; var calloutId = SectionCalloutFactory.CreateCallout(currentSpace, transaction, new[] { start, end }, new Point3d(end.X / state.unit, end.Y / state.unit + 100/state.unit,0), callout, settings.DrawingPresentation.Callouts(settings.SectionCallouts, false), state.unit);
                // Cover tracking is on only when the link has a nominal cover within 0.001 of the
                // chosen cover. Nominal 30 with chosen 30 tracks; chosen 35, or no nominal cover,
                // does not.
                CrossSectionLinks.StoreLinkReferences(block, transaction, selectedLinkId, calloutId, discoveredIds, new CrossSectionLinks.Record(1, form.Result, state.unit, discoveredBars.Select(x=>x.EntityId).ToArray(), state.link.NominalCoverMm is double c && Math.Abs(c-form.Result.CoverMm)<0.001, Localization.Messages.CK()));
                // Linked sections are refreshed inside the same transaction, so they are committed
                // together with the new block.
                CrossSectionLinks.RefreshCrossSections(document.Database, transaction); transaction.Commit(); document.Editor.Regen();
                document.Editor.WriteMessage(Localization.Messages.Ck());
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(Localization.Messages.CL() + ex.StackTrace, ex);
                document.Editor.WriteMessage(Localization.Messages.Cl() + ex.Message);
            }
        }

        /// <summary>
        /// Reopens an existing cross-section block, lets the user change its options, and rewrites
        /// both the stored record and the linked callout. The document is not checked for null
        /// here.
        /// </summary>
        private static void EditCrossSection(ObjectId idBlock)
        {
            Document document = CoreApplication.DocumentManager.MdiActiveDocument;
            try
            {
                CrossSectionLinks.Record record;
                BarCurveDocument link; BarCurveDocument[] bars; Point2 start, end; CrossSectionOptions old;
                using (var tr = document.Database.TransactionManager.StartTransaction())
                {
                    var source = (BlockReference)tr.GetObject(idBlock, OpenMode.ForRead);
                    // Link, bars, cut points and previous options are all rebuilt from the stored
                    // record, and the form starts from the old options.
                    record = CrossSectionLinks.Read(source, tr)!;
                    (link, bars, start, end, old, _, _) = CrossSectionLinks.Load(source, tr, record);
                }
                using var form = new CrossSectionForm(link, bars, start, end, old);
                if (CoreApplication.ShowModalDialog(form) != DialogResult.OK || form.Result == null) return;
                using var transaction = document.Database.TransactionManager.StartTransaction();
                BlockReference block = (BlockReference)transaction.GetObject(idBlock, OpenMode.ForWrite);
                // Editing is blocked only by a locked layer. Creation also rejects frozen and
                // hidden layers.
                LayerTableRecord layer = (LayerTableRecord)transaction.GetObject(block.LayerId, OpenMode.ForRead); if (layer.IsLocked) throw new ArgumentException(Localization.Messages.CM());
                string[] sourceIds = bars.Select(bar => bar.EntityId).ToArray();
                // Source ids and the cover-tracking flag are recomputed from the reloaded bars and
                // the new options, using the same 0.001 tolerance as creation.
                CrossSectionLinks.Write(block, transaction, record with { Options = form.Result, SourceIds = sourceIds, FollowCover = link.NominalCoverMm is double c && Math.Abs(c - form.Result.CoverMm) < 0.001, Fingerprint = Localization.Messages.CK() });
                var calloutResult = form.Result;
                // The callout is found through the id linked on the block, not by searching the
                // drawing.
                ObjectId calloutId = BeamOutlineHelper.GetLinkedId(block, transaction, Localization.Messages.Cm());
                var calloutPoly = (Polyline)transaction.GetObject(calloutId, OpenMode.ForRead);
                SectionCalloutFactory.Record calloutRecord = SectionCalloutFactory.ReadCalloutRecord(calloutPoly, transaction);
                // Only scale, label and the two reverse flags change on the callout. The rest of
                // its stored options and record are kept.
                SectionCalloutFactory.ApplyCalloutGeometry(calloutPoly, transaction, calloutRecord with { Options = calloutRecord.Options with { ScaleDenominator = calloutResult.DetailScale, Label = calloutResult.Label, ReverseStart = calloutResult.ReverseView, ReverseEnd = calloutResult.ReverseView } });
                // All callouts and then all cross sections are refreshed before the single commit.
                SectionCalloutFactory.RefreshCallouts(document.Database, transaction, null);
                CrossSectionLinks.RefreshCrossSections(document.Database, transaction);
                transaction.Commit(); document.Editor.Regen();
            }
            catch (System.Exception ex)
            {
                // Unlike creation, errors here are only reported on the command line and are not
                // logged.
                document.Editor.WriteMessage(Localization.Messages.CN() + ex.Message);
            }
        }

        [CommandMethod("GALBETOR_NEWBAR")]
        public void NewBar()
        {
            if (!LicenseGuard.EnsureLicensed()) return;
            DrawDefaultBar();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void DrawDefaultBar()
        {
            if (!LicenseGuard.EnsureLicensed()) return;
            // The kind text passed here decides the prompt text and the bar style used while
            // sketching.
            DrawBar(Localization.Messages.S());
        }

        [CommandMethod("GALBETOR_NEWSTIRRUP")]
        public void NewStirrup()
        {
            if (!LicenseGuard.EnsureLicensed()) return;
            CreateStirrup();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void CreateStirrup()
        {
            if (!LicenseGuard.EnsureLicensed()) return;
            PlaceStirrup();
        }

        /// <summary>
        /// Sketches a bar path with a rubber-band jig, refines it in a form with a live transient
        /// preview, then places the accepted bar. Points are gathered in drawing units and scaled
        /// by the drawing factor before the form sees them.
        /// </summary>
        private static void DrawBar(string kind)
        {
            NewBarState state = new NewBarState();
            Document document = CoreApplication.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            state.editor = document.Editor;
            try
            {
                state.settings = GalbeTorSettingsStore.Load();
            }
            catch (System.Exception ex)
            {
                // Settings are required for units and style, so a load failure ends the command
                // after the message.
                state.editor.WriteMessage(Localization.Messages.Cn() + ex.Message);
                return;
            }

            state.drawingFactor = DocumentStartup.GetUnitFactor(document.Database, state.settings.LengthUnit);
            // The prompt differs when the kind equals the text that PlaceStirrup uses for its
            // style.
            PromptPointResult firstPrompt = state.editor.GetPoint(
                kind == Localization.Messages.Bc()
                    ? Localization.Messages.Co()
                    : Localization.Messages.CO());
            if (firstPrompt.Status != PromptStatus.OK) return;
            // Points off the XY plane are rejected without a message. With factor 10, Z = 0.002
            // gives 0.02, which is over the 0.01 limit.
            if (Math.Abs(firstPrompt.Value.Z * state.drawingFactor) > 0.01) return;

            // The last anchor is always the start of the next segment. For arcs it is the computed
            // arc end, not the raw cursor.
            List<Point2> anchors = new List<Point2> { new Point2(firstPrompt.Value.X, firstPrompt.Value.Y) };
            List<BarPathSegment> path = new List<BarPathSegment>();
            using (var previewPolyline = new Polyline())
            {
                previewPolyline.SetDatabaseDefaults();
                ApplyBarStyle(previewPolyline, state.settings, false, kind);
                using (var caretDraft = new PolylineWriter(document.Database))
                {
                    var rubberBand = new PolylinePreviewJig(previewPolyline, firstPrompt.Value, state.drawingFactor, caretDraft.SyncVertices);
                    // Each pass runs one drag. The loop ends on the finish mode, or on Enter once
                    // at least one segment exists.
                    while (true)
                    {
                        PromptResult result = rubberBand.RunDrag(state.editor);
                        if (rubberBand.RequestedMode == Localization.Messages.j() || (rubberBand.FinishedByEnter && path.Count > 0)) break;
                        // Arc mode takes two more picks: a via point, then an end point. Both
                        // start from the current last anchor.
                        if (rubberBand.RequestedMode == Localization.Messages.J())
                        {
                            // The path is capped at 10000 segments. Reaching the cap ends the
                            // whole command.
                            if (path.Count >= 10000)
                            {
                                state.editor.WriteMessage(Localization.Messages.CP());
                                return;
                            }

                            Point2 arcStart = anchors[anchors.Count - 1];
                            rubberBand.BeginArcVia();
                            PromptResult arcInChoice = rubberBand.RunDrag(state.editor);
                            if (rubberBand.FinishedByEnter && path.Count > 0) break;
                            // A cancelled or too-short via pick ends the whole command, not just
                            // the arc.
                            if (arcInChoice.Status != PromptStatus.OK || !rubberBand.HasMovedEnough()) return;

                            Point2 arcIn = new Point2(rubberBand.Candidate.X, rubberBand.Candidate.Y);
                            rubberBand.SetArcVia(arcIn);
                            // The end pick repeats until it yields a valid arc. A short move, a
                            // missing bulge or an ArgumentException from the arc builder shows a
                            // message and asks again.
                            while (true)
                            {
                                PromptResult arcOutChoice = rubberBand.RunDrag(state.editor);
                                if (rubberBand.FinishedByEnter && path.Count > 0) break;
                                if (arcOutChoice.Status != PromptStatus.OK) return;
                                if (!rubberBand.HasMovedEnough() || !rubberBand.TryGetBulge(out double bulge)) { state.editor.WriteMessage(Localization.Messages.Cp()); continue; }
                                try
                                {
                                    BarPathSegment arc = BarThreePointArc.Create(arcStart, arcIn, new Point2(rubberBand.Candidate.X, rubberBand.Candidate.Y));
                                    path.Add(arc);
                                    anchors.Add(arc.EndMm);
                                    // The jig continues from the arc's computed end, using the
                                    // bulge measured during the drag.
                                    rubberBand.AcceptArcPoint(new Point2d(arc.EndMm.X, arc.EndMm.Y), bulge);
                                    break;
                                }
                                catch (ArgumentException ex)
                                {
                                    state.editor.WriteMessage(Localization.Messages.CQ() + ex.Message);
                                }
                            }
                            // Enter during an arc ends sketching once the inner loop has exited.
                            if (rubberBand.FinishedByEnter) break;
                            continue;
                        }
                        if (result.Status != PromptStatus.OK) return;
                        // Cursor moves too small to count are ignored, and the loop simply drags
                        // again without adding a vertex.
                        if (rubberBand.HasMovedEnough())
                        {
                            if (path.Count >= 10000)
                            {
                                state.editor.WriteMessage(Localization.Messages.CP());
                                return;
                            }

                            Point2 start = anchors[anchors.Count - 1];
                            Point2 next = new Point2(rubberBand.Candidate.X, rubberBand.Candidate.Y);
                            path.Add(new BarPathSegment
                            {
                                Kind = Localization.Messages.i(),
                                StartMm = start,
                                EndMm = next
                            });
                            anchors.Add(next);
                            rubberBand.AcceptPoint();
                        }
                    }

                    rubberBand.RemoveLastVertex();
                }
            }

            // Nothing is placed when no segment was drawn.
            if (path.Count == 0) return;

            // The form gets the next free mark and the path scaled by the drawing factor.
            NewBarForm form = new NewBarForm(
                NextFreeMark(document.Database),
                DrawingUnits.ScalePath(path, state.drawingFactor),
                kind);
            try
            {
                ConfigureNewBarForm(form, document.Database);
                state.draft = new TransientPreview(
                    state.editor,
                    state.ApplyModelStyle);
                try
                {
                    // The form itself is deliberately draft-only. CAD truth is published only when
                    // the existing Accept/OK action closes with DialogResult.OK.
                    state.previewErrorReported = false;
                    // An invalid first preview is reported but does not stop the dialog from
                    // opening.
                    try
                    {
                        state.PreviewModel(form.CreateBarDocument());
                    }
                    catch (ArgumentException ex)
                    {
                        state.editor.WriteMessage(Localization.Messages.bg() + ex.Message);
                    }

                    // Every later change in the form redraws the transient preview. Nothing is
                    // written to the drawing until OK.
                    form.PreviewChanged += state.PreviewModel;
                    if (CoreApplication.ShowModalDialog(form) != DialogResult.OK) return;

                    // The accepted document is stamped with the drawing factor used for sketching.
                    BarCurveDocument accepted = form.AcceptedDocument with { DrawingUnitMm = state.drawingFactor };
                    state.draft.Show(null);
                    PlaceBar(document.Database, state.editor, accepted, state.settings, default(ObjectId));
                }
                finally
                {
                    // The preview is disposed on OK, on cancel and on error alike.
                    state.draft?.Dispose();
                }
            }
            finally
            {
                form?.Dispose();
            }
        }

        /// <summary>
        /// Creates a stirrup from a dialog, lets the user drag it into place together with its
        /// outline, and then places it as a bar. Any failure is shown both on the command line and
        /// in a message box.
        /// </summary>
        private static void PlaceStirrup()
        {
            Document document = CoreApplication.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            Editor editor = document.Editor;
            try
            {
                GalbeTorSettings settings = GalbeTorSettingsStore.Load();
                using (var dialog = StirrupForm.CreateNew(NextFreeMark(document.Database)))
                {
                    ConfigureStirrupForm(dialog, document.Database);
                    if (CoreApplication.ShowModalDialog(dialog) != DialogResult.OK) return;
                    // The accepted stirrup is stamped with the current unit factor. The
                    // conversions below divide and multiply by it.
                    BarCurveDocument accepted = dialog.AcceptedDocument with { DrawingUnitMm = DocumentStartup.GetUnitFactor(document.Database, settings.LengthUnit) };
                    using (var shape = PolylineConverter.CreatePolyline(accepted))
                    {
                        shape.SetDatabaseDefaults();
                        ApplyBarStyle(shape, settings, false, Localization.Messages.Bc());
                        using (var cover = BeamOutlineHelper.CreateOutlinePolyline(accepted))
                        {
                            Point2 anchor = StirrupPlacement.AnchorMm(accepted);
                            // The start position converts the anchor to drawing units. For
                            // example, anchor (250, 400) with factor 10 starts the drag at (25,
                            // 40, 0).
                            var jig = new StirrupDragJig(shape, new Point3d(anchor.X / accepted.DrawingUnitMm, anchor.Y / accepted.DrawingUnitMm, 0), cover, accepted.DrawingUnitMm);
                            if (editor.Drag(jig).Status != PromptStatus.OK)
                            {
                                // A plain cancel is silent. A message appears only when the jig
                                // reports an invalid plane.
                                if (jig.InvalidPlane) editor.WriteMessage(Localization.Messages.Cq());
                                return;
                            }

                            // The final jig position is scaled back by the same factor, reversing
                            // the earlier conversion, before the stirrup is moved there.
                            accepted = StirrupPlacement.PlaceAt(accepted, new Point2(jig.Position.X * accepted.DrawingUnitMm, jig.Position.Y * accepted.DrawingUnitMm));
                            // The moved document is validated before placement, so an invalid
                            // result throws into the handler below instead of being drawn.
                            accepted.Validate();
                            PlaceBar(document.Database, editor, accepted, settings, default(ObjectId));
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                editor.WriteMessage(Localization.Messages.CR() + ex.Message);
                MessageBox.Show(ex.Message, Localization.Messages.Cr(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
