/*
 * Part of the AutoCAD command class: it edits a bar curve's stirrup distribution through dialogs,
 * and it supplies drawing, picking and jig helpers for interactive commands. The distribution edit
 * scans the current space for eligible polylines in one transaction and then shows a form; edits
 * to the source bar go through a nested bar dialog. A second transaction then checks that the
 * polyline was not changed meanwhile, writes the new document, erases dependent block references
 * and refreshes distributions, section blocks and marks before committing. The geometry helpers
 * scale or map coordinates into millimetre model units and reject input that lies off the expected
 * plane. The jigs draw temporary Line and Circle objects; some snap the dragged point to nearby
 * targets, and some record keywords or errors for the caller to read after the drag.
 */
using System.Collections.Concurrent;
using App.BeamOutlines;
using App.BlockOverrules;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
using GalbeTor.UI.Forms;
using GalbeTor.UI.Settings;
using Color = Autodesk.AutoCAD.Colors.Color;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using GalbeTorApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace GalbeTor.Cad;

public sealed partial class GalbeTorCommands
{
    /// <summary>
    /// Lets the user pick an eligible bar curve, or only the one whose handle matches selectedKey
    /// ignoring case, and give it a stirrup distribution. Returns quietly when there is no active
    /// document or the dialog is cancelled. Throws ArgumentException when nothing qualifies, and
    /// InvalidOperationException when the stored data changed meanwhile or the new mark clashes.
    /// </summary>
    private static void EditBarCurveDistribution(StirrupDistribution distribution, string? selectedKey)
    {
        var doc = GalbeTorApp.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            return;
        }
        var choices = new List<TrapezoidalBarChoice>();
        // The ObjectId is kept per handle so the second transaction can reopen the chosen polyline
        // after the scan transaction has closed.
        var idsByKey = new Dictionary<string, ObjectId>();
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
            foreach (ObjectId id in space)
            {
                if (id.IsErased) continue;
                if (tr.GetObject(id, OpenMode.ForRead) is not Polyline polyline || !BarCurveStorage.HasDocument(polyline, tr)) continue;
                if (selectedKey != null && !string.Equals(polyline.Handle.ToString(), selectedKey, StringComparison.OrdinalIgnoreCase)) continue;
                var model = BarCurveStorage.ReadDocument(polyline, tr, true);
                // A document that cannot be read, has a different role, has a mark longer than 94
                // characters or has more than 128 segments is skipped, so the scan does not fail.
                if (model == null || model.ReinforcementRole != "<reinforcement-role>" || model.Mark.Length > 94 || model.Segments.Count > 128) continue;
                if (!model.Segments.Any(s => s.Kind == "<segment-kind>")) continue;
                var key = polyline.Handle.ToString();
                choices.Add(new TrapezoidalBarChoice(key, model));
                idsByKey[key] = id;
            }
        }
        if (choices.Count == 0)
        {
            throw new ArgumentException("No bar curve eligible for a distribution was found.");
        }
        // When a key was given, only the matching choice is offered; otherwise every eligible bar
        // is listed.
        IReadOnlyList<TrapezoidalBarChoice> offered = selectedKey != null ? choices.Where(c => string.Equals(c.Key, selectedKey, StringComparison.OrdinalIgnoreCase)).ToArray() : choices;
        using var form = new TrapezoidalDistributionForm(offered, distribution, GalbeTorSettingsStore.Load().LengthUnit, selectedKey);
        // Callback for editing the source bar inside the distribution form; it returns the
        // accepted document, or null when the nested dialog is cancelled.
        form.SourceEditor = model =>
        {
            using var editor = new NewBarForm(model);
            ConfigureNewBarForm(editor, doc.Database);
            editor.ValidateForSave += candidate =>
            {
                // Rejects a candidate whose role was changed, so the edited source still meets the
                // role filter used by the scan.
                if (candidate.ReinforcementRole != "<reinforcement-role>")
                {
                    throw new ArgumentException("The bar does not have the required reinforcement role.");
                }
                SectionBarSynchronizer.RebuildSectionLayout(doc.Database, candidate);
            };
            return GalbeTorApp.ShowModalDialog(editor) == System.Windows.Forms.DialogResult.OK ? editor.AcceptedDocument : null;
        };
        if (GalbeTorApp.ShowModalDialog(form) != System.Windows.Forms.DialogResult.OK || form.AcceptedPlan is not { } plan || form.SelectedBarKey is not { } chosen)
        {
            return;
        }
        // The snapshot read during the scan; Single throws if the chosen key is not among the
        // scanned choices.
        var source = choices.Single(c => c.Key == chosen).Document;
        // All bar documents are collected before the write transaction opens, so the schedule
        // below can be built with the updated bar substituted in.
        var models = CollectBarCurves(doc, null);
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var polyline = (Polyline)tr.GetObject(idsByKey[chosen], OpenMode.ForWrite);
            var live = BarCurveStorage.ReadDocument(polyline, tr, true) ?? throw new InvalidOperationException("The bar curve data could not be read.");
            // Comparing serialized forms detects edits made while the modal dialog was open. For
            // example, a mark changed by another command alters the serialization, and the method
            // aborts before anything is written.
            if (BarCurveCodec.Serialize(live) != BarCurveCodec.Serialize(source))
            {
                throw new InvalidOperationException("The bar curve was changed while the dialog was open.");
            }
            // The dialog's edited source is used if there is one, otherwise the live document.
            // EntityId always comes from the live document, so the bar keeps its identity.
            // Quantity follows the plan: a plan with 5 stations gives Quantity 5.
            var updated = (form.AcceptedSource ?? live) with { SchemaVersion = 3, EntityId = live.EntityId, BarDistribution = plan, Quantity = plan.StationsMm().Count };
            updated.Validate();
            // Uniqueness is checked only when the mark actually changed, ignoring case, and only
            // among entities of the polyline's owner block.
            if (!string.Equals(updated.Mark, live.Mark, StringComparison.OrdinalIgnoreCase) && MarkInUse((BlockTableRecord)tr.GetObject(polyline.OwnerId, OpenMode.ForRead), tr, updated.Mark))
            {
                throw new InvalidOperationException("The bar mark is already in use.");
            }
            // The schedule is not kept. If Build throws, the transaction is disposed without
            // commit, so neither geometry nor data is saved.
            BarBendingSchedule.Build(models.Select(model => model.EntityId == live.EntityId ? updated : model));
            // Geometry is applied to the polyline before its document is stored, both inside the
            // same transaction.
            PolylineConverter.ApplyToPolyline(polyline, updated);
            BarCurveStorage.SaveDocument(polyline, tr, updated, true, true);
            var owner = (BlockTableRecord)tr.GetObject(polyline.OwnerId, OpenMode.ForRead);
            // Every block reference in the owner that resolves to this polyline is erased before
            // UpdateBarDistributions runs on the same owner.
            foreach (ObjectId id in owner)
            {
                if (id.IsErased) continue;
                if (tr.GetObject(id, OpenMode.ForRead) is BlockReference reference && BarDistributionOps.FindBarCurveOwner(reference, tr) == polyline.ObjectId)
                {
                    // References were opened for read during the scan, so each must be upgraded
                    // before it can be erased.
                    reference.UpgradeOpen();
                    reference.Erase();
                }
            }
            // Refresh order is distributions, then section blocks, then marks, all before the
            // single commit.
            BarDistributionOps.UpdateBarDistributions(owner, tr, null);
            BarSectionDrawing.RefreshSectionBlocks(doc.Database, tr);
            MarkPlacement.RefreshMarks(owner, tr, null);
            tr.Commit();
        }
        // Regenerates after the commit so the display reflects the committed changes.
        doc.Editor.Regen();
        doc.Editor.WriteMessage($"\nDistribution updated: {plan.StationsMm().Count} bars.");
    }

    [CommandMethod("GALBETOR_DOUBLECLICKSTATUS")]
    public void DoubleClickStatus()
    {
        // Does nothing when no document is active, thanks to the null-conditional call.
        GalbeTorApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nDouble-click status: " + BarMarkState.Status);
    }

    /// <summary>
    /// Changes the entity in place to ACI colour 2 and a 0.30 mm lineweight; the caller must have
    /// it open for write.
    /// </summary>
    internal static void HighlightEntity(Entity entity) { entity.ColorIndex = 2; entity.LineWeight = LineWeight.LineWeight030; }

    private void OnExportDiagnosticsClicked(object? sender, EventArgs e) => ExportDiagnosticLogs();
    private void OnOpenDiagnosticsClicked(object? sender, EventArgs e) => OpenDiagnosticLogs();

    /// <summary>
    /// Builds a closed four-vertex rectangle with every coordinate multiplied by scale.factor. For
    /// example, start (10,20), width 30, height 5 and factor 2 give corners (20,40), (80,40),
    /// (80,50) and (20,50). The rectangle is appended to the block definition and registered with
    /// the transaction, and the caller must commit.
    /// </summary>
    private static void DrawRectangleBar(double startX, double startY, double width, double height, ObjectId layer, ref ScaleContext scale, ref TransactionHolder transaction, ref BlockDefinitionHolder definition)
    {
        var rect = new Polyline(4) { Closed = true, LayerId = layer };
        rect.AddVertexAt(0, new Point2d(startX * scale.factor, startY * scale.factor), 0, 0, 0);
        rect.AddVertexAt(1, new Point2d((startX + width) * scale.factor, startY * scale.factor), 0, 0, 0);
        rect.AddVertexAt(2, new Point2d((startX + width) * scale.factor, (startY + height) * scale.factor), 0, 0, 0);
        rect.AddVertexAt(3, new Point2d(startX * scale.factor, (startY + height) * scale.factor), 0, 0, 0);
        definition.definition.AppendEntity(rect); transaction.tr.AddNewlyCreatedDBObject(rect, true);
    }

    /// <summary>
    /// Returns ObjectId.Null on any status other than OK, such as cancel. Passing true to
    /// AddAllowedClass allows only the exact Polyline type, not derived classes.
    /// </summary>
    private static ObjectId PickPolyline(string message, ref DocumentContext context)
    {
        var options = new PromptEntityOptions(message);
        options.SetRejectMessage("المطلوب تحديد پolyline منحنية فقط.");
        options.AddAllowedClass(typeof(Polyline), true);
        var prompt = context.doc.Editor.GetEntity(options);
        return prompt.Status != PromptStatus.OK ? ObjectId.Null : prompt.ObjectId;
    }

    private static Point2[] ProjectPolylineToPlane(Polyline polyline, ref PlaneContext plane, ref LocalTransform local)
    {
        // Both same and opposite normals pass, because the absolute dot product must be within
        // 1e-8 of 1. For example, (0,0,1) against (0,0,-1) gives |-1| = 1.
        if (Math.Abs(Math.Abs(polyline.Normal.DotProduct(plane.normal)) - 1) > 1e-8)
        {
            throw new ArgumentException("The polyline does not lie parallel to the section plane.");
        }
        return PolylineApproximator.ApproximatePolyline(polyline, local.toLocal, plane.factor, 0);
    }

    private static Point2 ToModelPoint2(Point3d point, ref MeshAreaContext context)
    {
        // Maps the world point into the mesh area's local frame, where the area plane is Z = 0.
        var local = point.TransformBy(context.transform.Inverse());
        // The tolerance is 0.01 mm after scaling. With DrawingUnitMm 1000, a local Z of 0.00002
        // becomes 0.02 mm and is rejected.
        if (Math.Abs(local.Z) * context.model.DrawingUnitMm > 0.01)
        {
            throw new ArgumentException("The point does not lie in the mesh area plane.");
        }
        return new Point2(local.X * context.model.DrawingUnitMm, local.Y * context.model.DrawingUnitMm);
    }

    /// <summary>
    /// Drags a circle's centre and snaps it to the nearest target shown as a yellow cross. The
    /// crosses belong to the jig and are released by Dispose; the circle is not disposed here.
    /// </summary>
    private sealed class CircleSnapJig : DrawJig, IDisposable
    {
        private readonly Circle _circle;
        private readonly Editor _editor;
        private readonly Point3d[] _targets;
        private readonly Color _sourceColor;
        private readonly bool _guided;
        private readonly List<Line> _crosses = new();
        private bool _hasPoint;

        internal bool EditGuides { get; private set; }

        internal CircleSnapJig(Circle circle, Editor editor, Point3d[] targets, double crossSize, bool guided)
        {
            _circle = circle;
            _editor = editor;
            _targets = targets;
            // The original colour is restored whenever the cursor is not snapped to a target.
            _sourceColor = circle.Color;
            _guided = guided;
            // Each line is added to the list right after it is created, so the Dispose in the
            // catch block releases every line made before a failure.
            try
            {
                foreach (var target in targets)
                {
                    var horizontal = new Line(target - Vector3d.XAxis * crossSize, target + Vector3d.XAxis * crossSize);
                    _crosses.Add(horizontal);
                    horizontal.SetDatabaseDefaults();
                    horizontal.ColorIndex = 2;
                    var vertical = new Line(target - Vector3d.YAxis * crossSize, target + Vector3d.YAxis * crossSize);
                    _crosses.Add(vertical);
                    vertical.SetDatabaseDefaults();
                    vertical.ColorIndex = 2;
                }
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var options = new JigPromptPointOptions(_guided ? "حرّك الماوس؛ قرّب المؤشر من صليب منحنى موجود للالتقاط ثم اضغط نقراً لوضع المنحنى الجديد" : "حرّك الماوس لتعديل ارتفاع الفلاتر تحت المؤشر ثم اضغط نقراً")
            {
                UserInputControls = UserInputControls.Accept3dCoordinates | UserInputControls.NullResponseAccepted
            };
            if (_guided)
            {
                // The keyword is offered only in guided mode. Choosing it sets EditGuides and
                // cancels the drag, so the caller must check EditGuides to tell this apart from a
                // plain cancel.
                options.Keywords.Add("GuideLines");
            }
            var result = prompts.AcquirePoint(options);
            if (result.Status == PromptStatus.Keyword)
            {
                EditGuides = true;
                return SamplerStatus.Cancel;
            }
            // Anything other than a picked point, including an empty Enter response, ends the drag
            // as cancelled.
            if (result.Status != PromptStatus.OK)
            {
                return SamplerStatus.Cancel;
            }
            var point = result.Value;
            var targeted = false;
            if (_targets.Length > 0)
            {
                // Screen projection is done in the current viewport, so the pixel radius matches
                // what the user sees.
                var viewport = Convert.ToInt32(GalbeTorApp.GetSystemVariable("CVPORT"));
                var cursor = _editor.PointToScreen(point, viewport);
                // Squared screen distances are compared with 144, so only targets within 12 pixels
                // can snap, and the nearest one wins. A target 5 px right and 5 px down gives 50
                // and snaps.
                var best = 144d;
                foreach (var target in _targets)
                {
                    var candidate = _editor.PointToScreen(target, viewport);
                    var distance = Math.Pow(candidate.X - cursor.X, 2) + Math.Pow(candidate.Y - cursor.Y, 2);
                    if (distance < best)
                    {
                        best = distance;
                        point = target;
                        targeted = true;
                    }
                }
            }
            // ACI 3 marks a snapped position; otherwise the source colour comes back.
            _circle.Color = targeted ? Color.FromColorIndex(ColorMethod.ByAci, 3) : _sourceColor;
            // The first sample always returns OK because _hasPoint is still false; after that, an
            // unchanged centre returns NoChange and skips a redraw.
            if (_hasPoint && _circle.Center.DistanceTo(point) < 1e-9) { return SamplerStatus.NoChange; }
            _circle.Center = point;
            _hasPoint = true;
            return SamplerStatus.OK;
        }

        protected override bool WorldDraw(WorldDraw draw)
        {
            foreach (var cross in _crosses)
            {
                draw.Geometry.Draw(cross);
            }
            draw.Geometry.Draw(_circle);
            return true;
        }

        public void Dispose()
        {
            foreach (var cross in _crosses) cross.Dispose();
            _crosses.Clear();
        }
    }

    /// <summary>
    /// Rubber-band line from a fixed start point; End reads the line's current end point.
    /// </summary>
    private sealed class LineEndJig : DrawJig, IDisposable
    {
        private readonly Line _line;
        internal Point3d End => _line.EndPoint;

        internal LineEndJig(Point3d start)
        {
            // Start and end coincide at first, so End equals the start point until a point has
            // been accepted.
            _line = new Line(start, start);
            _line.SetDatabaseDefaults();
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var options = new JigPromptPointOptions("Drag normal to plan; press Enter for vertical")
            {
                BasePoint = _line.StartPoint,
                UseBasePoint = true,
                UserInputControls = UserInputControls.Accept3dCoordinates
            };
            var result = prompts.AcquirePoint(options);
            if (result.Status != PromptStatus.OK) { return SamplerStatus.Cancel; }
            // Returns NoChange when the cursor has not moved, so the preview is not redrawn.
            if (End.DistanceTo(result.Value) < 1e-9) { return SamplerStatus.NoChange; }
            _line.EndPoint = result.Value;
            return SamplerStatus.OK;
        }

        protected override bool WorldDraw(WorldDraw draw) { draw.Geometry.Draw(_line); return true; }
        /// <summary>
        /// Releases the preview line owned by this jig.
        /// </summary>
        public void Dispose() => _line.Dispose();
    }

    /// <summary>
    /// Immutable value holding two object ids and a bar curve document; as a record it compares by
    /// value.
    /// </summary>
    private sealed record MultiMarkSource(
        ObjectId Id,
        ObjectId Target,
        BarCurveDocument Model);

    private sealed partial class CalloutPointJig : DrawJig, IDisposable
    {
        private readonly IReadOnlyList<Point3d> _points;
        private Polyline? _preview;

        internal Point3d End { get; private set; }
        internal string? Keyword { get; private set; }
        internal bool Finished { get; private set; }
        internal string? Error { get; private set; }

        /// <summary>
        /// End starts at the last given point, so the list must not be empty or the indexer throws.
        /// </summary>
        internal CalloutPointJig(IReadOnlyList<Point3d> points)
        {
            _points = points;
            End = points[points.Count - 1];
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            // Once an error has been recorded, every later sample cancels at once without
            // prompting again.
            if (Error != null)
            {
                return SamplerStatus.Cancel;
            }
            try
            {
                return SamplePoint(prompts);
            }
            catch (System.Exception ex)
            {
                Error = "Callout placement failed: " + ex.Message;
                return SamplerStatus.Cancel;
            }
        }
    }
}
