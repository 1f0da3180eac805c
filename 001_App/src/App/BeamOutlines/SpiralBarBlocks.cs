/*
 * Stores a spiral bar's parameters as JSON in an Xrecord on a block reference, builds a block
 * definition that draws the spiral and labels it, and later reads those parameters back into
 * bar-schedule rows. Each written record carries a SHA-256 fingerprint of the definition the
 * reference points to, so the definition must be built and assigned before the record is written.
 * ReadBarSchedule recomputes the fingerprint and entity count and checks the reference's scale,
 * throwing when the drawing no longer matches the stored parameters. Every method except
 * ReadBarSchedule works inside a transaction supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using App.BlockOverrules;
using GalbeTor.Core.Detailing;
using GalbeTor.UI.Settings;
using System.Text.Json;

namespace App.BeamOutlines;

internal static class SpiralBarBlocks
{
    private const string Key = "VELLAVIA_GALBETOR_SPIRAL";

    /// <summary>
    /// UnitMm divides millimetre coordinates into drawing units, so 10 means one drawing unit spans
    /// 10 mm; DefinitionEntities is the definition's entity count at build time.
    /// </summary>
    internal sealed record Record(SpiralBar Model, double UnitMm, int DefinitionEntities)
    {
        public string Fingerprint { get; init; } = "";
    }

    /// <summary>
    /// Returns null when there is no extension dictionary or no entry under Key. Otherwise it joins
    /// the text chunks in order, treating non-string values as empty, then deserializes and
    /// validates the result. The result buffer is disposed whether parsing succeeds or throws.
    /// </summary>
    internal static Record? ReadRecord(Entity entity, Transaction tr)
    {
        if (entity.ExtensionDictionary.IsNull) return null;
        var dictionary = (DBDictionary)tr.GetObject(entity.ExtensionDictionary, OpenMode.ForRead);
        if (!dictionary.Contains(Key)) return null;
        var data = ((Xrecord)tr.GetObject(dictionary.GetAt(Key), OpenMode.ForRead)).Data;
        try
        {
            var json = string.Concat(
                data.AsArray().Select(v => v.Value as string ?? ""));
            var record = JsonSerializer.Deserialize<Record>(json);
            if (record is null) throw new ArgumentException("Invalid spiral reinforcement XData.");
            record.Model.Validate();
            if (record.UnitMm != 1 && record.UnitMm != 10 && record.UnitMm != 1000)
                throw new ArgumentException("Unsupported spiral drawing unit.");
            return record;
        }
        finally { data?.Dispose(); }
    }

    private static void Write(BlockReference entity, Transaction tr, Record record)
    {
        // The reference must be write-enabled before CreateExtensionDictionary can modify it.
        if (!entity.IsWriteEnabled) entity.UpgradeOpen();
        if (entity.ExtensionDictionary.IsNull) entity.CreateExtensionDictionary();
        var dictionary = (DBDictionary)tr.GetObject(entity.ExtensionDictionary, OpenMode.ForWrite);
        var record1 = dictionary.Contains(Key)
            ? (Xrecord)tr.GetObject(dictionary.GetAt(Key), OpenMode.ForWrite)
            : new Xrecord();
        // Contains is still false for a new Xrecord here, so only a new one is added to the
        // dictionary and registered with the transaction.
        if (!dictionary.Contains(Key))
        {
            dictionary.SetAt(Key, record1);
            tr.AddNewlyCreatedDBObject(record1, true);
        }
        var json = JsonSerializer.Serialize(record);
        // Splits the JSON into chunks of at most 200 characters. The chunk count is the ceiling of
        // length/200, so 450 characters give (450+199)/200 = 3 chunks of 200, 200 and 50.
        record1.Data = new ResultBuffer(Enumerable.Range(0, (json.Length + 199) / 200)
            .Select(i => new TypedValue((int)DxfCode.Text, json.Substring(i * 200, Math.Min(200, json.Length - i * 200))))
            .ToArray());
    }

    internal static ObjectId BuildSpiralBlock(
        Database database, Transaction tr, SpiralBar model, double unit, GalbeTorSettings settings, out int definitionEntities)
    {
        var frames = model.Sample(48);
        var blockTable = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForWrite);
        // A fresh GUID in the name gives every build its own definition, so
        // reassigning a bar never alters the geometry of other insertions.
        var definition = new BlockTableRecord { Name = $"GalbeTor-Spiral-{Guid.NewGuid()}" };
        blockTable.Add(definition);
        tr.AddNewlyCreatedDBObject(definition, true);

        var colour = LayoutUnits.ToColor(settings.ColorFor("reinforcementBar") ?? "Red");
        // Adding r to each X moves the spiral axis to x = r. planY places the plan view above the
        // elevation by the height plus the column diameter.
        var r = model.CentrelineDiameterMm / 2;
        var planY = model.HeightMm + model.ColumnDiameterMm;

        void Add(Entity e)
        {
            e.SetDatabaseDefaults(database);
            definition.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
        }

        // Sources with fewer than two points draw nothing. Plan points are lifted by planY,
        // elevation points use Z, and every coordinate is divided by unit.
        void AddPolyline(IReadOnlyList<SpiralPoint> source, bool plan)
        {
            if (source.Count < 2) return;
            var polyline = new Polyline(source.Count);
            for (var i = 0; i < source.Count; i++)
            {
                var p = source[i];
                polyline.AddVertexAt(i, new Point2d((p.X + r) / unit, (plan ? p.Y + planY : p.Z) / unit), 0, 0, 0);
            }
            Add(polyline);
            // These properties are set after Add because SetDatabaseDefaults inside Add would
            // overwrite them.
            polyline.Color = colour;
            polyline.LineWeight = LineWeight.LineWeight000;
            polyline.ConstantWidth = settings.DisplayWidth("reinforcementBar", unit);
        }

        AddPolyline(frames, false);
        // The plan circle is a closed polyline whose four vertices lie at 0°, 90°, 180° and 270°
        // around (r, planY). Each bulge is tan(π/8) ≈ 0.4142, a quarter of the 90° included angle,
        // so every segment is a quarter-circle arc.
        var plan1 = new Polyline(4);
        for (var k = 0; k < 4; k++)
        {
            var angle = k * Math.PI / 2;
            plan1.AddVertexAt(k, new Point2d((r + r * Math.Cos(angle)) / unit, (planY + r * Math.Sin(angle)) / unit),
                Math.Tan(Math.PI / 8), 0, 0);
        }
        plan1.Closed = true;
        Add(plan1);
        plan1.Color = colour;
        plan1.LineWeight = LineWeight.LineWeight000;
        plan1.ConstantWidth = settings.DisplayWidth("reinforcementBar", unit);
        AddPolyline(model.EndDetail(false), true);
        AddPolyline(model.EndDetail(true), true);

        var style = LayoutUnits.GetBarMarkStyle(settings, database, database.CurrentSpaceId, false, tr, false);
        // Text takes millimetre positions and divides them by unit. Offsets below therefore
        // multiply textHeight back by unit, as in -5 * textHeight * unit.
        var textHeight = style.TextHeightMm / unit;
        void Text(string s, double x, double y)
        {
            var text = new DBText();
            Add(text);
            text.TextString = s;
            text.Height = textHeight;
            text.Position = new Point3d(x / unit, y / unit, 0);
            text.TextStyleId = TextStyleHelper.GetOrCreateTextStyle(database, tr, style.Font);
            text.Color = LayoutUnits.ToColor(style.TextColor);
        }

        // Converts millimetres to drawing units with three decimals and the current culture's
        // separators. For example, 2500 mm at unit 1000 gives "2.500" under an English culture.
        string F(double value) => (value / unit).ToString("N3");
        Text($"{model.Mark} - {model.Quantity} no. - D = {model.DiameterMm:0.#} mm - {model.SteelGrade}",
            0, -5 * textHeight * unit);
        Text("H = " + F(model.HeightMm), model.OutsideDiameterMm + 3 * textHeight * unit,
            model.HeightMm / 2);
        Text("OD = " + F(model.OutsideDiameterMm), 0,
            planY + r + 2 * textHeight * unit);
        // Adds one pitch label per run, level with the run's mid-height less two text heights. It
        // sits three text heights to the right of the outside diameter.
        foreach (var run in model.Runs())
            Text("Pitch = " + F(run.PitchMm),
                model.OutsideDiameterMm + 3 * textHeight * unit,
                run.StartMm + run.HeightMm / 2 - 2 * textHeight * unit);
        // Extra turns are flagged with "Spec" at the base (y = 0) or the top (y = HeightMm).
        if (model.StartExtraTurns > 0)
            Text("Spec",
                model.OutsideDiameterMm + 3 * textHeight * unit, 0);
        if (model.EndExtraTurns > 0)
            Text("Spec",
                model.OutsideDiameterMm + 3 * textHeight * unit,
                model.HeightMm);

        // ReadBarSchedule compares this count with the definition's current entity count to detect
        // added or removed entities.
        definitionEntities = definition.OfType<ObjectId>().Count();
        return definition.ObjectId;
    }

    /// <summary>
    /// Writes a record for a reference that already points at a built definition; count is expected
    /// to be the definitionEntities from BuildSpiralBlock.
    /// </summary>
    internal static void AttachSpiralRecord(
        BlockReference entity, Transaction tr, SpiralBar model, double unitMm, int count)
    {
        RegulationAuthority.RequireSpiral(model);
        Write(entity, tr, new Record(model, unitMm, count) { Fingerprint = Hash(entity, tr) });
    }

    /// <summary>
    /// The existing record is required only to keep its drawing unit. Hashing runs after
    /// BlockTableRecord is reassigned, so the fingerprint covers the new definition.
    /// </summary>
    internal static void AssignSpiralBar(BlockReference entity, Transaction tr, SpiralBar model, bool requireSpiral = true)
    {
        if (requireSpiral) RegulationAuthority.RequireSpiral(model);
        var current = ReadRecord(entity, tr)
            ?? throw new ArgumentException("Spiral insertion lacks authoritative parameters.");
        if (!entity.IsWriteEnabled) entity.UpgradeOpen();
        entity.BlockTableRecord = BuildSpiralBlock(
            entity.Database, tr, model, current.UnitMm, GalbeTorSettingsStore.Load(), out var count);
        Write(entity, tr, new Record(model, current.UnitMm, count) { Fingerprint = Hash(entity, tr) });
    }

    /// <summary>
    /// Builds one text entry per definition entity. Polylines contribute closure, vertex count,
    /// elevation, normal, and each vertex with its bulge. Circles contribute centre and radius,
    /// texts contribute string, position and height, and anything else contributes only its handle.
    /// The entries are joined with "|" and hashed with SHA-256 into uppercase hex; colour, width
    /// and layer are not included.
    /// </summary>
    private static string Hash(BlockReference entity, Transaction tr)
    {
        var values = new List<string>();
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(entity.BlockTableRecord, OpenMode.ForRead))
        {
            if (tr.GetObject(id, OpenMode.ForRead) is Polyline p)
            {
                values.Add($"P{p.Closed}:{p.NumberOfVertices}:{FormatInvariant(p.Elevation)}:" +
                    $"{FormatInvariant(p.Normal.X)}:{FormatInvariant(p.Normal.Y)}:{FormatInvariant(p.Normal.Z)}");
                for (var i = 0; i < p.NumberOfVertices; i++)
                {
                    var q = p.GetPoint2dAt(i);
                    values.Add($"{FormatInvariant(q.X)},{FormatInvariant(q.Y)},{FormatInvariant(p.GetBulgeAt(i))}");
                }
            }
            else if (tr.GetObject(id, OpenMode.ForRead) is Circle c)
                values.Add($"C:{FormatInvariant(c.Center.X)}:{FormatInvariant(c.Center.Y)}:{FormatInvariant(c.Radius)}");
            else if (tr.GetObject(id, OpenMode.ForRead) is DBText t)
                values.Add($"T:{t.TextString}:{FormatInvariant(t.Position.X)}:{FormatInvariant(t.Position.Y)}:{FormatInvariant(t.Height)}");
            else values.Add($"O:{id.Handle}");
        }
        var text = string.Join("|", values);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>
    /// Scans the given space, or the current space when none is given, inside its own transaction,
    /// which is never committed. Erased ids, non-references and references without a record are
    /// skipped. Any other mismatch throws, so one edited insertion stops the whole schedule.
    /// </summary>
    internal static IReadOnlyList<BarBendingScheduleRow> ReadBarSchedule(Database database, ObjectId? space = null)
    {
        using var tr = database.TransactionManager.StartTransaction();
        var catalogue = CatalogueStore.LoadCatalogue(database, tr);
        var rows = new List<BarBendingScheduleRow>();
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(space ?? database.CurrentSpaceId, OpenMode.ForRead))
        {
            if (id.IsErased) continue;
            if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference entity) continue;
            var record = ReadRecord(entity, tr);
            if (record is null) continue;
            if (((BlockTableRecord)tr.GetObject(entity.BlockTableRecord, OpenMode.ForRead)).OfType<ObjectId>().Count() != record.DefinitionEntities
                || record.Fingerprint != Hash(entity, tr)
                || Math.Abs(entity.ScaleFactors.X - 1) > 1e-8
                || Math.Abs(entity.ScaleFactors.Y - 1) > 1e-8
                || Math.Abs(entity.ScaleFactors.Z - 1) > 1e-8)
                throw new ArgumentException("Spiral reinforcement drawn geometry does not match authoritative parameters.");
            rows.Add(ElementSpecification.Total(record.Model.ScheduleRow(), catalogue));
        }
        return rows;
    }

    /// <summary>
    /// The "R" format with the invariant culture gives locale-independent text, such as "0.1" with
    /// a dot, so fingerprints match across machines.
    /// </summary>
    internal static string FormatInvariant(double value) => value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
}
