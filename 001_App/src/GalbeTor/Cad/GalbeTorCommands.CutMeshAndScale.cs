/*
 * Cuts polygonal openings into mesh block references, converts a plain polyline into a bar through
 * a form with live preview, and starts the scale command. The opening commands follow one path:
 * license check, active document, prompts, settings and unit factor, one transaction, commit,
 * regen, then a counted report. Any exception is caught and written to the editor, so nothing is
 * committed. ApplyOpeningToBlocks is shared by the draw-or-pick flow, which scans the current
 * space, and the selection flow, which only visits picked objects. CollectBarCurves gathers stored
 * bar documents across every layout, and CollectBarMarks reduces them to a set of marks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using App.BeamOutlines;
using App.BlockOverrules;
using Localization;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.UI.Forms;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using GalbeTor.UI.Settings;
using B = System.Runtime.CompilerServices;

namespace GalbeTor.Cad;
using Database = Autodesk.AutoCAD.DatabaseServices.Database;

public sealed partial class GalbeTorCommands
{
    /// <summary>
    /// Lets the user either click a first point and draw the opening, or answer the keyword and
    /// pick an existing closed polyline. The result is cut into mesh blocks and slab areas, an
    /// opening block is created, and a picked source polyline is erased.
    /// </summary>
    [B.MethodImpl(B.MethodImplOptions.NoInlining)]
    private void AddMeshOpening()
    {
        if (!LicenseGuard.EnsureLicensed()) return;
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        try
        {
            var settings = GalbeTorSettingsStore.Load();
            var factor = DocumentStartup.GetUnitFactor(doc.Database, settings.LengthUnit);
            // A keyword answer switches to picking an existing polyline; a plain point starts
            // drawing from that point.
            var options = new PromptPointOptions(Messages.eT()); options.Keywords.Add(Messages.et());
            var start = doc.Editor.GetPoint(options);
            ObjectId source = ObjectId.Null; Polyline? template;
            if (start.Status == PromptStatus.Keyword)
            {
                var prompt = doc.Editor.GetEntity(Messages.eU());
                if (prompt.Status != PromptStatus.OK) return;
                using var transaction = doc.Database.TransactionManager.StartTransaction();
                // A picked polyline must be closed and must not already carry a stored bar
                // document; otherwise the command aborts before any change.
                if (transaction.GetObject(prompt.ObjectId, OpenMode.ForRead) is not Polyline selected || !selected.Closed || BarCurveStorage.HasDocument(selected, transaction)) throw new ArgumentException(Messages.eu());
                if (transaction.GetObject(selected.LayerId, OpenMode.ForRead) is LayerTableRecord layer && layer.IsLocked) throw new ArgumentException(Messages.eV());
                // The geometry is cloned so the source can be erased later in a separate
                // transaction while the clone is still used as the template.
                template = (Polyline)selected.Clone(); source = selected.ObjectId;
            }
            else if (start.Status == PromptStatus.OK) template = DrawOpeningPolyline(doc.Editor, start.Value, factor, settings, Messages.ev());
            else return;
            // The using block disposes the template in every case, whether it was cloned or drawn.
            using (template)
            {
                // DrawOpeningPolyline returns null when the user cancels drawing.
                if (template is null) return;
                using var transaction = doc.Database.TransactionManager.StartTransaction();
                var detachedWindows = ApplyOpeningToBlocks(doc.Database, transaction, template, factor, settings);
                // The opening is cut into the mesh blocks, then into the slab rebar areas of the
                // current space. Each pass counts only what it changed, and the two counts are
                // reported separately.
                var windows = ApplyOpeningToSlabs(doc.Database, transaction, template, factor, settings);
                OpeningBlocks.CreateOpeningBlock(doc.Database, transaction, template, factor, settings);
                // Only a picked source is erased; a drawn template is never database-resident, so
                // source stays null for it.
                if (!source.IsNull) transaction.GetObject(source, OpenMode.ForWrite).Erase();
                transaction.Commit(); doc.Editor.Regen();
                doc.Editor.WriteMessage($"{Messages.eW()}{detachedWindows}{Messages.ew()}{windows}{Messages.eX()}");
            }
        }
        catch (System.Exception ex) { doc.Editor.WriteMessage(Messages.ex() + ex.Message); }
    }

    [CommandMethod("GALBETOR_CUTMESH")]
    public void CutMeshOpening()
    {
        if (!LicenseGuard.EnsureLicensed()) return;
        CutOpeningsFromSelection();
    }

    /// <summary>
    /// Cuts one boundary into the block references the user selects. The boundary entity is
    /// resolved to a polyline, checked, and then applied only to the selected ids.
    /// </summary>
    [B.MethodImpl(B.MethodImplOptions.NoInlining)]
    private void CutOpeningsFromSelection()
    {
        if (!LicenseGuard.EnsureLicensed()) return;
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        try
        {
            var block = doc.Editor.GetSelection(new PromptSelectionOptions
            {
                MessageForAdding = Messages.eY(),
                AllowDuplicates = false
            }, new SelectionFilter(
            [
                new TypedValue((int)DxfCode.Start, Messages.ey())
            ]));
            if (block.Status != PromptStatus.OK) return;
            var lineResult = doc.Editor.GetEntity(Messages.eZ());
            if (lineResult.Status != PromptStatus.OK) return;
            var settings = GalbeTorSettingsStore.Load(); var unit = DocumentStartup.GetUnitFactor(doc.Database, settings.LengthUnit);
            using var transaction = doc.Database.TransactionManager.StartTransaction();
            using var line = OpeningBlocks.ResolveBoundaryPolyline((Entity)transaction.GetObject(lineResult.ObjectId, OpenMode.ForRead), transaction);
            // The boundary is mapped into its own plane with its first vertex at the origin before
            // approximation, so validation sees flat 2D geometry. Anything it throws is reported
            // by the catch, and the transaction is left uncommitted.
            MeshAreaPlanner.ValidateOpening(PolylineApproximator.ApproximatePolyline(line, Matrix3d.WorldToPlane(line.Normal) * Matrix3d.Displacement(Point3d.Origin - line.GetPoint3dAt(0)), unit, 0d));
            int count = ApplyOpeningToBlocks(doc.Database, transaction, line, unit, settings, block.Value.GetObjectIds());
            transaction.Commit(); doc.Editor.Regen();
            doc.Editor.WriteMessage($"{Messages.ez()}{count}{Messages.FA()}");
        }
        catch (System.Exception ex) { doc.Editor.WriteMessage(Messages.Fa() + ex.Message); }
    }

    /// <summary>
    /// Runs a jig loop that builds a polyline vertex by vertex and returns it to the caller to own,
    /// or null on cancel.
    /// </summary>
    private static Polyline? DrawOpeningPolyline(Editor editor, Point3d first, double factor, GalbeTorSettings settings, string template = "Opening")
    {
        var line = new Polyline(); try
        {
            // The colour comes from settings and falls back to a default when the settings hold no
            // value.
            line.SetDatabaseDefaults(); var barColor = System.Drawing.ColorTranslator.FromHtml(settings.ColorFor(Messages.cZ()) ?? Messages.FB()); line.Color = Color.FromRgb(barColor.R, barColor.G, barColor.B);
            // The drawing plane follows the current UCS Z axis.
            var normal = (Vector3d.ZAxis.TransformBy(editor.CurrentUserCoordinateSystem)).GetNormal();
            var vertices = new PolylinePathJig(line, first, normal, factor, template);
            while (true)
            {
                // A mode switch inside the jig just restarts the drag without touching vertices.
                var result = vertices.RunDrag(editor); if (vertices.ModeChanged) continue;
                if (vertices.Undo) vertices.UndoVertex();
                else if (vertices.Finish)
                {
                    // Finishing needs at least 4 vertices, or exactly 3 when the first segment is
                    // an arc (bulge magnitude above 1e-10). Example: 3 vertices with a straight
                    // first segment prints a message and keeps drawing.
                    if (line.NumberOfVertices < 4 && (line.NumberOfVertices != 3 || Math.Abs(line.GetBulgeAt(0)) <= 1e-10)) { editor.WriteMessage(Messages.ak() + template + Messages.Fb()); continue; }
                    vertices.RemoveLastSegment(); break;
                }
                else if (result.Status != PromptStatus.OK) { if (vertices.InvalidPlane) editor.WriteMessage(Messages.ak() + template + Messages.FC()); line.Dispose(); return null; }
                else if (vertices.ClosesAtFirst) { vertices.RemoveLastSegment(); break; }
                else if (line.NumberOfVertices > 2048) throw new ArgumentException(Messages.Fc());
                else vertices.TryAddVertex();
            }
            // The caller owns and must dispose the returned polyline; on any exception the catch
            // disposes it before rethrowing.
            return line;
        }
        catch { line.Dispose(); throw; }
    }

    /// <summary>
    /// Returns how many mesh blocks were rebuilt. When selected is null, every entity in the
    /// current space is considered; Distinct drops repeated ids. Each block reference with mesh
    /// data is rebuilt only when it is coplanar with the boundary and the opening actually changes
    /// its mesh area.
    /// </summary>
    private static int ApplyOpeningToBlocks(Database database, Transaction transaction, Polyline boundary, double factor, GalbeTorSettings settings, ObjectId[]? selected = null)
    {
        var ids = selected ?? ((BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>().ToArray(); int created = 0;
        foreach (var id in ids.Distinct())
        {
            if (id.IsErased) continue; if (transaction.GetObject(id, OpenMode.ForRead) is not BlockReference window || !MeshAreaStorage.HasMeshExtension(window, transaction)) continue;
            var toBlock = window.BlockTransform; var fromBlock = toBlock.Inverse();
            var normal = boundary.Normal; var windowNormal = (Vector3d.ZAxis.TransformBy(window.BlockTransform)).GetNormal();
            // The normals must be parallel within 1e-8, and both orientations are accepted because
            // the absolute dot product is compared with 1.
            if (Math.Abs(Math.Abs(normal.DotProduct(windowNormal)) - 1.0) > 1e-8) continue;
            var localFirst = boundary.GetPoint3dAt(0).TransformBy(fromBlock);
            // Only the first boundary vertex is tested against the block plane. Example: with
            // factor 1, a local Z of 0.02 scales to 0.02 > .01, so the block is skipped.
            if (Math.Abs(localFirst.Z) * factor > .01) continue;
            var document = MeshAreaStorage.LoadDocument(window, transaction); var updated = MeshAreaPlanner.AddOpening(document.Boundary, PolylineApproximator.ApproximatePolyline(boundary, fromBlock, document.DrawingUnitMm, 0d));
            // AddOpening hands back the same boundary instance when the opening has no effect, and
            // that block is not counted.
            if (ReferenceEquals(updated, document.Boundary)) continue;
            // The locked-layer check comes after the change test, so a locked block only aborts
            // the command when it would really be modified.
            if (transaction.GetObject(window.LayerId, OpenMode.ForRead) is LayerTableRecord layer && layer.IsLocked) throw new ArgumentException(Messages.eD() + window.Handle + Messages.FD());
            MeshAreaStorage.ValidateDrawingUnits(window, transaction, document, factor);
            // The layout is re-planned from the new boundary with the stored product and options,
            // and the block definition is rebuilt from it.
            var edited = document with { Boundary = updated }; var layout = MeshAreaPlanner.Plan(updated, document.Product, document.Options);
            window.UpgradeOpen(); window.BlockTableRecord = MeshAreaStorage.BuildMeshBlock(database, transaction, edited, layout, LayoutUnits.GetMeshStyle(settings, database, database.CurrentSpaceId, transaction));
            ApplyMeshRegulations(window, transaction, edited); MeshAreaStorage.SaveDisplayStyle(window, transaction, LayoutUnits.GetMeshStyle(settings, database, database.CurrentSpaceId, transaction)); MeshAreaStorage.ApplyLayerSettings(window, transaction, settings);
            created++;
        }
        return created;
    }

    /// <summary>
    /// Maps linetype names, case-insensitively, to their dash lengths. The map is seeded with one
    /// entry that has an empty pattern; a null database returns only that entry. Dependent
    /// linetypes are skipped, and a table entry with the seeded name overwrites it.
    /// </summary>
    private static IReadOnlyDictionary<string, double[]> ReadLinetypeDashPatterns(Database? database)
    {
        var result = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase) { [Messages.Fd()] = [] };
        if (database is null) return result;
        using var transaction = database.TransactionManager.StartTransaction();
        var table = (LinetypeTable)transaction.GetObject(database.LinetypeTableId, OpenMode.ForRead);
        foreach (ObjectId id in table) { var type = (LinetypeTableRecord)transaction.GetObject(id, OpenMode.ForRead); if (!type.IsDependent) result[type.Name] = Enumerable.Range(0, type.NumDashes).Select(type.DashLengthAt).ToArray(); }
        return result;
    }

    [CommandMethod("GALBETOR_POLYLINETOBAR")]
    public void PolylineToBar()
    {
        if (!LicenseGuard.EnsureLicensed()) return;
        ConvertPolylineToBar();
    }

    /// <summary>
    /// Converts a picked polyline into a new bar. PolylineToBarState carries the document,
    /// settings, unit factor and preview between the form callbacks.
    /// </summary>
    [B.MethodImpl(B.MethodImplOptions.NoInlining)]
    private void ConvertPolylineToBar()
    {
        var state = new PolylineToBarState();
        if (!LicenseGuard.EnsureLicensed()) return;
        state.doc = AcadApplication.DocumentManager.MdiActiveDocument; if (state.doc is null) return;
        try
        {
            var options = new PromptEntityOptions(Messages.FE()); options.SetRejectMessage(Messages.Fe()); options.AddAllowedClass(typeof(Polyline), true);
            var prompt = state.doc.Editor.GetEntity(options); if (prompt.Status != PromptStatus.OK) return;
            state.settings = GalbeTorSettingsStore.Load(); state.factor = DocumentStartup.GetUnitFactor(state.doc.Database, state.settings.LengthUnit);
            IReadOnlyList<BarPathSegment> imported;
            using (var transaction = state.doc.Database.TransactionManager.StartTransaction())
            {
                var selected = (Polyline)transaction.GetObject(prompt.ObjectId, OpenMode.ForRead);
                // Only polylines owned by the current space are accepted.
                if (selected.OwnerId != state.doc.Database.CurrentSpaceId) throw new ArgumentException(Messages.FF());
                // A polyline whose extension dictionary has a key with the checked prefix is
                // rejected before import.
                if (!selected.ExtensionDictionary.IsNull) foreach (DBDictionaryEntry item in (DBDictionary)transaction.GetObject(selected.ExtensionDictionary, OpenMode.ForRead)) if (item.Key.StartsWith(Messages.aa(), StringComparison.OrdinalIgnoreCase)) throw new ArgumentException(Messages.Ff());
                imported = BarPolylineImport.Read(PolylineConverter.ReadVertices(selected, state.factor));
            }
            using var form = new NewBarForm(NextFreeMark(state.doc.Database), imported, Messages.S());
            ConfigureNewBarForm(form, state.doc.Database);
            state.draft = new TransientPreview(state.doc.Editor, state.ApplyBarStyle);
            try
            {
                // Draws an initial preview; an invalid starting document only prints a message so
                // the form can still open.
                try { state.WriteScaledDocument(form.CreateBarDocument()); }
                catch (ArgumentException ex) { state.doc.Editor.WriteMessage(Messages.bg() + ex.Message); }
                form.PreviewChanged += state.WriteScaledDocument;
                BarCurveDocument document;
                while (true)
                {
                    // Cancelling the dialog ends the command; the finally block still disposes the
                    // preview.
                    if (AcadApplication.ShowModalDialog(form) != DialogResult.OK) return;
                    document = form.AcceptedDocument with { DrawingUnitMm = state.factor };
                    try { BarPolylineImport.ValidateRadii(document.Segments, document.DiameterMm); break; }
                    catch (ArgumentException ex) { MessageBox.Show(ex.Message, Messages.FG()); form.DialogResult = DialogResult.None; }
                }
                state.draft.Show(null);
                PlaceBar(state.doc.Database, state.doc.Editor, document, state.settings, prompt.ObjectId);
            }
            finally { state.draft?.Dispose(); }
        }
        catch (System.Exception ex) { state.doc.Editor.WriteMessage(Messages.Fg() + ex.Message); }
    }

    /// <summary>
    /// Collects stored bar documents from every layout block record, skipping external references,
    /// erased ids and the optional skip id. A polyline with a tapered distribution also contributes
    /// its variants. A block reference whose beam view has CutIndex -1 contributes the documents
    /// built from its plan at scale 1.
    /// </summary>
    private static List<BarCurveDocument> CollectBarCurves(Database database, Transaction transaction, ObjectId? skip = null)
    {
        var values = new List<BarCurveDocument>();
        foreach (ObjectId blockId in (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))
        {
            var block = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead);
            if (!block.IsLayout || block.IsFromExternalReference) continue;
            foreach (ObjectId id in block)
            {
                if (id.IsErased || id == skip || transaction.GetObject(id, OpenMode.ForRead) is not Entity entity) continue;
                if (entity is Polyline line && BarCurveStorage.ReadDocument(line, transaction, false) is { } stored)
                {
                    values.Add(stored);
                    if (stored.BarDistribution?.Taper is not null) values.AddRange(TrapezoidalDistributionGeometry.Variants(stored));
                    continue;
                }
                if (entity is BlockReference window && BeamViewStore.ReadView(window, transaction) is { CutIndex: -1 } document) values.AddRange(document.Plan.BuildSources(1d).Select(source => source.Document));
            }
        }
        return values;
    }

    /// <summary>
    /// Marks are compared case-insensitively, so marks differing only by case count as one.
    /// </summary>
    private static HashSet<string> CollectBarMarks(Database database, Transaction transaction, ObjectId? skip = null) => CollectBarCurves(database, transaction, skip).Select(static value => value.Mark).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true, after writing a message, only when the id is a block reference that carries a
    /// beam view; otherwise it returns false without output.
    /// </summary>
    private static bool NotifyIfOpeningBlock(ObjectId id)
    {
        var doc = AcadApplication.DocumentManager.MdiActiveDocument; if (doc is null) return false;
        using var transaction = doc.Database.TransactionManager.StartTransaction();
        if (transaction.GetObject(id, OpenMode.ForRead) is not BlockReference window || BeamViewStore.ReadView(window, transaction) is null) return false;
        doc.Editor.WriteMessage(Messages.FH()); return true;
    }

    /// <summary>
    /// UsePickSet lets objects selected before the command is started be used by the scale routine.
    /// </summary>
    [CommandMethod("GALBETOR_SCALE", CommandFlags.UsePickSet)]
    public void ScaleDetail()
    {
        if (!LicenseGuard.EnsureLicensed()) return;
        RunScaleDetail();
    }
}
