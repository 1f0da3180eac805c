/*
 * Keeps scaled detail copies of drawing entities as block references that remember their sources.
 * Creating a detail builds a ScaledPreview of the sources and puts it in a new block definition.
 * It then inserts a reference and stores JSON metadata in the reference's extension dictionary,
 * plus one indexed link per source. Syncing reads this back, collects the related objects again
 * and rebuilds the preview, replacing the definition only when the plan, fingerprint or source
 * list changed. In-place details hide their sources and link each one back to the block, which
 * EraseOrphanedSources uses once that block is erased.
 */
namespace App.BeamOutlines;

using System.Text.Json;

using App.BlockOverrules;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using GalbeTor.Core.Detailing;
using GalbeTor.UI.Settings;

internal static class DetailScaleHelper
{
    /// <summary>
    /// Extension dictionary key of the Xrecord holding the JSON metadata; its presence is what
    /// marks a block reference as a detail.
    /// </summary>
    private const string Key = "VELLAVIA_GALBETOR_SCALE_DETAIL";
    /// <summary>
    /// Link key set on each source of an in-place detail, pointing back to the detail block
    /// reference.
    /// </summary>
    private const string InPlaceOwnerKey = "VELLAVIA_GALBETOR_SCALE_INPLACE_OWNER";
    /// <summary>
    /// Prefix for the per-source links on the detail block; source i is stored under this prefix
    /// followed by i, from 0 to SourceCount minus one.
    /// </summary>
    private const string SourceKey = "VELLAVIA_GALBETOR_SCALE_SOURCE_";

    /// <summary>
    /// True only for a block reference whose extension dictionary exists and contains Key; any
    /// other entity returns false without a transaction lookup.
    /// </summary>
    internal static bool HasScaleRecord(Entity entity, Transaction tr) => entity is BlockReference block &&
        !block.ExtensionDictionary.IsNull &&
        ((DBDictionary)tr.GetObject(block.ExtensionDictionary, OpenMode.ForRead)).Contains(Key);

    /// <summary>
    /// Throws ArgumentException for a missing, malformed or invalid record, so callers get either a
    /// validated record or an exception, never null.
    /// </summary>
    internal static DetailScaleSourceRecord ReadScaleRecord(BlockReference block, Transaction tr)
    {
        if (!HasScaleRecord(block, tr))
        {
            throw new ArgumentException("The result does not contain detail metadata.");
        }

        DBDictionary dict = (DBDictionary)tr.GetObject(block.ExtensionDictionary, OpenMode.ForRead);
        using ResultBuffer? data = ((Xrecord)tr.GetObject(dict.GetAt(Key), OpenMode.ForRead)).Data;
        TypedValue[] values = data?.AsArray()
            ?? throw new ArgumentException("Unable to read detail metadata.");
        // Every chunk must be a text string, and more than 100 chunks is rejected; with Write's
        // 200-character chunks this caps the JSON at 20,000 characters.
        if (values.Length > 100 || values.Any(f => f.TypeCode != (int)DxfCode.Text || f.Value is not string))
        {
            throw new ArgumentException("The detail metadata payload is invalid.");
        }
        // Chunks are joined in stored order before parsing, which reverses the split done in
        // Write.
        DetailScaleSourceRecord record = JsonSerializer.Deserialize<DetailScaleSourceRecord>(
            string.Concat(values.Select(f => (string)f.Value)))
            ?? throw new ArgumentException("Unable to read detail metadata.");
        record.Validate();
        return record;
    }

