/*
 * Editing, element-catalogue and bar-extraction commands for reinforcement drawn as polylines,
 * mesh blocks and spiral blocks. EditStirrupDistribution reads a bar's stored document in one
 * transaction, lets the user change its spacing plan in a dialog (and optionally a drag jig), then
 * re-reads and compares the stored data in a second transaction before saving and refreshing
 * dependent marks and sections. The catalogue helpers rebuild the element catalogue from the
 * database each time, show it, and save it back only when the dialog returns OK. AssignElement
 * sorts a selection into three kinds of target before writing one chosen element onto each, while
 * ExtractBar builds a detail block for a picked bar and places it with a jig.
 */
namespace GalbeTor.Cad;

using System.Runtime.CompilerServices;

using App.BeamOutlines;
using App.BlockOverrules;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using GalbeTor.Core.Detailing;
using GalbeTor.Core.Models;
using GalbeTor.Core.Persistence;
using GalbeTor.UI;
using GalbeTor.UI.Forms;
using GalbeTor.UI.Settings;

public sealed partial class GalbeTorCommands
{
    /// <summary>
    /// Works in two separate transactions with modeless UI in between, so the source polyline is
    /// identified only by its ObjectId held in the command state, and every object is reopened in
    /// the second transaction.
    /// </summary>
    private static void EditStirrupDistribution(ObjectId sourceId)
    {
        CommandState state = new() { sourceId = sourceId };
        Document? document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null) return;
        BarCurveDocument bar;
        StirrupDistribution distribution;
        using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
        {
            // A non-polyline pick, an object outside the current space, or a polyline without a
            // stored bar document each stop the command with an exception before any dialog is
            // shown.
            Polyline? source = transaction.GetObject(state.sourceId, OpenMode.ForRead) as Polyline;
            if (source == null) throw new ArgumentException(Localization.Messages.dp());
            if (source.OwnerId != document.Database.CurrentSpaceId) throw new ArgumentException(Localization.Messages.dq());
            bar = BarCurveStorage.ReadDocument(source, transaction, true) ?? throw new ArgumentException(Localization.Messages.dR());
            StirrupDistribution current = bar.ReinforcementRole == Localization.Messages.Bc() ? bar.Distribution : bar.BarDistribution;
            if (current == null) throw new ArgumentException(Localization.Messages.dr());
            distribution = current;
        }

