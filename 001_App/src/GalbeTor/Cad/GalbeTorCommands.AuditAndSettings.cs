/*
 * Implements the editor commands that repair duplicate bar entity IDs, send a selection to the
 * reinforcement check session, print details of one bar model, open the regulation and parameter
 * dialogs, and apply edited parameters to the open drawing. Each public command checks the license
 * and then calls a private NoInlining method, which checks the license again before doing its
 * work. ApplyParameters reads the settings before and after the dialog and turns the differences
 * into change flags. It walks every layout block in one transaction and restyles or rebuilds each
 * GalbeTor-managed entity that the flags cover, skipping any on locked layers. It then refreshes
 * the derived annotations, commits, regenerates the display and reports how many objects changed.
 */
using App.BeamOutlines;
using App.BlockOverrules;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using GalbeTor.Core.Bars;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.UI.Forms;
using GalbeTor.UI.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace GalbeTor.Cad;

public sealed partial class GalbeTorCommands
{
    /// <summary>
    /// Gives the selected bar model a new random entity ID, but only when another bar polyline in
    /// the same owner block has the same ID, compared without regard to case, and the user
    /// confirms.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CloneBarCurveWithNewId()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }

        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }

        var editor = document.Editor;
        var entityResult = editor.GetEntity(
            new PromptEntityOptions("\nSelect a bar centerline model to change its entity ID: "));

        if (entityResult.Status != PromptStatus.OK)
        {
            return;
        }

        try
        {
            // Every early return and every exception disposes this transaction without committing
            // it, so nothing is written unless execution reaches Commit.
            using var transaction = document.Database.TransactionManager.StartTransaction();
            // These throws end up in the catch below, which turns them into a command-line message
            // instead of a crash.
            var padder = transaction.GetObject(entityResult.ObjectId, OpenMode.ForRead) as Polyline
                         ?? throw new InvalidOperationException("Selected entity is not a polyline.");
            var model = BarCurveStorage.ReadDocument(padder, transaction, true)
                        ?? throw new InvalidOperationException("Selected polyline is not a GalbeTor bar model.");
            // Only siblings in the block that holds the selected polyline are compared, so the
            // same ID in another layout is not treated as a conflict.
            var owner = (BlockTableRecord)transaction.GetObject(padder.OwnerId, OpenMode.ForRead);
            var hasDuplicate = false;
            // Collects the ID of every bar model in the owner, the selected one included, so the
            // new GUID can be checked against all of them. The comparer ignores case, like the
            // duplicate test below.
            var existingIdentities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId id in owner)
            {
                // Skips non-polylines and polylines that carry no bar document before any read is
                // attempted.
                if (transaction.GetObject(id, OpenMode.ForRead) is not Polyline candidate
                    || !BarCurveStorage.HasDocument(candidate, transaction))
                {
                    continue;
                }

                var candidateModel = BarCurveStorage.ReadDocument(candidate, transaction, false);
                if (candidateModel is null)
                {
                    continue;
                }

                existingIdentities.Add(candidateModel.EntityId);
                // The selected object is excluded, so its own ID never counts as a conflict. For
                // example, two bars with IDs "A1" and "a1" set the flag, while a bar whose ID
                // appears once does not.
                if (id != entityResult.ObjectId
                    && string.Equals(candidateModel.EntityId, model.EntityId, StringComparison.OrdinalIgnoreCase))
                {
                    hasDuplicate = true;
                }
            }

            // Without a conflict the command reports this and stops, leaving the drawing
            // unchanged.
            if (!hasDuplicate)
            {
                editor.WriteMessage("\nThe selected bar does not have an ID conflict.");
                return;
            }

            // AllowNone false rejects an empty answer, so the user must pick a keyword or cancel.
            // Cancelling gives a non-OK status.
            var confirmation = new PromptKeywordOptions(
                "\nChange this bar model's entity ID?",
                "Yes No")
            {
                AllowNone = false
            };
            var confirmed = editor.GetKeywords(confirmation);
            // Any answer other than Yes, including a cancel, leaves the model untouched.
            if (confirmed.Status != PromptStatus.OK || confirmed.StringResult != "Yes")
            {
                return;
            }

            string entityId;
            // The loop repeats until the GUID matches none of the collected IDs in the owner
            // block.
            do
            {
                entityId = Guid.NewGuid().ToString();
            } while (existingIdentities.Contains(entityId));

            // The polyline was opened for read, so it must be upgraded before its stored document
            // can be rewritten.
            padder.UpgradeOpen();
            // The `with` expression builds a copy of the model record with only EntityId replaced.
            // All other stored values are saved as they were read.
            BarCurveStorage.SaveDocument(padder, transaction, model with { EntityId = entityId }, true, true);
            // Commits only after the save succeeds. An exception from SaveDocument skips this, and
            // the change is rolled back.
            transaction.Commit();
            editor.WriteMessage("\nBar model entity ID was updated.");
        }
        catch (System.Exception exception)
        {
            editor.WriteMessage($"\nFailed to repair the bar model entity ID: {exception.Message}");
        }
    }


    /// <summary>
    /// UsePickSet lets the command see objects that were selected before it was started.
    /// </summary>
    [CommandMethod("GALBETOR_BARAUDIT", CommandFlags.UsePickSet)]
    public void BarAudit()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }

        AuditSelectedBars();
    }


    /// <summary>
    /// Sends either the preselected objects or a fresh selection to the reinforcement check
    /// session.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AuditSelectedBars()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }

        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }

        try
        {
            // The implied (pickfirst) selection is read first. The interactive prompt below is
            // used only when it did not return OK.
            var implied = document.Editor.SelectImplied();
            // The implied selection is cleared right after it is read, so those objects are no
            // longer left preselected.
            document.Editor.SetImpliedSelection([]);
            if (implied.Status != PromptStatus.OK)
            {
                // AllowDuplicates false keeps the same object from being added twice to the
                // returned selection.
                implied = document.Editor.GetSelection(new PromptSelectionOptions
                {
                    MessageForAdding = "\nSelect drawing entities for the material takeoff: ",
                    AllowDuplicates = false
                });
            }

            // A cancelled or empty prompt ends the command quietly.
            if (implied.Status != PromptStatus.OK)
            {
                return;
            }

            // All selected object IDs are passed unfiltered. Any sorting into bar types happens
            // inside the session.
            ReinforcementCheckSession.Show(document, implied.Value.GetObjectIds());
        }
        catch (System.Exception exception)
        {
            document.Editor.WriteMessage($"\nTakeoff failed: {exception.Message}");
        }
    }

    [CommandMethod("GALBETOR_BARINFO")]
    public void BarInfo()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }

        ReportBarInfo();
    }


    /// <summary>
    /// Prints one summary line for a selected bar model. When the bar has a private roll segment,
    /// it also prints the result of the bend detailing check.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ReportBarInfo()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }

        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }

        var editor = document.Editor;
        var entityResult = editor.GetEntity("\nSelect a bar centerline model: ");
        if (entityResult.Status != PromptStatus.OK)
        {
            return;
        }

        try
        {
            using var transaction = document.Database.TransactionManager.StartTransaction();
            // `as` gives null for other entity types, so a wrong pick produces a message rather
            // than an exception.
            var padder = transaction.GetObject(entityResult.ObjectId, OpenMode.ForRead) as Polyline;
            if (padder is null)
            {
                document.Editor.WriteMessage("\nSelected entity is not a polyline.");
                return;
            }

            // Null here covers both polylines without bar data and models that cannot be read. The
            // message names both cases.
            var model = BarCurveStorage.ReadDocument(padder, transaction, true);
            if (model is null)
            {
                document.Editor.WriteMessage(
                    "\nSelected polyline is not a supported GalbeTor bar model or its schema is newer or incompatible.");
                return;
            }

            // The centerline length is computed from the model's segments and printed with one
            // decimal, for example 1234.5 mm.
            var centerlineLengthMm = BarPathMeasurements.CenterlineLengthMm(model);
            editor.WriteMessage(
                $"\nMark: {model.Mark}; ID: {model.EntityId}; D={model.DiameterMm}; Grade: {model.SteelGrade}; Qty: {model.Quantity}; "
                + $"Centerline length: {centerlineLengthMm:0.0} mm; "
                + $"Segments: {model.Segments.Count}; Schema: {model.SchemaVersion}");

            // The check runs on every model, but its results are printed only when at least one
            // segment is a private roll. Without such a segment nothing is reported, whatever the
            // check returned.
            var privateRollViolations = BarBendDetailingCheck2004.Check(model);
            var hasPrivateRoll = model.Segments.Any(segment => segment.Kind == BarPathSegmentKinds.PrivateRoll);
            if (hasPrivateRoll)
            {
                // An empty violation list gives a single pass line. Otherwise one line is written
                // per violation. For example, segment 2 with an inside radius of 40.0 mm against a
                // required 56.0 mm is listed as below the requirement.
                if (privateRollViolations.Count == 0)
                {
                    document.Editor.WriteMessage(
                        "\nPrivate roll passes the YSt.1/89/2004.0 §7.6.1 bend detailing check.");
                }
                else
                {
                    foreach (var violation in privateRollViolations)
                    {
                        document.Editor.WriteMessage(
                            $"\nPrivate roll segment {violation.SegmentNumber}: inside radius "
                            + $"{violation.InsideRadiusMm:0.0} mm is below required "
                            + $"{violation.MinimumInsideRadiusMm:0.0} mm.");
                    }
                }
            }
        }
        catch (System.Exception exception)
        {
            // Any failure while reading or measuring is reported on the command line, and the
            // transaction is disposed without a commit.
            document.Editor.WriteMessage($"\nFailed to inspect bar model: {exception.Message}");
        }
    }


    [CommandMethod("GALBETOR_REGULATIONS")]
    public void Regulations()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }

        ShowRegulations();
    }


    /// <summary>
    /// Opens the regulations dialog without a category. The mesh and anchoring variants below pass
    /// a category to the same form.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowRegulations()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }

        // The using declaration disposes the form once the modal dialog returns.
        using var form = new RegulationsForm();
        Application.ShowModalDialog(form);
    }


    [CommandMethod("GALBETOR_MESHPARAMETERS")]
    public void MeshParameters()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }

        ShowMeshParameters();
    }


    /// <summary>
    /// Same dialog as ShowRegulations, opened with the Mesh category.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowMeshParameters()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }

        using var form = new RegulationsForm(ReinforcementCategories.Mesh);
        Application.ShowModalDialog(form);
    }


    [CommandMethod("GALBETOR_ANCHORPARAMETERS")]
    public void AnchoringParameters()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }

        ShowAnchoringParameters();
    }


    /// <summary>
    /// Same dialog, opened with the Anchoring category.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowAnchoringParameters()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }

        using var form = new RegulationsForm(ReinforcementCategories.Anchoring);
        Application.ShowModalDialog(form);
    }


    [CommandMethod("GALBETOR_PARAMETERS")]
    public void Parameters()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }

        ApplyParameters();
    }


    /// <summary>
    /// Shows the parameters dialog and, on OK, brings every managed object in the drawing in line
    /// with the new settings.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyParameters()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }

        try
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            var oldSettings = GalbeTorSettingsStore.Load();
            // With no active document the dialog still opens, but it receives the result for a
            // null database.
            using var form = new ParametersForm(ReadLinetypeDashPatterns(document?.Database));
            // Cancelling the dialog ends the command before any comparison or drawing update.
            if (Application.ShowModalDialog(form) != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            var settings = GalbeTorSettingsStore.Load();
            // Display counts as changed when the lineweight, the scale denominator or any
            // reinforcement width differs. Both width tables are sorted by key first, so entry
            // order alone never counts as a change.
            var displayChanged = oldSettings.LineweightHundredthsMm != settings.LineweightHundredthsMm
                || oldSettings.DrawingPresentation.ScaleDenominator != settings.DrawingPresentation.ScaleDenominator
                || !oldSettings.ReinforcementWidths.OrderBy(p => p.Key).SequenceEqual(settings.ReinforcementWidths.OrderBy(p => p.Key));
            // Distribution symbols are restyled when the display changed, or when their own
            // lineweight or colour changed. Colour names are compared without regard to case.
            var distributionChanged = displayChanged
                || oldSettings.DistributionLineweight != settings.DistributionLineweight
                || !string.Equals(
                    oldSettings.ColorFor(ReinforcementCategories.Distribution),
                    settings.ColorFor(ReinforcementCategories.Distribution),
                    StringComparison.OrdinalIgnoreCase);
            // Mesh styling depends on the shared display values and on the mesh colour.
            var meshDisplayChanged = displayChanged || !string.Equals(
                oldSettings.ColorFor(ReinforcementCategories.Mesh),
                settings.ColorFor(ReinforcementCategories.Mesh),
                StringComparison.OrdinalIgnoreCase);
            // Unlike meshDisplayChanged, this flag leads to a full rebuild of the mesh geometry
            // below. It compares the mesh presentation that each settings object derives from its
            // drawing presentation.
            var meshChanged = oldSettings.DrawingPresentation.Mesh(oldSettings.MeshDisplay, false)
                        != settings.DrawingPresentation.Mesh(settings.MeshDisplay, false);
            // Opening blocks depend only on the anchoring colour.
            var anchoringChanged = !string.Equals(
                oldSettings.ColorFor(ReinforcementCategories.Anchoring),
                settings.ColorFor(ReinforcementCategories.Anchoring),
                StringComparison.OrdinalIgnoreCase);
            // Holds the roles, main or transverse, whose bar colour is treated as changed. Later
            // branches look roles up here.
            var changedBarColors = new HashSet<string>(StringComparer.Ordinal);
            foreach (var role in new[] { BarCurveDocument.ReinforcementRoleMain, BarCurveDocument.TransverseRole })
            {
                var category = GalbeTorSettings.CategoryForRole(role);
                // A role changes when the display changed or its category colour differs. When the
                // new category colour is null, a change of the fallback BarColorAci also counts.
                // For example, a null category colour with BarColorAci going from 1 to 3 adds the
                // role.
                var colorChanged = displayChanged
                    || !string.Equals(oldSettings.ColorFor(category), settings.ColorFor(category), StringComparison.OrdinalIgnoreCase)
                    || (settings.ColorFor(category) is null && oldSettings.BarColorAci != settings.BarColorAci);
                if (colorChanged)
                {
                    changedBarColors.Add(role);
                }
            }

            // The settings have already been written by the dialog. Without a drawing there is
            // nothing to restyle.
            if (document is null)
            {
                return;
            }

            // updated, linesUpdated and circlesUpdated count restyled objects by kind. locked
            // counts objects skipped on locked layers. sectionSymbolsUpdated is filled by the
            // refresh after the loop.
            int updated = 0, linesUpdated = 0, circlesUpdated = 0, locked = 0, sectionSymbolsUpdated = 0;
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);

                foreach (var blockId in blockTable)
                {
                    var block = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead);
                    // Only model space and paper space layouts are visited. Externally referenced
                    // layouts are skipped because they cannot be edited here.
                    if (!block.IsLayout || block.IsFromExternalReference)
                    {
                        continue;
                    }

                    foreach (ObjectId entityId in block)
                    {
                        // Each entity is tested against the branches in order. The first branch
                        // that handles it ends with continue or falls to the end of the loop, so
                        // an entity is restyled at most once.
                        var entity = transaction.GetObject(entityId, OpenMode.ForRead);
                        if (entity is BlockReference reference
                            && SpiralBarBlocks.ReadRecord(reference, transaction) is { } spiralRecord)
                        {
                            // This locked-layer check recurs in every branch below. The object is
                            // counted in locked and left unchanged instead of being upgraded for
                            // write.
                            if (((LayerTableRecord)transaction.GetObject(reference.LayerId, OpenMode.ForRead)).IsLocked)
                            {
                                locked++;
                                continue;
                            }

                            // Spiral bar blocks are regenerated from their stored model on every
                            // apply, whatever the change flags say.
                            SpiralBarBlocks.AssignSpiralBar(reference, transaction, spiralRecord.Model, false);
                            updated++;
                            continue;
                        }

                        // Opening blocks are restyled only when the anchoring colour changed.
                        if (anchoringChanged
                            && entity is BlockReference openingReference
                            && OpeningBlocks.HasOpeningMark(openingReference, transaction))
                        {
                            if (((LayerTableRecord)transaction.GetObject(
                                openingReference.LayerId, OpenMode.ForRead)).IsLocked)
                            {
                                locked++;
                                continue;
                            }

                            OpeningBlocks.ApplyLayerAndColor(openingReference, transaction, settings);
                            updated++;
                            continue;
                        }

                        // Mesh blocks are handled only when the mesh presentation or the mesh
                        // display changed. Otherwise the reference goes on to the distribution
                        // test below.
                        if (meshChanged || meshDisplayChanged)
                        {
                            if (entity is BlockReference meshReference
                                && MeshAreaStorage.HasMeshExtension(meshReference, transaction))
                            {
                                if (((LayerTableRecord)transaction.GetObject(meshReference.LayerId, OpenMode.ForRead)).IsLocked)
                                {
                                    locked++;
                                    continue;
                                }

                                if (meshChanged)
                                {
                                    // The stored mesh definition is checked against the current
                                    // drawing unit factor and then replanned before a new block is
                                    // built.
                                    var meshDocument = MeshAreaStorage.LoadDocument(meshReference, transaction);
                                    MeshAreaStorage.ValidateDrawingUnits(
                                        meshReference,
                                        transaction,
                                        meshDocument,
                                        DocumentStartup.GetUnitFactor(document.Database, settings.LengthUnit));
                                    var meshLayout = MeshAreaPlanner.Plan(
                                        meshDocument.Boundary,
                                        meshDocument.Product,
                                        meshDocument.Options);
                                    // The reference was opened for read, so it must be upgraded
                                    // before it can point at the rebuilt block definition.
                                    meshReference.UpgradeOpen();
                                    meshReference.BlockTableRecord = MeshAreaStorage.BuildMeshBlock(
                                        document.Database,
                                        transaction,
                                        meshDocument,
                                        meshLayout,
                                        LayoutUnits.GetMeshStyle(settings, document.Database, blockId, transaction));
                                    // The same style used to build the block is stored on the
                                    // reference, so the stored style matches the geometry.
                                    MeshAreaStorage.SaveDisplayStyle(
                                        meshReference,
                                        transaction,
                                        LayoutUnits.GetMeshStyle(settings, document.Database, blockId, transaction));
                                }

                                // Layer settings are applied both after a rebuild and when only
                                // the display changed.
                                MeshAreaStorage.ApplyLayerSettings(meshReference, transaction, settings);
                                updated++;
                                continue;
                            }
                        }

                        if (entity is BlockReference distributionReference)
                        {
                            // Finds the owner of the distribution block. A stirrup distributor
                            // owner makes it transverse reinforcement. Failing that, a bar curve
                            // owner makes it main reinforcement. With neither, the role stays null
                            // and the later checks apply.
                            var ownerId = StirrupDistributor.FindOwnerObject(distributionReference, transaction);
                            string? reinforcementRole;
                            if (ownerId.IsNull)
                            {
                                ownerId = BarDistributionOps.FindBarCurveOwner(distributionReference, transaction);
                                reinforcementRole = !ownerId.IsNull ? BarCurveDocument.ReinforcementRoleMain : null;
                            }
                            else
                            {
                                reinforcementRole = BarCurveDocument.TransverseRole;
                            }

                            // Distribution blocks are restyled when distribution display changed
                            // or when their role's bar colour changed.
                            if (reinforcementRole is not null
                                && (distributionChanged || changedBarColors.Contains(reinforcementRole)))
                            {
                                if (((LayerTableRecord)transaction.GetObject(
                                    distributionReference.LayerId, OpenMode.ForRead)).IsLocked)
                                {
                                    locked++;
                                    continue;
                                }

                                // Only references for which the styler returns true are counted.
                                // The reference is skipped by the later branches either way.
                                if (DistributionStyler.ApplyDistributionStyle(
                                    distributionReference, transaction, settings, reinforcementRole))
                                {
                                    linesUpdated++;
                                }

                                continue;
                            }
                        }

                        // Section placements and owned circles show main bars, so only a change to
                        // the main bars' colour restyles them; they are counted as circles.
                        if (entity is Entity sectionEntity && changedBarColors.Contains(BarCurveDocument.ReinforcementRoleMain)
                            && BarSectionDrawing.HasPlacement(sectionEntity, transaction))
                        {
                            // Placements on locked layers are counted and left as they are.
                            if (((LayerTableRecord)transaction.GetObject(sectionEntity.LayerId, OpenMode.ForRead)).IsLocked)
                            {
                                locked++;
                            }
                            else
                            {
                                sectionEntity.UpgradeOpen();
                                ApplyBarColor(sectionEntity, settings, BarCurveDocument.ReinforcementRoleMain);
                                // The settings value is in hundredths of a millimetre, which is
                                // how the LineWeight enum values are defined. For example, 35 maps
                                // to LineWeight035, a 0.35 mm line.
                                sectionEntity.LineWeight = (LineWeight)settings.LineweightHundredthsMm;
                                circlesUpdated++;
                            }
                        }
                        else if (entity is Circle circle && changedBarColors.Contains(BarCurveDocument.ReinforcementRoleMain)
                            && SectionBarSynchronizer.HasOwner(circle, transaction))
                        {
                            // Circles owned by a section bar follow the same rules as section
                            // placements and are counted with them.
                            if (((LayerTableRecord)transaction.GetObject(circle.LayerId, OpenMode.ForRead)).IsLocked)
                            {
                                locked++;
                            }
                            else
                            {
                                circle.UpgradeOpen();
                                ApplyBarColor(circle, settings, BarCurveDocument.ReinforcementRoleMain);
                                circle.LineWeight = (LineWeight)settings.LineweightHundredthsMm;
                                circlesUpdated++;
                            }
                        }
                        else if (entity is Polyline polyline && BarCurveStorage.HasDocument(polyline, transaction))
                        {
                            // Bar polylines are restyled only when the colour of their own role
                            // changed. Bars of an unchanged role keep their styling.
                            var model = BarCurveStorage.ReadDocument(polyline, transaction, false);
                            if (model is not null && changedBarColors.Contains(model.ReinforcementRole))
                            {
                                if (((LayerTableRecord)transaction.GetObject(polyline.LayerId, OpenMode.ForRead)).IsLocked)
                                {
                                    locked++;
                                }
                                else
                                {
                                    polyline.UpgradeOpen();
                                    ApplyBarStyle(polyline, settings, false, model.ReinforcementRole);
                                    // The width is recomputed from the role's category and the
                                    // model's drawing unit, so a new width setting or a new scale
                                    // takes effect.
                                    polyline.ConstantWidth = settings.DisplayWidth(
                                        GalbeTorSettings.CategoryForRole(model.ReinforcementRole),
                                        model.DrawingUnitMm);
                                    updated++;
                                }
                            }
                        }
                    }
                }

                // Dimension styles are reapplied only when the dimension settings differ.
                if (oldSettings.Dimensions != settings.Dimensions)
                {
                    DimStyleManager.ApplyDimStyles(document.Database, transaction, settings, true);
                }

                // Everything from here to the commit runs on every apply, whatever the change
                // flags are.
                BeamViewStore.RefreshAllViews(document.Database, transaction);
                // Both the block table and each block's contents are copied to arrays first,
                // because the loop opens blocks for write and calls PlaceSlabRebar on them while
                // iterating.
                foreach (var blockId in blockTable.Cast<ObjectId>().ToArray())
                {
                    var block = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead);
                    // This second pass checks only that the block is a layout.
                    if (!block.IsLayout)
                    {
                        continue;
                    }

                    foreach (var entityId in block.Cast<ObjectId>().ToArray())
                    {
                        // Entities erased earlier in the same transaction are skipped before they
                        // are opened.
                        if (entityId.IsErased)
                        {
                            continue;
                        }

                        // Only polylines that carry a slab rebar record and sit on an unlocked
                        // layer are placed again.
                        if (transaction.GetObject(entityId, OpenMode.ForRead) is not Polyline baseline
                            || SlabRebarStore.ReadRecord(baseline, transaction) is null
                            || ((LayerTableRecord)transaction.GetObject(baseline.LayerId, OpenMode.ForRead)).IsLocked)
                        {
                            continue;
                        }

                        // The block is upgraded once, at the first slab baseline found in it, and
                        // stays open for write for the rest of that block.
                        if (!block.IsWriteEnabled)
                        {
                            block.UpgradeOpen();
                        }

                        SlabRebarPlacement.PlaceSlabRebar(
                            block, transaction, baseline, settings);
                    }
                }

                // The returned count is reported after the commit.
                sectionSymbolsUpdated = MarkPlacement.RefreshAllLayouts(document.Database, transaction, null);
                SectionCalloutFactory.RefreshCallouts(
                    document.Database,
                    transaction,
                    settings.DrawingPresentation.Callouts(settings.SectionCallouts, false));
                CrossSectionLinks.RefreshCrossSections(document.Database, transaction);
                ConstructiveRebarDimensioner.CleanupAnnotations(document.Database, transaction);
                // All restyling, rebuilding and refreshing is committed together. An exception
                // before this point discards all of it.
                transaction.Commit();
            }

            // Regenerates the display after the commit so the new widths, colours and blocks are
            // shown.
            document.Editor.Regen();
            document.Editor.WriteMessage($"\nGalbeTor drawing presentation and live mesh settings applied to {updated} objects.");
            if (sectionSymbolsUpdated > 0)
            {
                document.Editor.WriteMessage($"\nRefreshed {sectionSymbolsUpdated} bending section symbols.");
            }

            if (linesUpdated > 0)
            {
                document.Editor.WriteMessage($"\nRegenerated {linesUpdated} distribution bars with spacing.");
            }

            if (circlesUpdated > 0)
            {
                // This count covers the section placements and owned circles restyled above.
                document.Editor.WriteMessage($"\nRegenerated {circlesUpdated} anchoring bars with spacing.");
            }

            if (locked > 0)
            {
                document.Editor.WriteMessage($"\nSkipped {locked} locked GalbeTor-managed objects.");
            }
        }
        catch (System.Exception exception)
        {
            // The active document is looked up again here because the document variable is
            // declared inside the try block.
            Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\nFailed to save GalbeTor parameters: {exception.Message}");
        }
    }


    /// <summary>
    /// Checks the license and then opens the settings through ShowSettings.
    /// </summary>
    [CommandMethod("GALBETOR_SETTINGS")]
    public void Settings()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }

        ShowSettings();
    }
}