    /// <summary>
    /// Upgrades the block and creates its extension dictionary when needed, so the caller may pass
    /// a block opened for read.
    /// </summary>
    private static void Write(BlockReference block, Transaction tr, DetailScaleSourceRecord value)
    {
        if (!block.IsWriteEnabled)
        {
            block.UpgradeOpen();
        }
        if (block.ExtensionDictionary.IsNull)
        {
            block.CreateExtensionDictionary();
        }
        DBDictionary dict = (DBDictionary)tr.GetObject(block.ExtensionDictionary, OpenMode.ForWrite);
        // The JSON is cut into 200-character text chunks: a 450-character payload gives (450 +
        // 199) / 200 = 3 chunks of 200, 200 and 50.
        string json = JsonSerializer.Serialize(value);
        using ResultBuffer data = new(Enumerable.Range(0, (json.Length + 199) / 200)
            .Select(i => new TypedValue((int)DxfCode.Text, json.Substring(i * 200,
                Math.Min(200, json.Length - i * 200)))).ToArray());
        // An existing record has its data replaced; otherwise a new Xrecord is added to the
        // dictionary and registered with the transaction.
        if (dict.Contains(Key))
        {
            ((Xrecord)tr.GetObject(dict.GetAt(Key), OpenMode.ForWrite)).Data = data;
        }
        else
        {
            using Xrecord record = new() { Data = data };
            dict.SetAt(Key, record);
            tr.AddNewlyCreatedDBObject(record, true);
        }
    }

    /// <summary>
    /// Resolves links SourceKey0 up to SourceCount minus one in order, so the array keeps the
    /// source order written at creation or at the last sync.
    /// </summary>
    internal static ObjectId[] GetSourceIds(BlockReference block, Transaction tr) =>
        [.. Enumerable.Range(0, ReadScaleRecord(block, tr).SourceCount).Select(i =>
            BeamOutlineHelper.GetLinkedId(block, tr, SourceKey + i))];

    /// <summary>
    /// Duplicates are dropped, keeping the first occurrence; any null, invalid, erased or
    /// non-entity id aborts the whole call with ArgumentException instead of being skipped.
    /// </summary>
    internal static IReadOnlyList<Entity> GetEntities(IEnumerable<ObjectId> ids, Transaction tr)
    {
        List<Entity> list = [];
        foreach (ObjectId id in ids.Distinct())
        {
            if (id.IsNull || !id.IsValid || id.IsErased ||
                tr.GetObject(id, OpenMode.ForRead) is not Entity entity)
            {
                throw new ArgumentException("A detail scale source object is invalid.");
            }
            list.Add(entity);
        }
        return list;
    }

    /// <summary>
    /// Returns the single object every live source traces back to, or Null when the entity is not a
    /// detail, no source resolves, or the sources resolve to more than one owner.
    /// </summary>
    internal static ObjectId FindDetailOwner(Entity entity, Transaction tr)
    {
        if (entity is not BlockReference block || !HasScaleRecord(block, tr))
        {
            return ObjectId.Null;
        }
        HashSet<ObjectId> roots = [];
        foreach (ObjectId id in GetSourceIds(block, tr))
        {
            // Unlike GetEntities, dead or non-entity sources are skipped here rather than thrown
            // on.
            if (id.IsNull || id.IsErased || !id.IsValid ||
                tr.GetObject(id, OpenMode.ForRead) is not Entity source)
            {
                continue;
            }
            // A polyline carrying its own bar-curve document is its own root; otherwise stirrup
            // owner, bar-curve owner and beam outline owner are tried in that order until one is
            // non-null.
            ObjectId root = source is Polyline polyline && BarCurveStorage.HasDocument(polyline, tr) ? id : StirrupDistributor.FindOwnerObject(source, tr);
            if (root.IsNull)
            {
                root = BarDistributionOps.FindBarCurveOwner(source, tr);
            }
            if (root.IsNull)
            {
                root = BeamOutlineHelper.GetOwnerId(source, tr);
            }
            if (!root.IsNull)
            {
                _ = roots.Add(root);
            }
        }
        // Sources resolving to A, A and nothing give root A; sources resolving to A and B give
        // Null.
        return roots.Count == 1 ? roots.Single() : ObjectId.Null;
    }