        // The schedule entry passed to the form is built from a copy with both distributions
        // cleared, and 300 is used as the height when the bar has no stirrup shape.
        state.settings = GalbeTorSettingsStore.Load();
        bool isStirrup = bar.ReinforcementRole == Localization.Messages.Bc();
        using StirrupDistributionForm form = new(
            [new BarDistributionChoice(
                state.sourceId.Handle.ToString(),
                bar.Mark,
                bar.DiameterMm,
                bar.Segments,
                distribution,
                isStirrup,
                bar.StirrupShape?.HeightMm ?? 300,
                bar.NominalCoverMm ?? 0,
                BarBendingSchedule.Build([bar with { Distribution = null, BarDistribution = null }]).Single(),
                bar.DrawingUnitMm)],
            distribution.StartMm, distribution.EndMm,
            state.settings.LengthUnit);
        form.Text = Localization.Messages.dS() + (isStirrup ? Localization.Messages.ds() : Localization.Messages.S()) + Localization.Messages.dT() + bar.Mark;
        if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form) != System.Windows.Forms.DialogResult.OK) return;
        StirrupDistribution? plan = form.AcceptedPlan;
        if (plan == null) return;
        // The jig runs only for a stirrup whose plan uses the matched reference side and has
        // neither a top nor a bottom extent yet; otherwise the plan from the dialog is used as is.
        if (isStirrup
            && plan.ReferenceSide == Localization.Messages.BI()
            && !plan.TopExtentMm.HasValue
            && !plan.BottomExtentMm.HasValue)
        {
            using StirrupPlacementJig jig = new(
                plan,
                bar.StirrupShape!.HeightMm,
                bar.NominalCoverMm ?? 0,
                state.ApplyStyle,
                bar.DrawingUnitMm);
            // Repeats the drag until the jig reports a side; cancelling any drag leaves the
            // command with nothing written, because the write transaction has not been started
            // yet.
            while (true)
            {
                if (document.Editor.Drag(jig).Status != PromptStatus.OK) return;
                if (jig.HasSide) break;
                document.Editor.WriteMessage(Localization.Messages.da());
            }

            plan = jig.Plan;
        }

        // Quantity is recounted from the plan's stations, so a plan yielding 12 stations stores
        // Quantity 12 whatever the earlier count was.
        BarCurveDocument context = isStirrup
            ? bar with { Distribution = plan, Quantity = plan.StationsMm().Count }
            : bar with { BarDistribution = plan, Quantity = plan.StationsMm().Count };
        context.Validate();
        // Kept on the state object so the finally block can dispose it; leaving without Commit
        // discards every change made below.
        state.write = document.Database.TransactionManager.StartTransaction();
        try
        {
            Polyline source = (Polyline)state.write.GetObject(state.sourceId, OpenMode.ForRead);
            LayerTableRecord layer = (LayerTableRecord)state.write.GetObject(source.LayerId, OpenMode.ForRead);
            if (layer.IsLocked) throw new ArgumentException(Localization.Messages.dt());
            BarCurveDocument stored = BarCurveStorage.ReadDocument(source, state.write, true) ?? throw new ArgumentException(Localization.Messages.dU());
            // The stored document is serialized and compared with the one read before the dialog;
            // any difference, such as an edit made meanwhile, aborts instead of overwriting it.
            if (GalbeTor.Core.Persistence.BarCurveCodec.Serialize(stored) != GalbeTor.Core.Persistence.BarCurveCodec.Serialize(bar)) throw new ArgumentException(Localization.Messages.dU());
            BlockTableRecord owner = (BlockTableRecord)state.write.GetObject(source.OwnerId, OpenMode.ForRead);
            // Collects the live block references in the bar's owner that the state's
            // IsSourceReference predicate accepts, before anything is opened for write.
            BlockReference[] markReferences = owner.Cast<ObjectId>()
                .Where(id => !id.IsErased)
                .Select(state.GetForRead)
                .OfType<BlockReference>()
                .Where(state.IsSourceReference)
                .ToArray();
            // All mark layers are checked before the first write, so a locked mark layer aborts
            // with nothing saved.
            foreach (BlockReference markReference in markReferences)
            {
                if (((LayerTableRecord)state.write.GetObject(markReference.LayerId, OpenMode.ForRead)).IsLocked) throw new ArgumentException(Localization.Messages.du());
            }
            source.UpgradeOpen();
            BarCurveStorage.SaveDocument(source, state.write, context, true, true);
            foreach (BlockReference markReference in markReferences)
            {
                markReference.UpgradeOpen();
                // Mark positions are given in drawing units: a start of 1500 mm with DrawingUnitMm
                // 10 places the mark at X 150, with Z always 0.
                markReference.Position = new Point3d(
                    plan.StartMm.X / bar.DrawingUnitMm,
                    plan.StartMm.Y / bar.DrawingUnitMm,
                    0.0);
            }

            // Redistribution, mark refresh and section refresh run after the save and inside the
            // same transaction, so they see the new document and are committed or discarded with
            // it.
            if (isStirrup)
            {
                StirrupDistributor.DistributeStirrups(owner, state.write);
            }
            else
            {
                BarDistributionOps.UpdateBarDistributions(owner, state.write, null);
            }
            MarkPlacement.RefreshMarks(owner, state.write, null);
            BarSectionDrawing.RefreshSectionBlocks(document.Database, state.write);
            state.write.Commit();
            document.Editor.Regen();
            document.Editor.WriteMessage($"{Localization.Messages.dV()}{context.Mark}{Localization.Messages.dv()}{context.Quantity}{Localization.Messages.dW()}");
        }
        finally
        {
            state.write?.Dispose();
        }
    }

    /// <summary>
    /// Opens the persistent system element catalogue and query surface.
    /// </summary>
    [CommandMethod("GALBETOR_ELEMENTS")]
    public void Elements()
    {
        // The licence is checked again inside the non-inlined body, so the body still returns
        // early when reached without this wrapper.
        if (!LicenseGuard.EnsureLicensed()) return;
        this.ExecuteElements();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ExecuteElements()
    {
        if (!LicenseGuard.EnsureLicensed()) return;
        Document? active = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (active == null) return;

        try
        {
            // The returned catalogue is not used here; saving happens inside the dialog helper
            // when it returns OK, and any failure is reported as a message instead of propagating.
            PickElementCatalogue(active.Database);

            active.Editor.Regen();
        }
        catch (System.Exception ex)
        {
            active.Editor.WriteMessage($"{Localization.Messages.dw()}{ex.Message}");
        }
    }

    /// <summary>
    /// Shared dialog entry for the command and for the callbacks handed to the bar and stirrup
    /// forms; it drops the changed flag.
    /// </summary>
    private static ElementCatalogue PickElementCatalogue(Database database)
        => ShowElementsDialog(database, out _);

    /// <summary>
    /// Returns the freshly rebuilt catalogue untouched when the dialog is cancelled, and otherwise
    /// saves the form's result in its own committed transaction and returns that result.
    /// </summary>
    private static ElementCatalogue ShowElementsDialog(Database database, out bool changed)
    {
        ElementCatalogue catalogue = CatalogueStore.RebuildCatalogue(database);
        using ElementsForm form = new(catalogue, CatalogueStore.CountElementsPerId(database));
        changed = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form) == System.Windows.Forms.DialogResult.OK;
        if (!changed) return catalogue;
        using Transaction transaction = database.TransactionManager.StartTransaction();
        CatalogueStore.SaveCatalogue(database, transaction, form.Result);
        transaction.Commit();
        return form.Result;
    }

    private static void ConfigureNewBarForm(NewBarForm form, Database database)
    {
        // The database is copied into a local that the callback captures, so the form can reopen
        // the catalogue dialog for this database later.
        Database scopedDatabase = database;
        form.ConfigureElements(CatalogueStore.RebuildCatalogue(scopedDatabase), () => PickElementCatalogue(scopedDatabase));
    }

    private static void ConfigureStirrupForm(StirrupForm form, Database database)
    {
        Database scopedDatabase = database;
        form.ConfigureElements(CatalogueStore.RebuildCatalogue(scopedDatabase), () => PickElementCatalogue(scopedDatabase));
    }

    /// <summary>
    /// Assigns one structural element to the selected reinforcement entities.
    /// </summary>
    [CommandMethod("GALBETOR_ASSIGNELEMENT", CommandFlags.UsePickSet)]
    public void AssignElement()
    {
        if (!LicenseGuard.EnsureLicensed()) return;
        this.ExecuteAssignElement();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ExecuteAssignElement()
    {
        if (!LicenseGuard.EnsureLicensed()) return;
        Document? active = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (active == null) return;

        try
        {
            // An existing pick set is used first; the prompt appears only when no pick set was
            // accepted.
            PromptSelectionResult selection = active.Editor.SelectImplied();
            if (selection.Status != PromptStatus.OK)
                selection = active.Editor.GetSelection(new PromptSelectionOptions { MessageForAdding = Localization.Messages.dX() });
            if (selection.Status != PromptStatus.OK) return;

            // Sets remove duplicates, so a section placement and its bar curve that resolve to the
            // same polyline are counted and written only once.
            HashSet<ObjectId> curves = new();
            HashSet<ObjectId> meshes = new();
            HashSet<ObjectId> spirals = new();
            int skipped = 0;
            ElementCatalogue catalogue;
            // Read-only classification pass; it is disposed without commit and stores only
            // ObjectIds for the write pass.
            using (Transaction transaction = active.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in selection.Value.GetObjectIds())
                {
                    if (!id.IsValid || id.IsErased) { skipped++; continue; }
                    Entity entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
                    // Order matters: spiral blocks are tested first, then mesh blocks, and only
                    // other entities go through placement or bar-curve resolution; locked layers
                    // are counted as skipped in each branch.
                    if (entity is BlockReference platform && SpiralBarBlocks.ReadRecord(platform, transaction) != null)
                    {
                        if (((LayerTableRecord)transaction.GetObject(platform.LayerId, OpenMode.ForRead)).IsLocked) { skipped++; continue; }
                        spirals.Add(id);
                        continue;
                    }
                    if (entity is BlockReference mesh && MeshAreaStorage.HasMeshExtension(mesh, transaction))
                    {
                        if (((LayerTableRecord)transaction.GetObject(mesh.LayerId, OpenMode.ForRead)).IsLocked) { skipped++; continue; }
                        meshes.Add(id);
                        continue;
                    }
                    // A section placement is redirected to the polyline it belongs to; whatever is
                    // resolved must be a live polyline with a stored bar document on an unlocked
                    // layer, else it counts as skipped.
                    ObjectId target = entity != null && BarSectionDrawing.HasPlacement(entity, transaction)
                        ? BarSectionDrawing.ResolvePlacementId(entity, transaction)
                        : ResolveBarCurveId(entity, transaction);
                    if (target.IsNull || !target.IsValid || target.IsErased
                        || transaction.GetObject(target, OpenMode.ForRead) is not Polyline line
                        || !BarCurveStorage.HasDocument(line, transaction)
                        || ((LayerTableRecord)transaction.GetObject(line.LayerId, OpenMode.ForRead)).IsLocked)
                    {
                        skipped++;
                        continue;
                    }
                    curves.Add(target);
                }
            }

            // Nothing usable in the selection ends the command before the dialog opens.
            if (curves.Count + meshes.Count + spirals.Count == 0)
            {
                active.Editor.WriteMessage(Localization.Messages.dx());
                return;
            }

            catalogue = CatalogueStore.RebuildCatalogue(active.Database);
            using ElementsForm form = new(catalogue, CatalogueStore.CountElementsPerId(active.Database), true);
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form) != System.Windows.Forms.DialogResult.OK) return;
            catalogue = form.Result;
            StructuralElement selected = catalogue.Find(form.SelectedElementId) ?? throw new ArgumentException(Localization.Messages.dY());
            int changed = 0;
            int alreadyAssigned = 0;
            using (Transaction transaction = active.Database.TransactionManager.StartTransaction())
            {
                // Catalogue edits made in the dialog are saved in the same transaction as the
                // assignments, so both are committed together or not at all.
                CatalogueStore.SaveCatalogue(active.Database, transaction, catalogue);
                foreach (ObjectId id in curves)
                {
                    Polyline line = (Polyline)transaction.GetObject(id, OpenMode.ForRead);
                    BarCurveDocument? context = BarCurveStorage.ReadDocument(line, transaction, false);
                    if (context == null) throw new ArgumentException(Localization.Messages.dy() + line.Handle + Localization.Messages.dZ());
                    // Counts as already assigned only when both id and name match, so an element
                    // renamed in the dialog is written again onto its bars.
                    if (context.ElementId == selected.Id && context.ElementGroup == selected.Name)
                    {
                        alreadyAssigned++;
                        continue;
                    }
                    // The catalogue produces the assigned document for curves, while meshes and
                    // spirals below just copy id and name into their models.
                    BarCurveDocument assigned = catalogue.Assign(context, selected.Id);
                    if (!line.IsWriteEnabled) line.UpgradeOpen();
                    BarCurveStorage.SaveDocument(line, transaction, assigned, false, true);
                    changed++;
                }
                foreach (ObjectId id in meshes)
                {
                    BlockReference block = (BlockReference)transaction.GetObject(id, OpenMode.ForRead);
                    MeshAreaDocument model = MeshAreaStorage.LoadDocument(block, transaction) ?? throw new ArgumentException(Localization.Messages.dz());
                    if (model.ElementId == selected.Id && model.ElementName == selected.Name)
                    {
                        alreadyAssigned++;
                        continue;
                    }
                    MeshAreaStorage.SaveDocument(block, transaction, model with { ElementId = selected.Id, ElementName = selected.Name });
                    changed++;
                }

                foreach (ObjectId id in spirals)
                {
                    // Spiral blocks are opened for write at once, and the record is read without a
                    // null check because the classification pass already required one.
                    BlockReference block = (BlockReference)transaction.GetObject(id, OpenMode.ForWrite);
                    SpiralBar model = SpiralBarBlocks.ReadRecord(block, transaction).Model;
                    if (model.ElementId == selected.Id && model.ElementName == selected.Name)
                    {
                        alreadyAssigned++;
                        continue;
                    }
                    SpiralBarBlocks.AssignSpiralBar(block, transaction, model with { ElementId = selected.Id, ElementName = selected.Name }, false);
                    changed++;
                }

                transaction.Commit();
            }

            active.Editor.Regen();
            // Reports changed, already-assigned and skipped counts; an exception anywhere above,
            // including inside the write transaction, leaves it uncommitted and reports only the
            // message.
            active.Editor.WriteMessage($"{Localization.Messages.bg()}{changed}{Localization.Messages.EA()}{selected.Name}{Localization.Messages.By()}{alreadyAssigned}{Localization.Messages.Ea()}{skipped}{Localization.Messages.EB()}");
        }
        catch (System.Exception ex)
        {
            active.Editor.WriteMessage($"{Localization.Messages.Eb()}{ex.Message}");
        }
    }

    /// <summary>
    /// Places a detail block of a picked bar.
    /// </summary>
    [CommandMethod("GALBETOR_EXTRACTBAR")]
    public void ExtractBar()
    {
        if (!LicenseGuard.EnsureLicensed()) return;
        this.ExecuteExtractBar();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ExecuteExtractBar()
    {
        if (!LicenseGuard.EnsureLicensed()) return;
        Document? active = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (active == null) return;

        try
        {
            // Extraction is refused in paper space before any prompt is shown.
            if (LayoutUnits.IsPaperSpace(active.Database, active.Database.CurrentSpaceId, null)) throw new ArgumentException(Localization.Messages.EC());
            PromptEntityResult pick = active.Editor.GetEntity(Localization.Messages.Ec());
            if (pick.Status != PromptStatus.OK) return;
            ObjectId resource;
            BarCurveDocument bar;
            using (Transaction read = active.Database.TransactionManager.StartTransaction())
            {
                Entity picked = (Entity)read.GetObject(pick.ObjectId, OpenMode.ForRead);
                // The picked entity may be a bar itself or something linked to one; it is resolved
                // to the bar entity, whose id is stored later in the detail record.
                resource = ExtractedBarRecords.FindBarEntityId(picked, read);
                if (resource.IsNull) throw new ArgumentException(Localization.Messages.ED());
                bar = BarCurveStorage.ReadDocument((Entity)read.GetObject(resource, OpenMode.ForRead), read, true)
                    ?? throw new ArgumentException(Localization.Messages.Ed());
            }

            GalbeTor.UI.Settings.GalbeTorSettings settings = GalbeTor.UI.Settings.GalbeTorSettingsStore.Load();
            // The detail scale falls back to 50 whenever the sheet scale denominator is not one of
            // the DetailScalePlan choices.
            ExtractedBarOptions initial = new()
            {
                SheetScale = settings.DrawingPresentation.ScaleDenominator,
                DetailScale = DetailScalePlan.Choices.Contains(settings.DrawingPresentation.ScaleDenominator)
                    ? settings.DrawingPresentation.ScaleDenominator : 50,
            };
            using Transaction write = active.Database.TransactionManager.StartTransaction();
            // The new block goes on the current layer, so a locked, off or frozen current layer is
            // rejected before anything is built.
            LayerTableRecord layer = (LayerTableRecord)write.GetObject(active.Database.Clayer, OpenMode.ForRead);
            if (layer.IsLocked || layer.IsOff || layer.IsFrozen) throw new ArgumentException(Localization.Messages.EE());
            double unit = bar.DrawingUnitMm;
            using BlockReference platform = new(Point3d.Origin, ExtractedBarRecords.CreateDetailBlock(active.Database, write, bar, initial, unit, null));
            platform.SetDatabaseDefaults(active.Database);
            if (!new BlockPlacementJig(platform, Localization.Messages.Ee(), unit, null).RunDrag(active.Editor)) return;
            ((BlockTableRecord)write.GetObject(active.Database.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(platform);
            write.AddNewlyCreatedDBObject(platform, true);
            ExtractedBarRecords.WriteRecord(platform, write, new ExtractedBarRecords.Record(1, initial, unit, Localization.Messages.CK()), resource);
            write.Commit();
            active.Editor.Regen();
            active.Editor.WriteMessage(Localization.Messages.EF());
        }
        catch (System.Exception ex)
        {
            // Unlike the other commands here, failures are also logged with the stack trace before
            // the message is shown.
            ErrorLogger.Log(Localization.Messages.Ef() + ex.StackTrace, ex);
            active.Editor.WriteMessage(Localization.Messages.EG() + ex.Message);
        }
    }

    /// <summary>
    /// Checks the licence and hands off to JoinSelectedBars, which does all of the joining work.
    /// </summary>
    [CommandMethod("GALBETOR_JOINBARS")]
    public void JoinBars()
    {
        if (!LicenseGuard.EnsureLicensed()) return;
        this.JoinSelectedBars();
    }
}
