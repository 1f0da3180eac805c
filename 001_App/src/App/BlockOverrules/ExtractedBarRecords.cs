/*
 * Keeps the settings of a transformed bar detail as JSON text in an Xrecord on a block reference,
 * and draws that detail as its own block definition: the scaled bar outline, a mark balloon with a
 * title, and optional segment-length labels. CreateDetailBlock builds the definition, and
 * WriteRecord stores the options and a fingerprint beside the reference. UpdateBarDetails finds
 * every reference that carries a record and reads the linked source bar again. It rebuilds the
 * block only when a fingerprint of the source and settings has changed. UpdateActiveDocument runs
 * that refresh in one transaction and commits only when at least one detail was rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using App.BeamOutlines;
using Localization;
using GalbeTor.Core.Bending;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.General;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
using GalbeTor.Database;
using GalbeTor.UI.Settings;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Unicode;

namespace App.BlockOverrules;

/// <summary>Record and metadata for a transformed bar/stirrup drawing block.</summary>
internal static class ExtractedBarRecords
{
    /// <summary>
    /// On read, Version must be 1 and UnitMm must be 1, 10 or 1000. The default empty Fingerprint
    /// never equals a serialized fingerprint, so the first refresh always rebuilds the block.
    /// </summary>
    internal sealed record Record(int Version, ExtractedBarOptions Options, double UnitMm,
        string Fingerprint = "");

    /// <summary>
    /// Key names the Xrecord entry in the extension dictionary. Source is the link name passed to
    /// BeamOutlineHelper to reach the authored bar.
    /// </summary>
    const string Key = "VELLAVIA_GALBETOR_EXTRACTED_BAR", Source = "VELLAVIA_GALBETOR_EXTRACTED_BAR_SOURCE";

    /// <summary>
    /// Returns null when the entity is not a block reference or has no record. A record that
    /// deserializes to null or fails the version, unit or scale checks throws ArgumentException
    /// instead.
    /// </summary>
    internal static Record? ReadRecord(Entity entity, Transaction tr)
    {
        if (entity is not BlockReference b || b.ExtensionDictionary.IsNull) return null;
        var ext = (DBDictionary)tr.GetObject(b.ExtensionDictionary, OpenMode.ForRead);
        if (!ext.Contains(Key)) return null;
        var data = ((Xrecord)tr.GetObject(ext.GetAt(Key), OpenMode.ForRead)).Data;
        try
        {
            // WriteRecord stores the JSON in 255-character text chunks, so the chunks are joined
            // back in order before parsing.
            var parsed = JsonSerializer.Deserialize<Record>(
                string.Concat(data.AsArray().Select(v => (string)v.Value!)))
                ?? throw new ArgumentException("Missing extracted-bar metadata.");
            if (parsed.Version != 1 ||
                parsed.UnitMm is not (1 or 10 or 1000))
                throw new ArgumentException("Invalid extracted-bar metadata.");
            new DetailScalePlan { SheetScale = parsed.Options.SheetScale,
                DetailScale = parsed.Options.DetailScale }.Validate();
            return parsed;
        }
        finally { data?.Dispose(); }
    }
    internal static ObjectId GetBarLinkId(Entity entity, Transaction tr)
        => BeamOutlineHelper.GetLinkedId(entity, tr, Source);
    /// <summary>
    /// Upgrades the reference to write, creates the dictionary if needed, and replaces the data of
    /// an existing Xrecord rather than adding a second one. With the default sourceId, any existing
    /// source link is left as it is.
    /// </summary>
    internal static void WriteRecord(BlockReference b, Transaction tr, Record record,
        ObjectId sourceId = default)
    {
        if (!b.IsWriteEnabled) b.UpgradeOpen();
        if (b.ExtensionDictionary.IsNull) b.CreateExtensionDictionary();
        var ext = (DBDictionary)tr.GetObject(b.ExtensionDictionary, OpenMode.ForWrite);
        var json = JsonSerializer.Serialize(record);
        // Splits the JSON into ceil(length/255) text values. A 600-character string gives chunks
        // of 255, 255 and 90 characters.
        var data = new ResultBuffer(Enumerable.Range(0, (json.Length + 254) / 255)
            .Select(i => new TypedValue((int)DxfCode.Text,
                json.Substring(i * 255, Math.Min(255, json.Length - i * 255)))).ToArray());
        try
        {
            if (ext.Contains(Key))
                ((Xrecord)tr.GetObject(ext.GetAt(Key), OpenMode.ForWrite)).Data = data;
            else { var x = new Xrecord { Data = data }; ext.SetAt(Key, x); tr.AddNewlyCreatedDBObject(x, true); }
            if (!sourceId.IsNull) BeamOutlineHelper.SetLinkedId(b, tr, Source, sourceId);
        }
        finally { data.Dispose(); }
    }

    /// <summary>Return the immutable authored polyline for an original or transformed bar copy.</summary>
    internal static ObjectId FindBarEntityId(Entity entity, Transaction tr)
    {
        // A polyline that already holds a bar document is its own authored bar. Otherwise each
        // owner-lookup helper gives a candidate, and they are tried in the listed order.
        if (entity is Polyline polyline && BarCurveStorage.HasDocument(polyline, tr)) return entity.ObjectId;
        return new[] { GetBarLinkId(entity, tr), BlockPartSynchronizer.GetLinkId(entity, tr),
                   StairRebarDrawing.GetOwnerObjectId(entity, tr),
                   BarSectionDrawing.ResolvePlacementId(entity, tr),
                   StirrupDistributor.FindOwnerObject(entity, tr),
                   BarDistributionOps.FindBarCurveOwner(entity, tr),
                   BeamOutlineHelper.GetLinkedId(entity, tr, Messages.bA()),
                   DetailScaleHelper.FindDetailOwner(entity, tr) }.FirstOrDefault(id => {
                       // A candidate counts only if it is live and opens as a Polyline with a
                       // stored bar document. If none does, ObjectId.Null is returned.
                       if (id.IsNull || !id.IsValid || id.IsErased) return false;
                       return tr.GetObject(id, OpenMode.ForRead) is Polyline p && BarCurveStorage.HasDocument(p, tr);
                   }, ObjectId.Null);
    }
    /// <summary>Create a spatially independent transformed copy of the common bar widgets.</summary>
    internal static ObjectId CreateDetailBlock(Database db, Transaction tr, BarCurveDocument? source,
        ExtractedBarOptions options, double unit, string? error = null)
    {
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
        // The GUID name makes each call add a new definition, so a rebuild never edits an older
        // definition in place.
        var def = new BlockTableRecord { Name = $"GALBETOR_EXTRACTED_BAR_{Guid.NewGuid():N}",
            Explodable = false };
        bt.Add(def); tr.AddNewlyCreatedDBObject(def, true);
        var settings = GalbeTorSettingsStore.Load();
        // Uses the configured mark style, but hides quantity, shows the diameter and uses the
        // anchor dot.
        var style = settings.DrawingPresentation.Marks(settings.BarMarks, false, false)
            with { ShowQuantity = false, ShowDiameter = true, AnchorSymbol = OverallDimensionStyle.AnchorDot };
        // SetDatabaseDefaults resets the colour, so the authored colour is saved first and put
        // back afterwards. Every entity is put on the bar layer.
        void AddToBlock(Entity entity)
        {
            // Ordinary block geometry is not an annotation scale member and should
            // retain its authored colour rather than ByBlock.
            var color = entity.Color;
            entity.SetDatabaseDefaults(db); entity.Layer = LayerNames.Bar; entity.Color = color;
            def.AppendEntity(entity); tr.AddNewlyCreatedDBObject(entity, true);
            if (entity is DBText text) { text.TextStyleId = TextStyleHelper.GetOrCreateTextStyle(db, tr, style.Font); text.AdjustAlignment(db); }
        }
        void AddText(string value, Point3d at, double height, double angle = 0, short color = 7)
        { var t = new DBText { TextString = value, Position = at, Height = height, Rotation = angle,
            ColorIndex = color }; using (t) { AddToBlock(t); t.Rotation = angle; } }
        // finalScale is the text height in drawing units. For example, 2.5 mm text at unit 10
        // gives 0.25. factor is assigned only after the null-source branch, which never uses it.
        double finalScale = style.TextHeightMm / unit, factor;
        double localText;
        // With unit 1000, 1234 mm prints as "1.234". With unit 10, it prints as "123.4".
        string FormatLength(double mm) { var value = mm / unit; return value.ToString(unit == 1000 ? "F3" : "F1", CultureInfo.InvariantCulture); }
        Point3d ToPoint3d(Point2 p) { return new Point3d(p.X * factor / unit, p.Y * factor / unit, 0); }
        // Without a source, the block holds only two red (ACI 1) error texts, so a broken link
        // still shows up on the drawing.
        if (source is null)
        {
            AddText("No transformed bar", Point3d.Origin, finalScale, 0, 1);
            AddText(error ?? "Selected authored source has incomplete placement recipe",
                new Point3d(0, -finalScale * 2, 0), finalScale, 0, 1);
            return def.ObjectId;
        }

        var detail = ExtractedBarDetail.Create(source, options);
        factor = new DetailScalePlan { SheetScale = options.SheetScale,
            DetailScale = options.DetailScale }.Factor;
        // localText is one text height in bar-local millimetres. It is used as the label margin
        // and to skip sides too short to label.
        localText = style.TextHeightMm / factor;
        using var poly = PolylineConverter.CreatePolyline(detail.Shape);
        poly.TransformBy(Matrix3d.Scaling(factor / unit, Point3d.Origin));
        // A colour set for the reinforcement category wins over the general bar ACI colour.
        var assignedBlockColor = settings.ColorFor(
            GalbeTorSettings.CategoryForRole(source.ReinforcementRole));
        poly.Color = assignedBlockColor is not null
            ? LayoutUnits.ToColor(assignedBlockColor)
            : Color.FromColorIndex(ColorMethod.ByAci, (short)settings.BarColorAci);
        AddToBlock(poly);
        poly.ConstantWidth = settings.DisplayWidth(
            GalbeTorSettings.CategoryForRole(source.ReinforcementRole), unit);
        poly.LineWeight = LineWeight.LineWeight000;
        // Samples the shape at 32 points to find its top edge and horizontal centre in local
        // millimetres, which the mark placement below uses.
        var local = BarCurvePreviewSampler.Sample(detail.Shape, 32).ToArray();
        var topY = local.Max(p => p.Y);
        var centreX = (local.Min(p => p.X) + local.Max(p => p.X)) / 2;
        // Draws the mark for a single unplaced bar, so the builder produces one label and no
        // distribution.
        var instance = source with { Quantity = 1, Distribution = null, BarDistribution = null,
            DrawingUnitMm = unit };
        // Display the segment fold of the selected section, including its current
        // cut length, while retaining the original section quantity and label.
        int placements = source.Distribution?.StationsMm().Count
            ?? source.BarDistribution?.StationsMm().Count ?? source.Quantity;
        var markEntities = new List<Entity>();
        var titlePresentation = style with { CircleMark = true };
        foreach (var e in MarkPlacement.BuildSimpleEntities(instance, Point3d.Origin, Point3d.Origin, titlePresentation,
                     new Point3d(0, 0, 0) + Vector3d.XAxis))
        {
            // Only texts and circles are kept for the title and balloon. Every other mark entity
            // is disposed without being added.
            if (e is not DBText && e is not Circle) { e.Dispose(); continue; }
            // The title gains length, placement count and grade, for example " - 123.4 - qty 12 -
            // grade hidden" for a 1234 mm bar at unit 10.
            if (e is DBText t && t.TextString.Contains("BAR/MAT"))
                t.TextString += $" - {FormatLength(detail.LengthMm)} - qty {placements.ToString(CultureInfo.InvariantCulture)} - " +
                    (options.ShowGrade ? $"grade {source.SteelGrade}" : "grade hidden");
            AddToBlock(e); markEntities.Add(e);
        }
        // Clean physical label block: title + round balloon above the bar.
        var markExtents = new Extents3d();
        foreach (var e in markEntities) markExtents.AddExtents(e.GeometricExtents);
        // Centres the marks horizontally over the bar and lifts their lowest point to 0.15 of a
        // text height above the bar's top.
        var offset = new Vector3d(
            centreX * factor / unit - (markExtents.MinPoint.X + markExtents.MaxPoint.X) / 2,
            topY * factor / unit + finalScale * .15 - markExtents.MinPoint.Y, 0);
        foreach (var e in markEntities) { e.TransformBy(Matrix3d.Displacement(offset)); e.Dispose(); }
        // Only Side dimensions longer than two text heights get a label.
        if (options.SegmentLengths)
            foreach (var d in detail.Dimensions.Where(d => d.Kind == BarBendingDimensionKind.Side &&
                     d.LengthMm > localText * 2))
            {
                // The angle is folded into ±90°, so a side at 120° gets text at -60° and never
                // reads upside down.
                double dx = d.EndMm.X - d.StartMm.X, dy = d.EndMm.Y - d.StartMm.Y,
                    raw = d.LengthMm, a = Math.Atan2(dy, dx);
                // Paper text should be readable when rotating Paper Space outputs.
                if (a > Math.PI / 2) a -= Math.PI; else if (a < -Math.PI / 2) a += Math.PI;
                var mid = new Point2((d.StartMm.X + d.EndMm.X) / 2, (d.StartMm.Y + d.EndMm.Y) / 2);
                // Preserve the stable outer side of an isolated-bar shape.
                double vx = -dy / raw, vy = dx / raw;
                if (vy < 0) { vx = -vx; vy = -vy; }
                // Keep labels outside preview/export geometry by a bar-local margin.
                var p = ToPoint3d(new(mid.X - vx * localText, mid.Y - vy * localText));
                var t = new DBText { TextString = FormatLength(d.LengthMm), Position = p,
                    HorizontalMode = TextHorizontalMode.TextCenter,
                    VerticalMode = TextVerticalMode.TextVertMid, AlignmentPoint = p, Height = finalScale,
                    Rotation = a, Color = LayoutUnits.ToColor(style.TextColor) };
                using (t) { AddToBlock(t); t.Rotation = a; }
            }
        return def.ObjectId;
    }
    /// <summary>
    /// Returns how many references were pointed at a rebuilt block.
    /// </summary>
    internal static int UpdateBarDetails(Database db, Transaction tr)
    {
        int n = 0;
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var references = new List<(BlockReference Reference, Record Record)>();
        foreach (ObjectId id in bt) Foreach(id);
        void Foreach(ObjectId blockId)
        {
            var br = (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForRead);
            // Only model and paper space layouts are scanned. Blocks nested inside other
            // definitions and external references are not.
            if (!br.IsLayout || br.IsFromExternalReference) return;
            // Takes a snapshot of the IDs before iterating.
            foreach (ObjectId rid in br.Cast<ObjectId>().ToArray())
            {
                if (rid.IsErased) continue;
                if (tr.GetObject(rid, OpenMode.ForRead) is not BlockReference r) continue;
                var record = ReadRecord(r, tr);
                if (record is not null) references.Add((r, record));
            }
        }
        var settings = GalbeTorSettingsStore.Load();
        foreach (var (r, record) in references)
        {
            // References on locked layers are left untouched.
            if (((LayerTableRecord)tr.GetObject(r.LayerId, OpenMode.ForRead)).IsLocked) continue;
            var source = GetBarLinkId(r, tr);
            // A missing or erased source gives null, which CreateDetailBlock draws as the error
            // placeholder.
            var source2 = !source.IsNull && source.IsValid && !source.IsErased ?
                (BarCurveStorage.ReadDocument((Entity)tr.GetObject(source, OpenMode.ForRead), tr, false)) : null;
            // The sheet scale always follows the current drawing presentation settings rather than
            // the stored one.
            var options = record.Options with { SheetScale = settings.DrawingPresentation.ScaleDenominator };
            // A change to the source document, the options, or any of the listed settings changes
            // this string and forces a rebuild. Settings left out of it do not.
            string fp = JsonSerializer.Serialize(new { v = 4, s = source2, o = options,
                marks = settings.BarMarks, drawing = settings.DrawingPresentation,
                widths = settings.ReinforcementWidths,
                colours = settings.CategoryColors,
                barColor = settings.BarColorAci });
            if (fp == record.Fingerprint) continue;
            // The reference is switched to the new definition, and the older definition stays in
            // the block table. The record is rewritten without a sourceId, so the link is kept.
            r.UpgradeOpen(); r.BlockTableRecord = CreateDetailBlock(db, tr, source2, options, record.UnitMm); WriteRecord(r, tr, record with
                { Options = options, Fingerprint = fp });
            r.RecordGraphicsModified(true); n++;
        }
        return n;
    }
    internal static void UpdateActiveDocument(Document doc)
    {
        // When nothing was rebuilt, the transaction is disposed without a commit. Any exception is
        // caught and reported on the command line instead of propagating.
        try { using var t = doc.Database.TransactionManager.StartTransaction();
            if (UpdateBarDetails(doc.Database, t) > 0) t.Commit();
        }
        catch (System.Exception exception)
        { doc.Editor.WriteMessage("\nExtracted bar refresh failed: " + exception.Message); }
    }
}
