/*
 * AutoCAD commands that join two bar polylines into one, place bar marks and distribution marks
 * through interactive jigs, and open the mesh catalogue and mesh-area commands. A join reads both
 * bars and builds the merged bar in a read-only transaction, checks layout links, and previews the
 * result for confirmation. It then re-reads both bars in a second transaction and compares them
 * with the earlier copies, moves links from the second bar onto the first, writes the merged bar
 * into the first polyline and erases the second. Mark placement follows the picked entity back to
 * its owning bar polyline, runs a jig, and inserts the mark in its own write transaction. Each
 * public command checks the license before it delegates.
 */
using System.Runtime.CompilerServices;
using App.BeamOutlines;
using App.BlockOverrules;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.UI.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Messages = Localization.Messages;

namespace GalbeTor.Cad;
using Database = Autodesk.AutoCAD.DatabaseServices.Database;

public sealed partial class GalbeTorCommands
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void JoinSelectedBars()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        Document? doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
            return;
        try
        {
            // The same context is passed by reference to both picks, so the second pick sees
            // whatever the first one stored in it.
            DocumentContext context = new() { doc = doc };
            ObjectId firstId = PickPolyline(Messages.JoinFirstSelect(), ref context);
            if (firstId.IsNull)
                return;
            ObjectId secondId = PickPolyline(Messages.JoinSecondSelect(), ref context);
            if (secondId.IsNull)
                return;
            GalbeTor.Core.Persistence.BarCurveDocument first;
            GalbeTor.Core.Persistence.BarCurveDocument second;
            GalbeTor.Core.Persistence.BarCurveDocument joined;
            using (Transaction read = doc.Database.TransactionManager.StartTransaction())
            {
                Polyline firstPolyline = (Polyline)read.GetObject(firstId, OpenMode.ForRead);
                Polyline secondPolyline = (Polyline)read.GetObject(secondId, OpenMode.ForRead);
                // Both bars must be owned by the current space, and by the same block record.
                if (firstPolyline.OwnerId != doc.Database.CurrentSpaceId || secondPolyline.OwnerId != firstPolyline.OwnerId)
                    throw new ArgumentException(Messages.JoinModelSpaceSelect());
                // A polyline with no stored bar data reads as null and is rejected here, before
                // any geometry is combined.
                first = BarCurveStorage.ReadDocument(firstPolyline, read, true) ?? throw new ArgumentException(Messages.JoinUnsupportedTarget());
                second = BarCurveStorage.ReadDocument(secondPolyline, read, true) ?? throw new ArgumentException(Messages.JoinUnsupportedSource());
                // A bar that already has a slab record or a distribution cannot be joined; any one
                // of these four checks stops the command.
                if (!SlabRebarStore.GetOrCreateRecordId(firstPolyline, read).IsNull
                    || !SlabRebarStore.GetOrCreateRecordId(secondPolyline, read).IsNull
                    || DistributionTools.HasDistribution(firstPolyline, read)
                    || DistributionTools.HasDistribution(secondPolyline, read))
                {
                    throw new ArgumentException(Messages.JoinFlatBendBlocked());
                }

                // The merged document is later written into the first polyline, so the first bar's
                // identity is kept and the second bar disappears.
                joined = Core.Detailing.BarJoinOperations.Join(first, second);
                // With reject false this pass only throws on locked layers, linked outlines or
                // host links; it does not retarget anything while the transaction is read-only.
                ValidateLayoutEntities(doc.Database, read, firstId, secondId, reject: false);
            }

            // The preview draws the merged bar in colour index 4 and is disposed when the method
            // exits, whatever path it takes.
            using var preview = new TransientPreview(doc.Editor, (entity, _) => ((Entity)entity).ColorIndex = 4);
            preview.Show(joined);
            PromptKeywordOptions options = new(
                $"{Messages.JoinConfirm()}{joined.Mark}{Messages.QuantitySeparator()}{joined.Quantity}{Messages.JoinConfirmLength()}" +
                $"{Core.Detailing.BarPathMeasurements.CenterlineLengthMm(joined).ToString(Messages.LengthFormat)}{Messages.JoinConfirmSuffix()}");
            options.Keywords.Add(Messages.YesKeyword());
            options.Keywords.Add(Messages.NoKeyword());
            options.Keywords.Default = Messages.YesKeyword();
            // AllowNone lets Enter accept the default Yes, which is why a None status counts as
            // confirmation below.
            options.AllowNone = true;
            PromptResult confirmation = doc.Editor.GetKeywords(options);
            // Escape, any other failed status, or an explicit No ends the command without touching
            // the drawing.
            if (confirmation.Status is not (PromptStatus.OK or PromptStatus.None) ||
                confirmation.StringResult == Messages.NoKeyword())
            {
                return;
            }

            using Transaction edit = doc.Database.TransactionManager.StartTransaction();
            Polyline firstForErase = (Polyline)edit.GetObject(firstId, OpenMode.ForWrite);
            Polyline secondForErase = (Polyline)edit.GetObject(secondId, OpenMode.ForWrite);
            // The bar data is re-serialized and compared with the copies read before the prompt,
            // so edits made while the user was confirming abort the join instead of being
            // overwritten.
            if (BarCurveCodec.Serialize(BarCurveStorage.ReadDocument(firstForErase, edit, true)!) != BarCurveCodec.Serialize(first)
                || BarCurveCodec.Serialize(BarCurveStorage.ReadDocument(secondForErase, edit, true)!) != BarCurveCodec.Serialize(second))
            {
                throw new InvalidOperationException(Messages.JoinChangedBeforeCommit());
            }

            // Any other bar polyline that shares either bar's entity id, or reuses the first bar's
            // mark (ignoring case), blocks the join.
            if (CollectBarPolylines(doc.Database, edit).Any(e => e.Item1.ObjectId != firstId &&
                    e.Item1.ObjectId != secondId &&
                    (e.Item2.EntityId == first.EntityId || e.Item2.EntityId == second.EntityId ||
                     e.Item2.Mark.Equals(first.Mark, StringComparison.OrdinalIgnoreCase))))
            {
                throw new ArgumentException(Messages.JoinExternalReference());
            }

            // This second pass runs with reject true, so mark and distribution links that point at
            // the second bar are moved to the first before that bar is erased.
            ValidateLayoutEntities(doc.Database, edit, firstId, secondId, reject: true);
            // Geometry is applied first and the bar data is saved afterwards onto the same
            // polyline; its ObjectId does not change, so links to the first bar remain valid.
            PolylineConverter.ApplyToPolyline(firstForErase, joined);
            BarCurveStorage.SaveDocument(firstForErase, edit, joined, true, true);
            // The second bar is erased only after every link to it has been redirected by the pass
            // above.
            secondForErase.Erase();
            // Section bars are resynchronised in every layout that is not from an external
            // reference, so sections reflect the merged bar.
            foreach (ObjectId layoutId in (BlockTable)edit.GetObject(doc.Database.BlockTableId, OpenMode.ForRead))
            {
                var layout = (BlockTableRecord)edit.GetObject(layoutId, OpenMode.ForRead);
                if (layout.IsLayout && !layout.IsFromExternalReference)
                    SectionBarSynchronizer.SyncSectionBars(layout, edit);
            }

            BarSectionDrawing.RefreshSectionBlocks(doc.Database, edit);
            MarkPlacement.RefreshAllLayouts(doc.Database, edit, null);
            // Commit comes before Regen so that the redraw shows the committed result.
            edit.Commit();
            doc.Editor.Regen();
            doc.Editor.WriteMessage($"{Messages.JoinSuccess()}{joined.Mark}{Messages.QuantitySeparator()}{joined.Quantity}{Messages.JoinSuccessSuffix()}");
        }
        catch (System.Exception ex)
        {
            // Any failure ends up here; the edit transaction is then disposed without a commit,
            // and AutoCAD rolls back its changes.
            doc.Editor.WriteMessage(Messages.JoinFailed() + ex.Message);
        }
    }

    /// <summary>
    /// Walks every entity in each layout that is not from an external reference. For the two
    /// selected bars it rejects a locked layer or a linked outline. For other entities it examines
    /// extension-dictionary links that target either bar: only mark links and the distribution link
    /// are allowed, their layer must be unlocked, and when reject is true any link to the second
    /// bar is rewritten to the first.
    /// </summary>
    private static void ValidateLayoutEntities(Database database, Transaction transaction, ObjectId firstId, ObjectId secondId, bool reject)
    {
        foreach (ObjectId layoutId in (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))
        {
            var layout = (BlockTableRecord)transaction.GetObject(layoutId, OpenMode.ForRead);
            if (!layout.IsLayout || layout.IsFromExternalReference)
                continue;
            foreach (ObjectId entityId in layout)
            {
                // Erased ids and objects that are not entities are skipped.
                if (entityId.IsErased ||
                    transaction.GetObject(entityId, OpenMode.ForRead) is not Entity owner)
                {
                    continue;
                }

                bool selected = entityId == firstId || entityId == secondId;
                if (selected)
                {
                    if (((LayerTableRecord)transaction.GetObject(owner.LayerId, OpenMode.ForRead)).IsLocked)
                        throw new ArgumentException(Messages.JoinLayerLocked());

                    // A selected bar that is linked to an outline has to be detached first, so it
                    // is refused.
                    if (!BeamOutlineHelper.GetLinkedId(owner, transaction, Messages.OutlineLinkKey()).IsNull)
                        throw new ArgumentException(Messages.JoinBendingDetailExplode());
                    continue;
                }

                // Entities without an extension dictionary carry no links and are skipped.
                if (owner.ExtensionDictionary.IsNull)
                    continue;

                var xdict = (DBDictionary)transaction.GetObject(owner.ExtensionDictionary, OpenMode.ForRead);
                foreach (DBDictionaryEntry entry in xdict)
                {
                    // Only keys with the link prefix are treated as links, compared ordinally;
                    // other dictionary entries are ignored.
                    if (!entry.Key.StartsWith(Messages.LinkKeyPrefix(), StringComparison.Ordinal))
                        continue;
                    ObjectId target = BeamOutlineHelper.GetLinkedId(owner, transaction, entry.Key);
                    if (target != firstId && target != secondId)
                        continue;

                    // A link from some other kind of host to either bar refuses the join, whether
                    // reject is true or false.
                    if (!entry.Key.StartsWith(Messages.MarkLinkKeyPrefix(), StringComparison.Ordinal) &&
                        entry.Key != Messages.DistributionLinkKey())
                    {
                        throw new ArgumentException(Messages.JoinHostReference());
                    }

                    if (((LayerTableRecord)transaction.GetObject(owner.LayerId, OpenMode.ForRead)).IsLocked)
                        throw new ArgumentException(Messages.JoinTagLayerLocked());
                    // Links to firstId are already correct; only links to secondId need rewriting.
                    if (reject && target == secondId)
                        BeamOutlineHelper.SetLinkedId(owner, transaction, entry.Key, firstId);
                }
            }
        }
    }

    /// <summary>
    /// Opens the activation form without a license check.
    /// </summary>
    [CommandMethod("GALBETOR_LICENSE")]
    public void LicenseActivation() =>
        LicenseGuard.ShowActivationForm();

    /// <summary>
    /// Checks the license, then delegates; RunMarks checks it again before placing.
    /// </summary>
    [CommandMethod("GALBETOR_MARKS")]
    public void Marks()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        RunMarks();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RunMarks()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        // A false argument gives a plain bar mark rather than a bracket distribution mark.
        PlaceBarMark(distribution: false);
    }

    [CommandMethod("GALBETOR_DISTRIBUTIONMARK")]
    public void DistributionMark()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        // Same two-step check as the marks command, ending in a distribution mark.
        RunDistributionMark();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RunDistributionMark()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        PlaceBarMark(distribution: true);
    }

    /// <summary>
    /// Resolves the picked entity to its owning bar polyline, then either drags a bracket
    /// distribution mark or places an ordinary bar mark along the nearest curve.
    /// </summary>
    private void PlaceBarMark(bool distribution)
    {
        Document? doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
            return;

        Editor editor = doc.Editor;
        try
        {
            PromptEntityResult selected = editor.GetEntity(new PromptEntityOptions(distribution
                ? Messages.DistSelect()
                : Messages.MarkSelect()));
            if (selected.Status != PromptStatus.OK)
                return;

            ObjectId selectedId;
            BarCurveDocument barCurve;
            GalbeTor.UI.Settings.GalbeTorSettings? settings;
            Point3d guideBasePoint;
            using (Transaction read = doc.Database.TransactionManager.StartTransaction())
            {
                var entity = read.GetObject(selected.ObjectId, OpenMode.ForRead) as Entity
                             ?? throw new ArgumentException(Messages.MarkSelectionUnreadable());
                // A block reference is traced to its owner object; anything else is taken as the
                // bar itself.
                selectedId = entity is BlockReference
                    ? StirrupDistributor.FindOwnerObject(entity, read)
                    : selected.ObjectId;
                // If the block reference has no such owner, the bar-curve owner lookup is tried
                // instead.
                if (selectedId.IsNull && entity is BlockReference)
                    selectedId = BarDistributionOps.FindBarCurveOwner(entity, read);

                // Owner lookups run in order and later hits override earlier ones: a stair owner
                // replaces the block owner, and a tag link replaces both.
                ObjectId pipeParent = StairRebarDrawing.GetOwnerObjectId(entity, read);
                if (!pipeParent.IsNull)
                    selectedId = pipeParent;

                ObjectId tagParent = BlockPartSynchronizer.GetLinkId(entity, read);
                if (!tagParent.IsNull)
                    selectedId = tagParent;

                // The detail owner is consulted only when every earlier lookup found nothing.
                if (selectedId.IsNull)
                    selectedId = DetailScaleHelper.FindDetailOwner(entity, read);

                Polyline source;
                // Whatever was resolved must be a polyline; every other outcome is reported as an
                // unsupported selection.
                if (!selectedId.IsNull)
                {
                    source = read.GetObject(selectedId, OpenMode.ForRead) as Polyline
                             ?? throw new ArgumentException(Messages.MarkSelectionUnsupported());
                }
                else
                {
                    throw new ArgumentException(Messages.MarkSelectionUnsupported());
                }

                barCurve = BarCurveStorage.ReadDocument(source, read, true)
                           ?? throw new ArgumentException(Messages.MarkMissingCurve());
                // A mark reached through a tag link describes a single bar, so quantity becomes 1
                // and both distributions are cleared on this copy only.
                if (!tagParent.IsNull)
                    barCurve = barCurve with { Quantity = 1, Distribution = null, BarDistribution = null };
                // A distribution mark needs at least one of the two distribution kinds on the bar.
                if (distribution && barCurve.Distribution is null && barCurve.BarDistribution is null)
                    throw new ArgumentException(Messages.DistBarsOnly());
                settings = GalbeTor.UI.Settings.GalbeTorSettingsStore.Load();
                // The picked point is flattened to Z 0 before it is used as the guide base point.
                guideBasePoint = new Point3d(selected.PickedPoint.X, selected.PickedPoint.Y, 0);
            }

            if (distribution)
            {
                // The final true requests the distribution variant of the mark style.
                var distributionStyle = LayoutUnits.GetBarMarkStyle(settings, doc.Database,
                    doc.Database.CurrentSpaceId, false, null, true);
                using var jig = new DistributionJig(barCurve, distributionStyle, doc.Database, guideBasePoint);
                if (editor.Drag(jig).Status != PromptStatus.OK)
                    return;

                using Transaction write = doc.Database.TransactionManager.StartTransaction();
                var layout = (BlockTableRecord)write.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                MarkPlacement.InsertBracketMark(layout, write, selectedId,
                    barCurve, jig.Position, distributionStyle, jig.Side);
                write.Commit();
                editor.Regen();
                editor.WriteMessage(Messages.DistSuccess());
                return;
            }

            // An ordinary mark still uses the distribution style when the bar has either
            // distribution; the originally picked object, not the resolved owner, is passed as the
            // host surface.
            InsertMarkAtCurve(doc.Database, editor, selectedId, barCurve,
                LayoutUnits.GetBarMarkStyle(settings, doc.Database, doc.Database.CurrentSpaceId, false, null,
                    barCurve.Distribution is not null || barCurve.BarDistribution is not null),
                guideBasePoint, selected.ObjectId);
        }
        catch (System.Exception ex)
        {
            // The failure message depends on which command ran.
            editor.WriteMessage((distribution
                ? Messages.DistFailed()
                : Messages.MarkFailed()) + ex.Message);
        }
    }

    /// <summary>
    /// Clones the curve nearest the guide point from the host surface (the selected bar when no
    /// host is given), runs the placement jig, and inserts the mark. Returns false when the jig is
    /// cancelled and true after a commit.
    /// </summary>
    private static bool InsertMarkAtCurve(Database database, Editor editor,
        ObjectId selectedId, BarCurveDocument barCurve, BarMarkStyle style,
        Point3d? guideBasePoint = null,
        ObjectId? hostSurfaceId = null)
    {
        Curve currentCurve;
        using (Transaction read = database.TransactionManager.StartTransaction())
            currentCurve = MarkPlacement.CloneNearestCurve(read, hostSurfaceId.GetValueOrDefault(selectedId), guideBasePoint);

        using Curve guideCurve = currentCurve;
        // Without a picked point, the jig starts from the curve's start point.
        Point3d liveBasePoint = guideBasePoint ?? guideCurve.StartPoint;
        using var jig = new BarMarkPlacementJig(barCurve, guideCurve, liveBasePoint, style, database, null);
        if (!jig.RunJig(editor))
            return false;

        using Transaction write = database.TransactionManager.StartTransaction();
        var layout = (BlockTableRecord)write.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
        MarkPlacement.InsertMarkForCurve(layout, write, selectedId,
            barCurve, jig.Position, jig.Anchor, style, jig.TextDirectionPoint,
            hostSurfaceId.GetValueOrDefault(selectedId));
        write.Commit();
        editor.Regen();
        editor.WriteMessage(Messages.MarkSuccess());
        return true;
    }

    /// <summary>
    /// Checks the mesh area against the current regulation rules, then saves a copy stamped with
    /// the current rules fingerprint; the meshArea passed in is not changed.
    /// </summary>
    private static void ApplyMeshRegulations(BlockReference reference, Transaction transaction, MeshAreaDocument meshArea)
    {
        // This runs before the save, so if it throws nothing is stored.
        GalbeTor.Core.Detailing.RegulationAuthority.RequireMesh(meshArea);
        MeshAreaStorage.SaveDocument(reference, transaction, meshArea with
        {
            RegulationsRevision = GalbeTor.Core.Detailing.RegulationRules.Current.Fingerprint()
        });
    }

    [CommandMethod("GALBETOR_MESHCATALOG")]
    public void MeshCatalogue()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        ShowMeshCatalogue();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowMeshCatalogue()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        try
        {
            // The form is disposed once the modal dialog closes.
            using var form = new MeshCatalogueForm();
            Application.ShowModalDialog(form);
        }
        catch (System.Exception ex)
        {
            // When there is no active document, the error is not shown.
            Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(Messages.MeshCatalogueFailed() + ex.Message);
        }
    }

    /// <summary>
    /// Checks the license, then hands off to CreateMeshArea.
    /// </summary>
    [CommandMethod("GALBETOR_NEWMESH")]
    public void NewMeshArea()
    {
        if (!LicenseGuard.EnsureLicensed())
            return;
        CreateMeshArea();
    }
}
