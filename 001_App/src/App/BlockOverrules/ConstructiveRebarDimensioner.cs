using System.Text.Json;
using App.BeamOutlines;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Detailing;
using GalbeTor.UI.Settings;

namespace App.BlockOverrules;

/// <summary>
/// Constructive rebar annotations: a line over the range the bars cover, carrying the rebar as a
/// record, and a label linked to it. The range follows the line's length; labels whose line is
/// gone are erased; the records give the drawing's constructive totals.
/// </summary>
internal static class ConstructiveRebarDimensioner
{
    private const string RecordKey = "VELLAVIA_GALBETOR_CONSTRUCTIVE_REBAR";
    private const string LabelKey = "VELLAVIA_GALBETOR_CONSTRUCTIVE_LABEL";
    private const string OwnerKey = "VELLAVIA_GALBETOR_CONSTRUCTIVE_OWNER";

    /// <summary>The rebar and the millimetres per drawing unit it was drawn with.</summary>
    internal sealed record Record(ConstructiveRebar Options, double UnitMm);

    internal static void AppendLog(string text) => ErrorLogger.Log(text);

    internal static void DrawRebarDimension(BlockTableRecord space, Transaction transaction, Point3d start, Point3d end,
        Point3d side, ConstructiveRebar rebar, double input, GalbeTorSettings settings)
    {
        var record = new Record(rebar.WithMeasuredRange(start.DistanceTo(end) * input), input);
        var line = new Polyline();
        line.SetDatabaseDefaults();
        line.AddVertexAt(0, new Point2d(start.X, start.Y), 0, 0, 0);
        line.AddVertexAt(1, new Point2d(end.X, end.Y), 0, 0, 0);
        space.AppendEntity(line);
        transaction.AddNewlyCreatedDBObject(line, true);
        // The text is as high on the drawing as the dimension style's text is on paper.
        var label = new DBText
        {
            TextString = record.Options.Label(input),
            Position = side,
            Height = settings.Dimensions.TextHeightPaperMm * settings.Dimensions.OverallScale(settings.DrawingPresentation, input),
            Rotation = Math.Atan2(end.Y - start.Y, end.X - start.X)
        };
        label.SetDatabaseDefaults();
        space.AppendEntity(label);
        transaction.AddNewlyCreatedDBObject(label, true);
        WriteRecord(line, transaction, record);
        BeamOutlineHelper.SetLinkedId(line, transaction, LabelKey, label.ObjectId);
        BeamOutlineHelper.SetLinkedId(label, transaction, OwnerKey, line.ObjectId);
    }

    internal static Record? ReadRecord(Entity entity, Transaction transaction)
    {
        if (entity.ExtensionDictionary.IsNull) return null;
        var dictionary = (DBDictionary)transaction.GetObject(entity.ExtensionDictionary, OpenMode.ForRead);
        if (!dictionary.Contains(RecordKey)) return null;
        using var data = ((Xrecord)transaction.GetObject(dictionary.GetAt(RecordKey), OpenMode.ForRead)).Data;
        return JsonSerializer.Deserialize<Record>(string.Concat(data?.AsArray().Select(v => v.Value as string ?? "") ?? []));
    }

    /// <summary>The annotation line itself, the line a label belongs to, or null for anything else.</summary>
    internal static ObjectId ResolveOwnerId(Entity entity, Transaction transaction)
    {
        if (ReadRecord(entity, transaction) is not null) return entity.ObjectId;
        var owner = BeamOutlineHelper.GetLinkedId(entity, transaction, OwnerKey);
        return owner.IsValid && !owner.IsErased ? owner : ObjectId.Null;
    }

    /// <summary>Stores the record with the range measured along the line, and rewrites its label.</summary>
    internal static void UpdateDimensionLength(Polyline line, Transaction transaction, Record record)
    {
        record = record with { Options = record.Options.WithMeasuredRange(line.Length * record.UnitMm) };
        WriteRecord(line, transaction, record);
        var labelId = BeamOutlineHelper.GetLinkedId(line, transaction, LabelKey);
        if (labelId.IsValid && !labelId.IsErased && transaction.GetObject(labelId, OpenMode.ForWrite) is DBText label)
            label.TextString = record.Options.Label(record.UnitMm);
    }

    /// <summary>
    /// Erases labels whose line is gone and updates lines whose length no longer matches their
    /// range; returns how many it changed.
    /// </summary>
    internal static int CleanupAnnotations(Database database, Transaction transaction)
    {
        var changed = 0;
        foreach (var entity in LayoutEntities(database, transaction).ToList())
        {
            if (ReadRecord(entity, transaction) is { } record)
            {
                if (Math.Abs(((Polyline)entity).Length * record.UnitMm - record.Options.RangeMm) < 1e-6) continue;
                entity.UpgradeOpen();
                UpdateDimensionLength((Polyline)entity, transaction, record);
                changed++;
                continue;
            }
            var owner = BeamOutlineHelper.GetLinkedId(entity, transaction, OwnerKey);
            if (owner.IsNull || owner.IsValid && !owner.IsErased) continue;
            entity.UpgradeOpen();
            entity.Erase();
            changed++;
        }
        return changed;
    }

    /// <summary>Sums the constructive rebars of every layout, counted once per element in the catalogue.</summary>
    internal static IReadOnlyList<ConstructiveRebarTotal> GetRebarTotals(Database database)
    {
        var items = new List<ConstructiveRebar>();
        using (var transaction = database.TransactionManager.StartTransaction())
            foreach (var entity in LayoutEntities(database, transaction))
                if (ReadRecord(entity, transaction) is { } record) items.Add(record.Options);
        return ConstructiveRebarMaterials.Build(items, CatalogueStore.RebuildCatalogue(database));
    }

    private static IEnumerable<Entity> LayoutEntities(Database database, Transaction transaction)
    {
        foreach (ObjectId blockId in (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))
        {
            var block = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead);
            if (!block.IsLayout || block.IsFromExternalReference) continue;
            foreach (ObjectId id in block)
                if (!id.IsErased && transaction.GetObject(id, OpenMode.ForRead) is Entity entity) yield return entity;
        }
    }

    private static void WriteRecord(Entity entity, Transaction transaction, Record record)
    {
        if (!entity.IsWriteEnabled) entity.UpgradeOpen();
        if (entity.ExtensionDictionary.IsNull) entity.CreateExtensionDictionary();
        var dictionary = (DBDictionary)transaction.GetObject(entity.ExtensionDictionary, OpenMode.ForWrite);
        var json = JsonSerializer.Serialize(record);
        // Text values hold at most 255 characters, so the JSON is kept in 200-character pieces.
        using var data = new ResultBuffer(Enumerable.Range(0, (json.Length + 199) / 200)
            .Select(i => new TypedValue((int)DxfCode.Text, json.Substring(i * 200, Math.Min(200, json.Length - i * 200)))).ToArray());
        if (dictionary.Contains(RecordKey))
            ((Xrecord)transaction.GetObject(dictionary.GetAt(RecordKey), OpenMode.ForWrite)).Data = data;
        else
        {
            var xrecord = new Xrecord { Data = data };
            dictionary.SetAt(RecordKey, xrecord);
            transaction.AddNewlyCreatedDBObject(xrecord, true);
        }
    }
}
