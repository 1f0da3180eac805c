/*
 * Keeps a per-drawing catalogue of structural elements as JSON text in an Xrecord under the named
 * objects dictionary, and keeps the element ids and names stored on drawing objects in step with
 * it. LoadCatalogue joins the stored text chunks and deserializes them. SaveCatalogue validates
 * the catalogue, writes it back in chunks and pushes changed ids or names onto every recognised
 * layout entity. RebuildCatalogue and CountElementsPerId scan the same entities to add missing
 * names or to tally entities per id. The two Register methods add or update one entry and then
 * save through SaveCatalogue, so the drawing is updated in the same pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using App.BlockOverrules;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Models;
using GalbeTor.Core.Persistence;

namespace App.BeamOutlines;

/// <summary>Database-wide project element catalogue stored once per drawing.</summary>
internal static class CatalogueStore
{
    /// <summary>
    /// Name of the named-objects-dictionary entry that LoadCatalogue reads and SaveCatalogue
    /// writes; catalogues already stored under another name would no longer be found if this
    /// changed.
    /// </summary>
    private const string Key = "VELLAVIA_GALBETOR_ELEMENTS";

    internal static ElementCatalogue LoadCatalogue(Database db, Transaction tr)
    {
        DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (!nod.Contains(Key))
        {
            // A drawing without the entry gets a freshly constructed catalogue instead of an
            // error, so the first save creates the Xrecord.
            return new ElementCatalogue();
        }

        using ResultBuffer? data = ((Xrecord)tr.GetObject(nod.GetAt(Key), OpenMode.ForRead)).Data;
        // Text values are joined in stored order and non-string values count as empty. A null Data
        // buffer gives an empty string, which System.Text.Json rejects with a JsonException.
        string json = string.Concat(data?.AsArray().Select(v => v.Value as string ?? string.Empty) ?? Array.Empty<string>());
        // A stored JSON null deserializes to null and is turned into an ArgumentException here.
        ElementCatalogue catalogue = JsonSerializer.Deserialize<ElementCatalogue>(json)
                                     ?? throw new ArgumentException("GalbeTor элементтер каталогу жарактуу эмес.");
        // Validation happens on load as well as on save, so callers only ever receive a catalogue
        // that passed Validate.
        catalogue.Validate();
        return catalogue;
    }

    /// <summary>
    /// Scans layout entities in its own transaction and registers each element name not yet in the
    /// catalogue. It also raises entries still of the default kind to Formwork or Stair when such
    /// an entity refers to them. The catalogue is written only when something was added or
    /// re-kinded.
    /// </summary>
    internal static ElementCatalogue RebuildCatalogue(Database db)
    {
        using Transaction tr = db.TransactionManager.StartTransaction();
        ElementCatalogue result = LoadCatalogue(db, tr);
        ElementCatalogue original = result;
        foreach (Entity entity in ModelEntities(db, tr))
        {
            string? elementId = null;
            string? name = null;
            // Only the stair, formwork and section branches override this, so names coming from
            // spiral-bar beams, bar curves and mesh areas are registered with the default kind.
            string kind = StructuralElementKind.Plan;
            // The first matching branch wins: a polyline carrying a stair record is never also
            // read as a bar curve, and block references are tried as beam, column, view and then
            // mesh.
            if (entity is Polyline contour && StairRebarDrawing.ReadRecord(contour, tr) is StairRebarDrawing.Record planRecord)
            {
                elementId = planRecord.Plan.ElementId;
                name = planRecord.Plan.Name;
                kind = StructuralElementKind.Stair;
            }
            else if (entity is BlockReference beam && SpiralBarBlocks.ReadRecord(beam, tr) is SpiralBarBlocks.Record beamRecord)
            {
                elementId = beamRecord.Model.ElementId;
                name = beamRecord.Model.ElementName;
            }
            else if (entity is Polyline curve && BarCurveStorage.HasDocument(curve, tr) &&
                     BarCurveStorage.ReadDocument(curve, tr, false) is BarCurveDocument curveDoc)
            {
                elementId = curveDoc.ElementId;
                name = curveDoc.ElementGroup;
            }
            else if (entity is BlockReference column && ColumnFormworkDrawer.ReadColumnFormwork(column, tr) is ColumnFormworkView columnView)
            {
                elementId = columnView.Model.ElementId;
                name = columnView.Model.Mark;
                kind = StructuralElementKind.Formwork;
            }
            else if (entity is BlockReference view && BeamViewStore.ReadView(view, tr) is BeamViewStore.View savedView)
            {
                elementId = savedView.Plan.ElementId;
                name = savedView.Plan.Name;
                kind = StructuralElementKind.Section;
            }
            else if (entity is BlockReference mesh && MeshAreaStorage.LoadDocument(mesh, tr) is MeshAreaDocument meshDoc)
            {
                elementId = meshDoc.ElementId;
                name = meshDoc.ElementName;
            }

            // Entities with no recognised record, or with a blank name, contribute nothing.
            if (string.IsNullOrWhiteSpace(name)) { continue; }
            // Matching is done by the stored id and name together, so an entity already
            // represented in the catalogue never creates a second entry.
            StructuralElement? existing = result.Find(elementId, name);
            if (existing != null)
            {
                // Elements first registered with the default kind take the formwork or stair kind.
                if ((kind == StructuralElementKind.Formwork || kind == StructuralElementKind.Stair)
                    && existing.Kind == StructuralElementKind.Plan)
                {
                    // Rename keeps the existing id and name and changes only the kind. A Section
                    // entity never changes the kind of an existing entry.
                    result = result.Rename(existing.Id, existing.Name, kind);
                }
                continue;
            }
            string display = name!.Trim();
            // Names are trimmed and then cut to 200 characters before the uniqueness check.
            if (display.Length > 200) { display = display.Substring(0, 200); }
            string baseName = display;
            int suffix = 2;
            // Uniqueness is case-insensitive. For example, if "beam b1" is already present, "Beam
            // B1" becomes "Beam B1 #2", and then "Beam B1 #3" if that name is also taken. The
            // prefix is capped at 180 characters so the suffix fits.
            while (result.Elements.Any(e => e.Name.Equals(display, System.StringComparison.OrdinalIgnoreCase)))
            {
                string prefix = baseName.Substring(0, System.Math.Min(baseName.Length, 180));
                display = $"{prefix} #{suffix++}";
            }
            // The element id read from the entity is passed through, and it may be null.
            result = result.Add(display, kind, elementId);
        }
        // Saving goes through SaveCatalogue, so the added entries are also propagated to entity
        // records before the commit.
        if (result != original) { SaveCatalogue(db, tr, result); }
        tr.Commit();
        return result;
    }

    /// <summary>
    /// Returns how many layout entities resolve to each catalogue id. Stair contours have no branch
    /// here and are not counted. The transaction is never committed because nothing is written.
    /// </summary>
    internal static Dictionary<string, int> CountElementsPerId(Database db)
    {
        using Transaction tr = db.TransactionManager.StartTransaction();
        ElementCatalogue catalogue = LoadCatalogue(db, tr);
        // Keys compare case-insensitively, so ids differing only in case share one count.
        Dictionary<string, int> counts = new(System.StringComparer.OrdinalIgnoreCase);
        // A column is counted once per ColumnId. For a repeated ColumnId, Add returns false and
        // this branch's condition fails.
        HashSet<string> countedColumnIds = new();
        foreach (Entity entity in ModelEntities(db, tr))
        {
            string? elementId = null;
            if (entity is BlockReference beam && SpiralBarBlocks.ReadRecord(beam, tr) is SpiralBarBlocks.Record beamRecord)
            {
                elementId = (catalogue.Find(beamRecord.Model.ElementId, beamRecord.Model.ElementName))?.Id;
            }
            else if (entity is Polyline curve && BarCurveStorage.HasDocument(curve, tr) &&
                     BarCurveStorage.ReadDocument(curve, tr, false) is BarCurveDocument curveDoc)
            {
                elementId = (catalogue.Find(curveDoc.ElementId, curveDoc.ElementGroup))?.Id;
            }
            else if (entity is BlockReference column && ColumnFormworkDrawer.ReadColumnFormwork(column, tr) is ColumnFormworkView columnView &&
                     countedColumnIds.Add(columnView.ColumnId))
            {
                elementId = (catalogue.Find(columnView.Model.ElementId, columnView.Model.Mark))?.Id;
            }
            else if (entity is BlockReference view && BeamViewStore.ReadView(view, tr) is BeamViewStore.View savedView && savedView.CutIndex == -1)
            {
                elementId = (catalogue.Find(savedView.Plan.ElementId, savedView.Plan.Name))?.Id;
            }
            else if (entity is BlockReference mesh && MeshAreaStorage.LoadDocument(mesh, tr) is MeshAreaDocument meshDoc)
            {
                elementId = (catalogue.Find(meshDoc.ElementId, meshDoc.ElementName))?.Id;
            }
            // Entities whose stored id and name do not resolve to a catalogue entry are ignored.
            if (elementId != null) { counts[elementId] = counts.GetValueOrDefault(elementId) + 1; }
        }
        return counts;
    }

    /// <summary>
    /// Must be called before the caller commits. It reads the catalogue that is still stored so it
    /// can match each entity against the old entries before overwriting them. Every check that can
    /// throw runs during the scan, before the Xrecord or any entity is modified.
    /// </summary>
    internal static void SaveCatalogue(Database db, Transaction tr, ElementCatalogue catalogue)
    {
        catalogue.Validate();
        ElementCatalogue previous = LoadCatalogue(db, tr);
        List<(Polyline Entity, BarCurveDocument Doc)> curves = new();
        List<(BlockReference Entity, ColumnFormworkView Doc)> columns = new();
        List<(BlockReference Entity, BeamViewStore.View Doc)> views = new();
        List<(BlockReference Entity, SpiralBar Doc)> spirals = new();
        List<(BlockReference Entity, MeshAreaDocument Doc)> meshes = new();
        foreach (Entity entity in ModelEntities(db, tr))
        {
            if (entity is BlockReference beam && SpiralBarBlocks.ReadRecord(beam, tr) is SpiralBarBlocks.Record beamRecord)
            {
                // The old catalogue is tried first, so renames carry over. For example, an entity
                // stored as id X, name "B1" matches old entry X, and if the new catalogue names X
                // "B2", the entity is rewritten as "B2". Falling back to the new catalogue covers
                // entries that were just added.
                StructuralElement? source = previous.Find(beamRecord.Model.ElementId, beamRecord.Model.ElementName)
                                            ?? catalogue.Find(beamRecord.Model.ElementId, beamRecord.Model.ElementName);
                if (source == null) { continue; }
                // An entity whose element was dropped from the new catalogue aborts the save with
                // this exception.
                StructuralElement target = catalogue.Find(source.Id, null) ?? throw new System.ArgumentException("Beam ElementId табылган жок.");
                SpiralBar updatedBeam = beamRecord.Model with
                {
                    ElementId = target.Id,
                    ElementName = target.Name
                };
                // Record equality after the with-expression means untouched entities are not
                // rewritten.
                if (updatedBeam != beamRecord.Model) { spirals.Add((beam, updatedBeam)); }
            }
            else if (entity is Polyline curve && BarCurveStorage.HasDocument(curve, tr) &&
                     BarCurveStorage.ReadDocument(curve, tr, false) is BarCurveDocument curveDoc)
            {
                StructuralElement? source = previous.Find(curveDoc.ElementId, curveDoc.ElementGroup)
                                            ?? catalogue.Find(curveDoc.ElementId, curveDoc.ElementGroup);
                if (source == null) { continue; }
                StructuralElement target = catalogue.Find(source.Id, null)
                                           ?? throw new System.ArgumentException("Curve ElementId табылган жок.");
                BarCurveDocument updatedCurve = curveDoc with
                {
                    ElementId = target.Id,
                    ElementGroup = target.Name
                };
                if (updatedCurve != curveDoc) { curves.Add((curve, updatedCurve)); }
            }
            else if (entity is BlockReference column && ColumnFormworkDrawer.ReadColumnFormwork(column, tr) is ColumnFormworkView columnView)
            {
                StructuralElement? source = previous.Find(columnView.Model.ElementId, columnView.Model.Mark)
                                            ?? catalogue.Find(columnView.Model.ElementId, columnView.Model.Mark);
                if (source == null) { continue; }
                StructuralElement? target = catalogue.Find(source.Id, null);
                // Column formwork may only point at a Formwork entry; any other kind aborts the
                // save.
                if (target == null || target.Kind != StructuralElementKind.Formwork)
                {
                    throw new System.ArgumentException("Column formwork ElementId элемент каталогуна бириктирилген жок.");
                }
                ColumnFormworkView updatedColumn = columnView with
                {
                    Model = columnView.Model with { ElementId = target.Id, Mark = target.Name }
                };
                if (updatedColumn != columnView) { columns.Add((column, updatedColumn)); }
            }
            else if (entity is BlockReference view && BeamViewStore.ReadView(view, tr) is BeamViewStore.View savedView)
            {
                StructuralElement? source = previous.Find(savedView.Plan.ElementId, savedView.Plan.Name)
                                            ?? catalogue.Find(savedView.Plan.ElementId, savedView.Plan.Name);
                if (source == null) { continue; }
                StructuralElement? target = catalogue.Find(source.Id, null);
                // Saved views must resolve to a Section entry.
                if (target == null || target.Kind != StructuralElementKind.Section)
                {
                    throw new System.ArgumentException("Saved view ElementId Section элементине бириктирилген жок.");
                }
                BeamViewStore.View updatedView = savedView with
                {
                    Plan = savedView.Plan with { ElementId = target.Id, Name = target.Name }
                };
                // Only the element id and name are compared here, not the whole view record.
                if (updatedView.Plan.ElementId != savedView.Plan.ElementId ||
                    updatedView.Plan.Name != savedView.Plan.Name)
                {
                    views.Add((view, updatedView));
                }
            }
            else if (entity is BlockReference mesh && MeshAreaStorage.LoadDocument(mesh, tr) is MeshAreaDocument meshDoc)
            {
                StructuralElement? source = previous.Find(meshDoc.ElementId, meshDoc.ElementName)
                                            ?? catalogue.Find(meshDoc.ElementId, meshDoc.ElementName);
                if (source == null) { continue; }
                StructuralElement target = catalogue.Find(source.Id, null)
                                           ?? throw new System.ArgumentException("MeshArea ElementId табылган жок.");
                MeshAreaDocument updatedMesh = meshDoc with
                {
                    ElementId = target.Id,
                    ElementName = target.Name
                };
                if (updatedMesh != meshDoc) { meshes.Add((mesh, updatedMesh)); }
            }
        }

        DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
        // The chunk count is rounded up: a 450-character JSON string gives chunks of 200, 200 and
        // 50 characters, which LoadCatalogue joins back in order.
        string json = JsonSerializer.Serialize(catalogue);
        using ResultBuffer data = new(Enumerable.Range(0, (json.Length + 199) / 200)
            .Select(i => new TypedValue((int)DxfCode.Text, json.Substring(i * 200, System.Math.Min(200, json.Length - i * 200))))
            .ToArray());
        // An existing Xrecord gets its data replaced; otherwise a new one is created under the
        // key.
        if (nod.Contains(Key))
        {
            ((Xrecord)tr.GetObject(nod.GetAt(Key), OpenMode.ForWrite)).Data = data;
        }
        else
        {
            Xrecord xrecord = new() { Data = data };
            nod.SetAt(Key, xrecord);
            // The new Xrecord is registered with the transaction after it is added to the
            // dictionary, so a commit keeps it and an abort discards it.
            tr.AddNewlyCreatedDBObject(xrecord, true);
        }

        foreach ((Polyline entity, BarCurveDocument doc) in curves)
        {
            // ModelEntities opened the entity for read, so it is upgraded before its document is
            // saved.
            entity.UpgradeOpen();
            BarCurveStorage.SaveDocument(entity, tr, doc, false, true);
        }
        foreach ((BlockReference entity, ColumnFormworkView doc) in columns)
        {
            entity.UpgradeOpen();
            // The column's block definition is refreshed from the updated view instead of writing
            // a stored document.
            ColumnFormworkDrawer.RefreshBlockDefinition(entity, doc, db, tr);
        }
        foreach ((BlockReference entity, BeamViewStore.View doc) in views) { BeamViewStore.RefreshReference(entity, tr, doc); }
        foreach ((BlockReference entity, SpiralBar doc) in spirals) { SpiralBarBlocks.AssignSpiralBar(entity, tr, doc, false); }
        foreach ((BlockReference entity, MeshAreaDocument doc) in meshes) { MeshAreaStorage.SaveDocument(entity, tr, doc); }
    }

    /// <summary>
    /// Looks the plan up by name only. The name is rejected if it belongs to a non-Section entry,
    /// and a Section entry is added when the name is missing. The catalogue is saved either way,
    /// and the plan comes back carrying the entry's id.
    /// </summary>
    internal static BeamDetailingPlan RegisterBeamPlan(Database db, Transaction tr, BeamDetailingPlan plan)
    {
        ElementCatalogue catalogue = LoadCatalogue(db, tr);
        StructuralElement? existing = catalogue.Find(null, plan.Name);
        if (existing != null && existing.Kind != StructuralElementKind.Section) { throw new System.ArgumentException("Beam plan name башка Element түрүндө колдонулат."); }
        ElementCatalogue updated = existing == null ? catalogue.Add(plan.Name, StructuralElementKind.Section) : catalogue;
        SaveCatalogue(db, tr, updated);
        // When an entry was added, the last element of the updated list is taken as the new entry.
        return plan with { ElementId = (existing ?? updated.Elements.Last()).Id };
    }

    /// <summary>
    /// Looks the formwork up by its id and mark and rejects a match of another kind. An existing
    /// entry is renamed to the current mark; otherwise a new Formwork entry is added with the
    /// formwork's id. Saving then carries a changed mark onto the other column views that share the
    /// id.
    /// </summary>
    internal static ColumnFormwork RegisterColumnFormwork(Database db, Transaction tr, ColumnFormwork formwork)
    {
        ElementCatalogue catalogue = LoadCatalogue(db, tr);
        StructuralElement? existing = catalogue.Find(formwork.ElementId, formwork.Mark);
        if (existing != null && existing.Kind != StructuralElementKind.Formwork)
        {
            throw new System.ArgumentException("Column formwork ElementId бар, бирок түрү Formwork эмес.");
        }
        ElementCatalogue updated = existing == null
            ? catalogue.Add(formwork.Mark, StructuralElementKind.Formwork, formwork.ElementId)
            : catalogue.Rename(existing.Id, formwork.Mark, StructuralElementKind.Formwork);
        SaveCatalogue(db, tr, updated);
        return formwork with { ElementId = (existing ?? updated.Elements.Last()).Id };
    }

    /// <summary>
    /// Yields the non-erased entities of every layout block record, which covers model space and
    /// paper space layouts. Entities inside ordinary block definitions are not visited. Entities
    /// are yielded lazily, so the transaction must stay open while the sequence is enumerated.
    /// </summary>
    private static IEnumerable<Entity> ModelEntities(Database db, Transaction tr)
    {
        BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId id in bt)
        {
            BlockTableRecord recordForCheck = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
            if (!recordForCheck.IsLayout) { continue; }
            foreach (ObjectId entityId in recordForCheck)
            {
                if (entityId.IsErased) { continue; }
                if (tr.GetObject(entityId, OpenMode.ForRead) is Entity entity) { yield return entity; }
            }
        }
    }
}