    /// <summary>
    /// Widens a selection with the annotations of selected leaders and with each block reference in
    /// owner whose owner id is an input or an input's stirrup or bar-curve owner. The order is
    /// inputs first, then annotations, then blocks in owner order; SyncDetailBlock compares this
    /// order with the stored links.
    /// </summary>
    internal static ObjectId[] CollectRelatedIds(ObjectId[] ids, BlockTableRecord owner, Transaction tr)
    {
        ObjectId[] input = [.. ids.Distinct()];
        List<ObjectId> selection = [.. input];
        HashSet<ObjectId> selected = [.. input];
        // Roots start as the inputs themselves, so blocks owned directly by a selected object are
        // pulled in.
        HashSet<ObjectId> rootSet = new(input);
        foreach (ObjectId id in ids)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity entity)
            {
                continue;
            }
            ObjectId polyline = StirrupDistributor.FindOwnerObject(entity, tr);
            if (polyline.IsNull)
            {
                polyline = BarDistributionOps.FindBarCurveOwner(entity, tr);
            }
            if (!polyline.IsNull)
            {
                _ = rootSet.Add(polyline);
            }
            // A leader's annotation joins the selection but not rootSet, so blocks owned by that
            // annotation are not collected.
            if (entity is Leader leader && !leader.Annotation.IsNull &&
                !leader.Annotation.IsErased && selected.Add(leader.Annotation))
            {
                selection.Add(leader.Annotation);
            }
        }
        foreach (ObjectId id in owner)
        {
            if (id.IsErased || tr.GetObject(id, OpenMode.ForRead) is not BlockReference block)
            {
                continue;
            }
            if (rootSet.Contains(BeamOutlineHelper.GetOwnerId(block, tr)) && selected.Add(id))
            {
                selection.Add(id);
            }
        }
        // The cap is checked after collecting, so an oversized result throws rather than being
        // truncated.
        if (selection.Count > 500)
        {
            throw new ArgumentException("The detail scale source selection is too large.");
        }
        return [.. selection];
    }

    /// <summary>
    /// Builds the scaled copy, inserts it into owner and links it to its sources. When inPlace,
    /// basePoint is replaced by the preview's source base and the block takes the first source's
    /// layer, so ids must not be empty. rootSourceCount defaults to ids.Length.
    /// </summary>
    internal static BlockReference CreateDetailBlock(BlockTableRecord owner, Transaction tr,
        ObjectId[] ids, DetailScalePlan plan, Point3d basePoint, GalbeTorSettings settings, int? rootSourceCount = null,
        bool inPlace = false)
    {
        using ScaledPreview copyBlock = ScaledPreview.Create(GetEntities(ids, tr), tr, plan, settings, !inPlace);
        if (inPlace)
        {
            basePoint = copyBlock.SourceBase;
        }
        ObjectId blockId = BlockDefinition(owner.Database, tr, copyBlock);
        BlockReference block = new(basePoint, blockId);
        block.SetDatabaseDefaults(owner.Database);
        if (inPlace)
        {
            block.LayerId = ((Entity)tr.GetObject(ids[0], OpenMode.ForRead)).LayerId;
        }
        if (!owner.IsWriteEnabled)
        {
            owner.UpgradeOpen();
        }
        _ = owner.AppendEntity(block);
        tr.AddNewlyCreatedDBObject(block, true);
        // Metadata is written before the source links; the third argument is the source count and
        // the fourth counts sources for which BeamOutlineHelper.GetOwnerId returns Null.
        Write(block, tr, new DetailScaleSourceRecord(2, plan, ids.Length,
            ids.Count(id => BeamOutlineHelper.GetOwnerId((Entity)tr.GetObject(id, OpenMode.ForRead), tr)
            .IsNull),
            copyBlock.GeometryCount, copyBlock.Fingerprint)
        {
            RootSourceCount = rootSourceCount ?? ids.Length,
            InPlace = inPlace
        });
        for (int i = 0; i < ids.Length; i++)
        {
            BeamOutlineHelper.SetLinkedId(block, tr, SourceKey + i, ids[i]);
        }
        if (inPlace)
        {
            // Hiding throws if a visible source is on a locked layer; the back links are set only
            // after hiding succeeds.
            _ = HideSourceEntities(ids, tr);
            foreach (Entity entity in GetEntities(ids, tr))
            {
                BeamOutlineHelper.SetLinkedId(entity, tr, InPlaceOwnerKey, block.ObjectId);
            }
        }
        return block;
    }

    /// <summary>
    /// Already invisible sources are skipped, so the result is true only if at least one entity was
    /// newly hidden; a locked layer throws after earlier sources may already be hidden.
    /// </summary>
    private static bool HideSourceEntities(IEnumerable<ObjectId> sourceIds, Transaction tr)
    {
        bool changed = false;
        foreach (Entity source in GetEntities(sourceIds, tr))
        {
            if (!source.Visible)
            {
                continue;
            }
            if (((LayerTableRecord)tr.GetObject(source.LayerId, OpenMode.ForRead)).IsLocked)
            {
                throw new ArgumentException("A detail scale source layer is locked.");
            }
            if (!source.IsWriteEnabled)
            {
                source.UpgradeOpen();
            }
            source.Visible = false;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Each call adds a new block table record with a fresh GUID-based name and moves the preview's
    /// entities into it, calling PrepareForSave after each entity is registered.
    /// </summary>
    private static ObjectId BlockDefinition(Database database, Transaction tr, ScaledPreview copyBlock)
    {
        BlockTable table = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForWrite);
        BlockTableRecord definition = new() { Name = "*U" + Guid.NewGuid().ToString("N"), Explodable = false };
        _ = table.Add(definition);
        tr.AddNewlyCreatedDBObject(definition, true);
        foreach (Entity entity in copyBlock.Entities)
        {
            _ = definition.AppendEntity(entity);
            tr.AddNewlyCreatedDBObject(entity, true);
            copyBlock.PrepareForSave(entity);
        }
        return definition.ObjectId;
    }

    /// <summary>
    /// Returns true when the detail was redefined or sources were newly hidden, and false when
    /// nothing changed or the block's layer is locked.
    /// </summary>
    internal static bool SyncDetailBlock(BlockReference block, Transaction tr, DetailScalePlan plan, GalbeTorSettings settings)
    {
        if (((LayerTableRecord)tr.GetObject(block.LayerId, OpenMode.ForRead)).IsLocked)
        {
            return false;
        }
        // Only references unscaled in X and Y whose normal points along +Z pass; anything else
        // throws.
        if (Math.Abs(block.ScaleFactors.X - 1) > 1e-8 || Math.Abs(block.ScaleFactors.Y - 1) > 1e-8 ||
            Math.Abs(block.Normal.Z - 1) > 1e-8)
        {
            throw new ArgumentException("Detail output supports nonuniformly scaled blocks.");
        }
        DetailScaleSourceRecord metadata = ReadScaleRecord(block, tr);
        ObjectId[] allIds = GetSourceIds(block, tr);
        // Only the leading root sources are kept; the rest are collected again, so related objects
        // added or removed since the last sync are picked up.
        ObjectId[] ids = [.. allIds.Take(metadata.RootCount)];
        IReadOnlyList<Entity> sources = GetEntities(ids, tr);
        // The owner space comes from the first root source; GetEntities has already thrown if any
        // root source is erased.
        BlockTableRecord owner = (BlockTableRecord)tr.GetObject(sources[0].OwnerId, OpenMode.ForRead);
        ObjectId[] selectedIds = CollectRelatedIds(ids, owner, tr);
        using ScaledPreview candidate = ScaledPreview.Create(GetEntities(selectedIds, tr), tr, plan, settings, !metadata.InPlace);
        // Hiding runs before the no-change check, so newly related sources of an in-place detail
        // are hidden even when the geometry is unchanged.
        bool hidden = metadata.InPlace && HideSourceEntities(selectedIds, tr);
        if (metadata.InPlace)
        {
            foreach (Entity entity in GetEntities(selectedIds, tr))
            {
                ObjectId owningBlock = BeamOutlineHelper.GetLinkedId(entity, tr, InPlaceOwnerKey);
                // Existing back links are kept, so a source already linked to another block keeps
                // that link.
                if (owningBlock.IsNull)
                {
                    BeamOutlineHelper.SetLinkedId(entity, tr, InPlaceOwnerKey, block.ObjectId);
                }
            }
        }
        // Same plan by value, same fingerprint and the same ordered link list mean nothing is
        // rewritten and only the hiding result is reported.
        if (metadata.Plan == plan && metadata.Fingerprint == candidate.Fingerprint && allIds.SequenceEqual(selectedIds))
        {
            return hidden;
        }

        block.UpgradeOpen();
        // The reference is pointed at a newly built definition instead of editing the old one.
        block.BlockTableRecord = BlockDefinition(block.Database, tr, candidate);
        Write(block, tr, new DetailScaleSourceRecord(2, plan, selectedIds.Length,
            selectedIds.Count(id => BeamOutlineHelper.GetOwnerId((Entity)tr.GetObject(id, OpenMode.ForRead), tr)
            .IsNull),
            candidate.GeometryCount, candidate.Fingerprint)
        {
            RootSourceCount = ids.Length,
            InPlace = metadata.InPlace
        });
        for (int i = 0; i < selectedIds.Length; i++)
        {
            BeamOutlineHelper.SetLinkedId(block, tr, SourceKey + i, selectedIds[i]);
        }
        // When the selection shrinks, for example from 5 links to 3, links 3 and 4 are removed so
        // GetSourceIds never reads stale entries.
        for (int i = selectedIds.Length; i < allIds.Length; i++)
        {
            BeamOutlineHelper.RemoveLinkedId(block, tr, SourceKey + i);
        }
        // Marks the graphics modified so the reference redraws with its new definition.
        block.RecordGraphicsModified(true);
        return true;
    }

    /// <summary>
    /// Erases entities in owner whose InPlaceOwnerKey link points to an erased detail block and
    /// that are not a source of any remaining detail, returning how many were erased; entities on
    /// locked layers stay.
    /// </summary>
    internal static int EraseOrphanedSources(BlockTableRecord owner, Transaction tr)
    {
        // Ids are copied up front so erasing in the second pass does not disturb enumeration.
        ObjectId[] ids = [.. owner.Cast<ObjectId>().Where(id => !id.IsErased)];
        HashSet<ObjectId> sources = [];
        foreach (ObjectId id in ids)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is BlockReference block && HasScaleRecord(block, tr))
            {
                sources.UnionWith(GetSourceIds(block, tr));
            }
        }
        int healed = 0;
        foreach (ObjectId id in ids)
        {
            if (sources.Contains(id) || tr.GetObject(id, OpenMode.ForRead) is not Entity entity)
            {
                continue;
            }
            ObjectId returnedTo = BeamOutlineHelper.GetLinkedId(entity, tr, InPlaceOwnerKey);
            if (!returnedTo.IsNull && returnedTo.IsErased &&
                !((LayerTableRecord)tr.GetObject(entity.LayerId, OpenMode.ForRead)).IsLocked)
            {
                entity.UpgradeOpen();
                entity.Erase();
                healed++;
            }
        }
        return healed;
    }

    /// <summary>
    /// Syncs every detail block in all layout spaces except external references. With stampCurrent,
    /// the stored plan is reused with SheetScale set to the current scale denominator; otherwise it
    /// is passed unchanged, so only source edits or selection changes cause a rebuild.
    /// </summary>
    internal static bool SyncAllDetails(Database database, Transaction tr, GalbeTorSettings settings,
        bool stampCurrent = false)
    {
        bool changed = false;
        // The block table and each layout are copied to arrays because syncing adds new block
        // definitions to the table.
        foreach (ObjectId layoutId in ((BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForRead))
            .Cast<ObjectId>().ToArray())
        {
            BlockTableRecord layout = (BlockTableRecord)tr.GetObject(layoutId, OpenMode.ForRead);
            if (!layout.IsLayout || layout.IsFromExternalReference)
            {
                continue;
            }
            foreach (ObjectId id in layout.Cast<ObjectId>().ToArray())
            {
                if (id.IsErased || tr.GetObject(id, OpenMode.ForRead) is not BlockReference block ||
                    !HasScaleRecord(block, tr))
                {
                    continue;
                }
                // This read is outside the try, so unreadable metadata still throws out of the
                // whole sync.
                DetailScaleSourceRecord old = ReadScaleRecord(block, tr);
                // An ArgumentException from one detail is swallowed so the remaining details still
                // sync; other exception types propagate.
                try
                {
                    changed |= SyncDetailBlock(block, tr, stampCurrent
                        ? old.Plan with { SheetScale = settings.DrawingPresentation.ScaleDenominator }
                        : old.Plan, settings);
                }
                catch (ArgumentException)
                {
                }
            }
        }
        return changed;
    }
}
