/*
 * Creates, restyles and edits reinforcement bars that are stored as polylines carrying a
 * serialized bar document, and registers the related AutoCAD commands. PlaceBar and
 * EditExistingBar both write geometry and the document inside one transaction. Each then runs the
 * same refresh sequence (outline, section bars, section blocks, stirrups, distributions, marks) so
 * that dependent objects follow the bar. Drawing marks must stay unique: MarkInUse, NextFreeMark
 * and the edit commit all read marks through GetBarMark and CollectBarMarks. EditExistingBar maps
 * whatever was picked to the owning bar polyline and opens a modal form. It commits only if the
 * stored bar still matches the catalogue's view of it from before the dialog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using App.BeamOutlines;
using App.BlockOverrules;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.UI.Forms;
using GalbeTor.UI.Settings;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using Messages = Localization.Messages;

namespace GalbeTor.Cad;
using Database = Autodesk.AutoCAD.DatabaseServices.Database;

public sealed partial class GalbeTorCommands
{
    /// <summary>
    /// Creates a new bar polyline when existingId is null; otherwise it rewrites the existing
    /// polyline from the document. All database changes happen in one transaction, so an exception
    /// before Commit leaves the drawing unchanged. The error is then shown on the command line and
    /// in a message box, and the method returns without regenerating or adding a mark.
    /// </summary>
    private static void PlaceBar(Database database, Autodesk.AutoCAD.EditorInput.Editor editor, BarCurveDocument document, GalbeTorSettings settings, ObjectId existingId = default)
    {
        // Assigned just before Commit and used only after the transaction has closed, for
        // inserting the mark; the catch block returns, so it is always set when it is read.
        ObjectId barId;
        try
        {
            IReadOnlyList<BarPathSegment> segments = document.Segments;
            // Computed before the transaction so that the final summary message can report the bar
            // length in millimetres.
            double centerlineLength = BarPathMeasurements.CenterlineLengthMm(document);
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                BlockTableRecord space = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
                // The mark check runs before anything is created, so a duplicate mark aborts the
                // whole placement with no layer or polyline added. On a re-place of an existing
                // bar the check runs only when the mark changed.
                if ((existingId.IsNull || !string.Equals(GetBarMark((Autodesk.AutoCAD.DatabaseServices.Entity)transaction.GetObject(existingId, OpenMode.ForRead), transaction), document.Mark, StringComparison.OrdinalIgnoreCase))
                    && MarkInUse(space, transaction, document.Mark))
                {
                    throw new InvalidOperationException("A reinforcement path with this Drawing Mark already exists.");
                }
                // The bar layer is created on demand; UpgradeOpen switches the layer table to
                // write only when a layer has to be added.
                LayerTable layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
                if (!layers.Has(settings.BarLayer))
                {
                    layers.UpgradeOpen();
                    LayerTableRecord layerTableRecord = new LayerTableRecord
                    {
                        Name = settings.BarLayer
                    };
                    layers.Add(layerTableRecord);
                    transaction.AddNewlyCreatedDBObject(layerTableRecord, add: true);
                }
                // A new polyline is built from the document, while an existing one is opened for
                // write and reshaped in place, so its ObjectId is kept.
                Polyline polyline = existingId.IsNull ? PolylineConverter.CreatePolyline(document) : (Polyline)transaction.GetObject(existingId, OpenMode.ForWrite);
                // The finally block disposes the polyline wrapper once the transaction work is
                // done, both for a newly created entity and for an opened one.
                try
                {
                    if (existingId.IsNull)
                    {
                        // Database defaults are applied before appending; ApplyBarStyle below then
                        // overrides layer, colour, lineweight and width.
                        polyline.SetDatabaseDefaults();
                        space.AppendEntity(polyline);
                        transaction.AddNewlyCreatedDBObject(polyline, add: true);
                    }
                    else
                    {
                        PolylineConverter.ApplyToPolyline(polyline, document);
                    }
                    // commitEditedLayer is true here, so both new and re-placed bars end up on the
                    // configured bar layer.
                    ApplyBarStyle(polyline, settings, commitEditedLayer: true, document.ReinforcementRole);
                    // The document is stored on the polyline first. The following calls then
                    // refresh outlines, section bars and blocks, stirrup and bar distributions,
                    // and marks across the current space, in the same order that EditExistingBar
                    // uses.
                    BarCurveStorage.WriteDocument(polyline, transaction, document);
                    BeamOutlineHelper.UpsertOutline(polyline, transaction, document);
                    SectionBarSynchronizer.SyncSectionBars(space, transaction);
                    BarSectionDrawing.RefreshSectionBlocks(space.Database, transaction);
                    StirrupDistributor.DistributeStirrups(space, transaction);
                    BarDistributionOps.UpdateBarDistributions(space, transaction, null);
                    MarkPlacement.RefreshMarks(space, transaction, null);
                    // Sets the drawing's INSUNITS from the document's unit size: 10 mm per unit
                    // gives centimetres, 1000 gives metres, and any other value, including 1,
                    // gives millimetres.
                    database.Insunits =
                        document.DrawingUnitMm == 10d ? UnitsValue.Centimeters : (document.DrawingUnitMm == 1000d ? UnitsValue.Meters : UnitsValue.Millimeters);
                    barId = polyline.ObjectId;
                    // Commit happens before the summary message, so the message is written only
                    // for a placement that was saved.
                    transaction.Commit();
                    editor.WriteMessage($"{((document.ReinforcementRole == Messages.Bc()) ? "Link" : "Reinforcement")} {document.Mark}: {segments.Count} linked path segment(s), bar length {centerlineLength:0.##}mm.");
                }
                finally
                {
                    ((IDisposable)polyline)?.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            // Placement failures stop here, so no regeneration and no mark insertion follow.
            editor.WriteMessage("GALBETOR_NEWBAR failed: " + ex.Message);
            System.Windows.Forms.MessageBox.Show(ex.Message, "GalbeTor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // Regen runs only after a successful commit, so the newly stored geometry and width are
        // displayed.
        editor.Regen();
        // Mark insertion has its own try block, so a failure there only writes a message and
        // leaves the committed bar in place.
        try
        {
            if (settings.ShowBarMarks)
            {
                // The mark style is resolved for the current space. The mark is attached using the
                // ObjectId captured inside the committed transaction.
                BarMarkStyle barMarkStyle = LayoutUnits.GetBarMarkStyle(settings, database, database.CurrentSpaceId, false, null, false);
                InsertMarkAtCurve(database, editor, barId, document, barMarkStyle, null, null);
            }
        }
        catch (Exception ex2)
        {
            editor.WriteMessage("GalbeTor mark refresh failed: " + ex2.Message);
        }
    }

    /// <summary>
    /// Applies layer, colour, zero lineweight and, for polylines, a constant display width taken
    /// from the role's category. When commitEditedLayer is false, the entity keeps its current
    /// layer; EditExistingBar calls it that way.
    /// </summary>
    internal static void ApplyBarStyle(Autodesk.AutoCAD.DatabaseServices.Entity entity, GalbeTorSettings settings, bool commitEditedLayer = true,
        string role = "Bar")
    {
        if (commitEditedLayer) entity.Layer = settings.BarLayer;
        ApplyBarColor(entity, settings, role);
        entity.LineWeight = LineWeight.LineWeight000;
        if (entity is Polyline polyline)
        {
            // The unit factor passed to DisplayWidth is 1000, 10 or 1, chosen by comparing the
            // length unit setting with two localized unit names; any other setting uses 1.
            polyline.ConstantWidth = settings.DisplayWidth(GalbeTorSettings.CategoryForRole(role),
                settings.LengthUnit == Messages.ag() ? 1000d : (settings.LengthUnit == Messages.aH() ? 10d : 1d));
        }
    }

    /// <summary>
    /// When settings supply a category colour, it is parsed as an HTML colour string and applied as
    /// a true RGB colour; for example, #FF0000 yields RGB 255,0,0. With no category colour, the ACI
    /// index from settings is used instead.
    /// </summary>
    private static void ApplyBarColor(Autodesk.AutoCAD.DatabaseServices.Entity entity, GalbeTorSettings settings, string role = "Bar")
    {
        string text = settings.ColorFor(GalbeTorSettings.CategoryForRole(role));
        if (text != null)
        {
            System.Drawing.Color color = System.Drawing.ColorTranslator.FromHtml(text);
            entity.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(color.R, color.G, color.B);
        }
        else
        {
            entity.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, (short)settings.BarColorAci);
        }
    }

    /// <summary>
    /// Returns the smallest positive whole number not yet used as a mark, formatted as invariant
    /// text. Used numbers come from the database-wide mark collection and from entities in the
    /// current space. Non-numeric marks are ignored, so with marks 1, 2, A and 4 the result is 3,
    /// and with no numeric marks it is 1.
    /// </summary>
    private static string NextFreeMark(Database database)
    {
        using (Transaction transaction = database.TransactionManager.StartTransaction())
        {
            BlockTableRecord space = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForRead);
            // This int.TryParse uses the current culture and default number styles, so a leading
            // sign and surrounding whitespace are accepted; zero and negative values are then
            // dropped.
            HashSet<int> usedNumbers = CollectBarMarks(database, transaction, null)
                .Select(mark => int.TryParse(mark, out int parsed) ? parsed : 0)
                .Where(number => number > 0)
                .ToHashSet();
            foreach (ObjectId id in space)
            {
                // The current-space scan parses with NumberStyles.None, so only plain digit
                // strings count: 12 is taken, but +12 or " 12" is not.
                if (transaction.GetObject(id, OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Entity entity
                    && int.TryParse(GetBarMark(entity, transaction), NumberStyles.None, CultureInfo.InvariantCulture, out int number)
                    && number > 0)
                {
                    usedNumbers.Add(number);
                }
            }
            int next = 1;
            // The int.MaxValue bound keeps the counter from overflowing even if every smaller
            // value were taken.
            while (usedNumbers.Contains(next) && next < int.MaxValue)
            {
                next++;
            }
            return next.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Checks the database-wide mark collection first, using whatever comparison that collection
    /// applies. It then scans the current space case-insensitively, so A1 and a1 count as the same
    /// mark there. Returns true on the first match found.
    /// </summary>
    private static bool MarkInUse(BlockTableRecord space, Transaction transaction, string mark)
    {
        if (CollectBarMarks(space.Database, transaction, null).Contains(mark))
        {
            return true;
        }
        foreach (ObjectId id in space)
        {
            if (transaction.GetObject(id, OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Entity entity
                && string.Equals(GetBarMark(entity, transaction), mark, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Spiral bar block records take precedence; otherwise only polylines with a stored bar
    /// document have a mark. Any other entity, or a document that reads as null, yields null, which
    /// never equals a non-null mark in the comparisons that use this.
    /// </summary>
    private static string GetBarMark(Autodesk.AutoCAD.DatabaseServices.Entity entity, Transaction transaction)
    {
        SpiralBarBlocks.Record record = SpiralBarBlocks.ReadRecord(entity, transaction);
        if (record != null)
        {
            return record.Model.Mark;
        }
        if (!(entity is Polyline polyline) || !BarCurveStorage.HasDocument(polyline, transaction))
        {
            return null;
        }
        return BarCurveStorage.ReadDocument(polyline, transaction, false)?.Mark;
    }

    /// <summary>
    /// Diagnostic command that prints three system variables and then reports on a picked entity.
    /// For a polyline it shows whether a bar document is stored and the vertex count; for anything
    /// else it shows the runtime type name. It only reads and never commits.
    /// </summary>
    [Autodesk.AutoCAD.Runtime.CommandMethod("GALBETOR_GRIPCHECK")]
    public void GripCheck()
    {
        Document document = Application.DocumentManager.MdiActiveDocument;
        if (document == null)
        {
            return;
        }
        Autodesk.AutoCAD.EditorInput.Editor editor = document.Editor;
        object firstVariable = Application.GetSystemVariable(Messages.CX());
        object secondVariable = Application.GetSystemVariable(Messages.Cx());
        object thirdVariable = Application.GetSystemVariable(Messages.CY());
        editor.WriteMessage(Messages.Cy() + firstVariable + Messages.CZ() + secondVariable + Messages.Cz() + thirdVariable + Messages.aR());
        editor.WriteMessage(Messages.cA());
        PromptEntityResult result = editor.GetEntity(Messages.ca());
        if (result.Status != PromptStatus.OK)
        {
            return;
        }
        using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
        {
            if (!(transaction.GetObject(result.ObjectId, OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Entity entity))
            {
                return;
            }
            if (entity is Polyline polyline)
            {
                bool hasDocument = BarCurveStorage.HasDocument(polyline, transaction);
                editor.WriteMessage(Messages.cB() + hasDocument + Messages.cb() + polyline.NumberOfVertices + Messages.cC());
                return;
            }
            editor.WriteMessage(Messages.cc() + entity.GetType().Name + Messages.cD());
        }
    }

    /// <summary>
    /// Each of these commands checks the licence, and its helper checks again before acting; an
    /// unlicensed call does nothing further.
    /// </summary>
    [Autodesk.AutoCAD.Runtime.CommandMethod("GALBETOR_COPY")]
    public void Copy()
    {
        if (LicenseGuard.EnsureLicensed())
        {
            SendCopyCommand();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SendCopyCommand()
    {
        if (LicenseGuard.EnsureLicensed())
        {
            Document mdiActiveDocument = Application.DocumentManager.MdiActiveDocument;
            // The "_." prefix asks for the built-in, non-localized command, and the trailing space
            // acts as Enter. The string is queued to run after the current command ends rather
            // than inline.
            mdiActiveDocument?.SendStringToExecute("_.COPY ", activate: true, wrapUpInactiveDoc: false, echoCommand: false);
        }
    }

    [Autodesk.AutoCAD.Runtime.CommandMethod("GALBETOR_MOVEBAR")]
    public void MoveBar()
    {
        if (LicenseGuard.EnsureLicensed())
        {
            SendMoveCommand();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SendMoveCommand()
    {
        if (LicenseGuard.EnsureLicensed())
        {
            Document mdiActiveDocument = Application.DocumentManager.MdiActiveDocument;
            // Same queued native-command pattern as the copy command, here for MOVE.
            mdiActiveDocument?.SendStringToExecute("_.MOVE ", activate: true, wrapUpInactiveDoc: false, echoCommand: false);
        }
    }

    [Autodesk.AutoCAD.Runtime.CommandMethod("GALBETOR_STRETCHBAR")]
    public void StretchBar()
    {
        if (LicenseGuard.EnsureLicensed())
        {
            ShowStretchHint();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowStretchHint()
    {
        if (LicenseGuard.EnsureLicensed())
        {
            Document mdiActiveDocument = Application.DocumentManager.MdiActiveDocument;
            // Only prints guidance; no geometry is changed.
            mdiActiveDocument?.Editor.WriteMessage("Use grip-stretch on the bar path centerline vertices; the path remains attached to the block reference. Full path stretch (not just grips) is not implemented yet.");
        }
    }

    /// <summary>
    /// UsePickSet lets the command see a selection that exists when it starts; the edit itself is
    /// reached through Edit after two licence checks.
    /// </summary>
    [Autodesk.AutoCAD.Runtime.CommandMethod("GALBETOR_EDITBAR", CommandFlags.UsePickSet | CommandFlags.Redraw)]
    public void EditBar()
    {
        if (LicenseGuard.EnsureLicensed())
        {
            RunEditBar();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RunEditBar()
    {
        if (LicenseGuard.EnsureLicensed())
        {
            Edit();
        }
    }

    /// <summary>
    /// Edits the bar behind whatever entity was picked. It maps the pick to its owning polyline and
    /// stops if NotifyIfOpeningBlock reports true for it or its host view. It lets special entities
    /// take their own path, reads and, if needed, repairs the stored document, and shows the
    /// matching modal form. It commits only after checking that the bar was not changed in the
    /// meantime; every failure becomes a command-line message.
    /// </summary>
    private void EditExistingBar(ObjectId selectedId)
    {
        Document mdiActiveDocument = Application.DocumentManager.MdiActiveDocument;
        if (mdiActiveDocument == null)
        {
            return;
        }
        Autodesk.AutoCAD.EditorInput.Editor editor = mdiActiveDocument.Editor;
        try
        {
            if (NotifyIfOpeningBlock(selectedId))
            {
                return;
            }
            // objectId starts as the pick and is replaced by a resolved owner when one is found;
            // otherwise the pick itself is used.
            ObjectId objectId = selectedId;
            using (Transaction transaction = mdiActiveDocument.Database.TransactionManager.StartTransaction())
            {
                Autodesk.AutoCAD.DatabaseServices.Entity entity = transaction.GetObject(objectId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
                if (entity != null)
                {
                    bool placementResolved = false;
                    // A slab rebar block reference whose boundary record has a source placement is
                    // redirected to its outline polyline, and the other owner lookups are skipped.
                    if (entity is BlockReference reference)
                    {
                        Polyline boundary = SlabRebarPlacement.GetBoundaryPolyline(reference, transaction);
                        if (boundary != null && SlabRebarStore.ReadRecord(boundary, transaction)?.Model.SourcePlacement != null)
                        {
                            objectId = RebarSourceOps.RequireOutline(boundary, transaction).ObjectId;
                            placementResolved = true;
                        }
                    }
                    if (!placementResolved)
                    {
                        // A detail-scale tag must resolve to an owner; unlike the lookups below, a
                        // missing owner here is an error.
                        if (DetailScaleHelper.HasScaleRecord(entity, transaction))
                        {
                            objectId = DetailScaleHelper.FindDetailOwner(entity, transaction);
                            if (objectId.IsNull)
                            {
                                throw new ArgumentException("Selected tag is not linked to a bending schedule row.");
                            }
                        }
                        else
                        {
                            // Stirrup ownership is tried before bar-distribution ownership; the
                            // first non-null owner wins.
                            ObjectId ownerId = StirrupDistributor.FindOwnerObject(entity, transaction);
                            if (ownerId.IsNull)
                            {
                                ownerId = BarDistributionOps.FindBarCurveOwner(entity, transaction);
                            }
                            if (!ownerId.IsNull)
                            {
                                objectId = ownerId;
                            }
                        }
                    }
                }
            }
            // A second transaction looks for a single referencing beam view of the resolved
            // polyline; if one is found, NotifyIfOpeningBlock is consulted for it too, and a true
            // result ends the edit.
            ObjectId hostId = ObjectId.Null;
            using (Transaction transaction = mdiActiveDocument.Database.TransactionManager.StartTransaction())
            {
                if (!objectId.IsNull && !objectId.IsErased && transaction.GetObject(objectId, OpenMode.ForRead) is Polyline polyline)
                {
                    hostId = BeamViewStore.FindSoleReference(polyline, transaction);
                }
            }
            if (!hostId.IsNull && NotifyIfOpeningBlock(hostId))
            {
                return;
            }
            // Entities with their own editor are handled by TryEditSpecialEntity; the generic bar
            // flow continues only when it returns false.
            if (TryEditSpecialEntity(objectId))
            {
                return;
            }
            // The commit step later compares the stored bar with this catalogue's resolution of
            // the original document, so the catalogue is rebuilt before that document is read.
            CatalogueStore.RebuildCatalogue(mdiActiveDocument.Database);
            ObjectId sourceId = objectId;
            BarCurveDocument original;
            BarCurveDocument editable;
            using (Transaction transaction = mdiActiveDocument.Database.TransactionManager.StartTransaction())
            {
                Autodesk.AutoCAD.DatabaseServices.Entity entity = transaction.GetObject(sourceId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
                // Section placements point back to a source bar, so the edit is redirected to that
                // source polyline.
                if (entity != null && BarSectionDrawing.HasPlacement(entity, transaction))
                {
                    sourceId = BarSectionDrawing.ResolvePlacementId(entity, transaction);
                }
                if (sourceId.IsNull || sourceId.IsErased || !(transaction.GetObject(sourceId, OpenMode.ForRead) is Polyline polyline))
                {
                    throw new InvalidOperationException("Selected tag is not linked to a bending-schedule row or canonical GalbeTor bar.");
                }
                // Read without transform here, unlike the re-read at commit time, which uses
                // transform: true.
                original = BarCurveStorage.ReadDocument(polyline, transaction, transform: false) ?? throw new InvalidOperationException("GalbeTor_EDITBAR requires a valid GalbeTor curved bar.");
                // If the polyline no longer matches its stored document, for example after native
                // grip edits, the document is reconciled from the current vertices and saved. That
                // repair is committed by this transaction, so it persists even if the dialog is
                // later cancelled.
                try
                {
                    PolylineConverter.ValidatePolyline(polyline, original);
                }
                catch (InvalidOperationException)
                {
                    original = BarCurveNativeEditReconciler.ReconcileGeometry(original, PolylineConverter.ReadVertices(polyline, original.DrawingUnitMm));
                    polyline.UpgradeOpen();
                    BarCurveStorage.SaveDocument(polyline, transaction, original, refreshGeometry: true, allowSnapshotRepair: true);
                }
                // For the role that selects StirrupForm, the form receives the document extended
                // with its section bars; all other bars are edited as stored.
                editable = (original.ReinforcementRole == Messages.Bc()) ? SectionBarSynchronizer.WithSectionBars(polyline, transaction, original) : original;
                transaction.Commit();
            }
            BarCurveDocument accepted;
            // Cancelling either form returns before the commit transaction starts, leaving the bar
            // as it was after any geometry repair.
            if (original.ReinforcementRole == Messages.Bc())
            {
                using StirrupForm stirrupForm = new StirrupForm(editable);
                ConfigureStirrupForm(stirrupForm, mdiActiveDocument.Database);
                if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(stirrupForm) != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }
                accepted = stirrupForm.AcceptedDocument;
            }
            else
            {
                using NewBarForm newBarForm = new NewBarForm(editable);
                ConfigureNewBarForm(newBarForm, mdiActiveDocument.Database);
                // Two handlers are attached to the form's ValidateForSave event. Each receives the
                // candidate document and passes it, with the drawing database, to the
                // section-layout rebuild and to the source-bar update for sourceId.
                newBarForm.ValidateForSave += delegate (BarCurveDocument candidate)
                {
                    SectionBarSynchronizer.RebuildSectionLayout(mdiActiveDocument.Database, candidate);
                };
                newBarForm.ValidateForSave += delegate (BarCurveDocument candidate)
                {
                    RebarSourceOps.UpdateSourceBar(mdiActiveDocument.Database, sourceId, candidate);
                };
                if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(newBarForm) != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }
                accepted = newBarForm.AcceptedDocument;
            }
            // Link data from the original document is carried onto the accepted one, and the
            // result is validated before anything is written.
            BarCurveDocument updated = BarEditLinkPreservation.Apply(original, accepted);
            updated.Validate();
            GalbeTorSettings galbeTorSettings = GalbeTorSettingsStore.Load();
            // All checks and writes below share one transaction; any exception skips Commit, so
            // disposing the transaction discards every change made in it.
            using (Transaction transaction = mdiActiveDocument.Database.TransactionManager.StartTransaction())
            {
                Polyline polyline = transaction.GetObject(sourceId, OpenMode.ForWrite) as Polyline ?? throw new InvalidOperationException("Bar was erased before the edit could be committed.");
                BarCurveDocument stored = BarCurveStorage.ReadDocument(polyline, transaction, transform: true) ?? throw new InvalidOperationException("Bar Edit source is no longer a valid GalbeTor bar.");
                BarCurveDocument expected = CatalogueStore.LoadCatalogue(mdiActiveDocument.Database, transaction).Resolve(original);
                // Concurrency check: the bar stored now must have the same EntityId and an
                // identical serialized form to the catalogue's version of the original. Any
                // difference aborts the commit.
                if (!string.Equals(stored.EntityId, expected.EntityId, StringComparison.OrdinalIgnoreCase) ||
                    !BarCurveCodec.Serialize(stored).Equals(BarCurveCodec.Serialize(expected), StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("Bar was changed by another session while Bar Edit was open. No changes were committed.");
                }
                BlockTableRecord blockTableRecord = (BlockTableRecord)transaction.GetObject(polyline.OwnerId, OpenMode.ForRead);
                // A changed mark must not appear in the database-wide mark collection; keeping the
                // same mark, even with different casing, skips this check.
                if (!string.Equals(updated.Mark, original.Mark, StringComparison.OrdinalIgnoreCase) && CollectBarMarks(mdiActiveDocument.Database, transaction, null).Contains(updated.Mark))
                {
                    throw new InvalidOperationException("This Drawing Mark is already used by another reinforcement.");
                }
                // Scans the other entities in the owner block, skipping the edited bar itself.
                foreach (ObjectId id in blockTableRecord)
                {
                    if (id == sourceId)
                    {
                        continue;
                    }
                    if (transaction.GetObject(id, OpenMode.ForRead) is Polyline otherPolyline && BarCurveStorage.HasDocument(otherPolyline, transaction))
                    {
                        BarCurveDocument otherDocument = BarCurveStorage.ReadDocument(otherPolyline, transaction, transform: false);
                        if (otherDocument != null)
                        {
                            // Another polyline carrying the same EntityId is treated as a
                            // concurrent change and aborts the commit.
                            if (string.Equals(otherDocument.EntityId, stored.EntityId, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new InvalidOperationException("Bar was changed by another session while Bar Edit was open. No changes were committed.");
                            }
                            // When another bar without a distribution shares the target mark, a
                            // bending schedule is built from the pair. Its return value is not
                            // used; if it throws, the commit is aborted.
                            if (string.Equals(otherDocument.Mark, updated.Mark, StringComparison.OrdinalIgnoreCase) && !DistributionTools.HasDistribution(otherPolyline, transaction))
                            {
                                BarBendingSchedule.Build(new BarDocumentList<BarCurveDocument>(new[] { updated, otherDocument }));
                            }
                            // In addition to the collection check above, a changed mark is
                            // compared case-insensitively against every other bar in the owner
                            // block.
                            if (!string.Equals(updated.Mark, original.Mark, StringComparison.OrdinalIgnoreCase) && string.Equals(otherDocument.Mark, updated.Mark, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new InvalidOperationException("This Drawing Mark is already used by another reinforcement.");
                            }
                        }
                    }
                }
                PolylineConverter.ApplyToPolyline(polyline, updated);
                // commitEditedLayer is false, so an edited bar stays on whatever layer it is on
                // now.
                ApplyBarStyle(polyline, galbeTorSettings, commitEditedLayer: false, updated.ReinforcementRole);
                // Replaces the width set by ApplyBarStyle with one computed from the document's
                // own unit size instead of the length unit setting.
                polyline.ConstantWidth = galbeTorSettings.DisplayWidth(GalbeTorSettings.CategoryForRole(updated.ReinforcementRole), updated.DrawingUnitMm);
                BarCurveStorage.SaveDocument(polyline, transaction, updated, refreshGeometry: true, allowSnapshotRepair: true);
                // If the bar has a slab rebar outline with a readable record, that rebar is
                // rebuilt from the updated bar before the shared refresh sequence runs.
                ObjectId rebarId = SlabRebarStore.GetOrCreateRecordId(polyline, transaction);
                if (!rebarId.IsNull && !rebarId.IsErased && transaction.GetObject(rebarId, OpenMode.ForRead) is Polyline outline)
                {
                    SlabRebarStore.Record record = SlabRebarStore.ReadRecord(outline, transaction);
                    if (record != null)
                    {
                        RebarSourceOps.TryRebuildRebar(blockTableRecord, transaction, outline, record, galbeTorSettings);
                    }
                }
                // Same refresh sequence as PlaceBar, but scoped to the block that owns the bar
                // rather than the current space.
                BeamOutlineHelper.UpsertOutline(polyline, transaction, updated);
                SectionBarSynchronizer.SyncSectionBars(blockTableRecord, transaction);
                BarSectionDrawing.RefreshSectionBlocks(blockTableRecord.Database, transaction);
                StirrupDistributor.DistributeStirrups(blockTableRecord, transaction);
                BarDistributionOps.UpdateBarDistributions(blockTableRecord, transaction, null);
                MarkPlacement.RefreshMarks(blockTableRecord, transaction, null);
                transaction.Commit();
                editor.WriteMessage("Bar updated.");
            }
        }
        catch (System.Exception ex)
        {
            // Edit failures only produce a command-line message; unlike placement, no message box
            // is shown.
            editor.WriteMessage("GalbeTor bar edit failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Licence-checked command entry point that hands over to CloneBarCurveWithNewId.
    /// </summary>
    [Autodesk.AutoCAD.Runtime.CommandMethod("GALBETOR_BARREPAIR")]
    public void RepairBar()
    {
        if (LicenseGuard.EnsureLicensed())
        {
            CloneBarCurveWithNewId();
        }
    }
}
