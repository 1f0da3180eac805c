/*
 * Creates, reads and refreshes section callouts drawn as open polylines whose settings are stored
 * as JSON in the polyline's extension dictionary. Each callout owns three linked block references
 * (start arrow, end arrow and label title) that point back to the polyline through the owner key.
 * Geometry is laid out in millimetres by SectionCalloutLayout and converted to drawing units by
 * dividing by the record's UnitMm. SyncBlock rebuilds a part only when its fingerprint or position
 * is stale, and RefreshCallouts applies new styles to whole layouts and then resyncs their parts.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Linq;
using GalbeTor.Core.Detailing;
using GalbeTor.Geometry;
using System.Globalization;
using System.Text.Json;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using GalbeTor.UI.Settings;
using App.BlockOverrules;
using AcadColor = Autodesk.AutoCAD.Colors.Color;

namespace App.BeamOutlines;

internal static partial class SectionCalloutFactory
{
    /// <summary>
    /// Extension-dictionary keys: the callout record on the polyline, the owner link on each part,
    /// and the part's kind plus fingerprint.
    /// </summary>
    private const string Key = "PNZ_GALBETOR_SECTION_CALLOUT", OwnerKey = "PNZ_GALBETOR_CALLOUT_OWNER", PartKey = "PNZ_GALBETOR_CALLOUT_PART";
    /// <summary>
    /// Collects the label of every readable callout polyline in all non-xref layout blocks and asks
    /// SectionLabelSequence for the next one. "AZ" and "ZA" map to "alphabetic", "Numbers" maps to
    /// "numeric", and any other scheme string is passed through unchanged.
    /// </summary>
    internal static string NextSectionLabel(Database database, string scheme = "Numbers")
    {
        var labels = new System.Collections.Generic.List<string>(); using var transaction = database.TransactionManager.StartTransaction();
        foreach (ObjectId layoutId in (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead)) { var layout = (BlockTableRecord)transaction.GetObject(layoutId, OpenMode.ForRead); if (layout.IsLayout && !layout.IsFromExternalReference) foreach (ObjectId id in layout) { if (!id.IsErased && transaction.GetObject(id, OpenMode.ForRead) is Polyline polyline && ReadCalloutRecord(polyline, transaction) is Record record) labels.Add(record.Options.Label); } }
        return SectionLabelSequence.Next(labels, scheme is "AZ" or "ZA" ? "alphabetic" : scheme == "Numbers" ? "numeric" : scheme);
    }
    internal static Record ReadCalloutRecord(Polyline polyline, Transaction transaction)
    {
        // Returns null when the polyline has no callout data. A record that exists but has an
        // unknown version or unit raises FormatException rather than being ignored.
        var record = Read<Record>(polyline, transaction, Key); if (record is null) return null;
        if (record.Version != 1 || record.UnitMm is not (1 or 10 or 1000)) throw new FormatException(GalbeTor.UI.Localization.Strings.Get("Geo003"));
        record.Options.Validate(); record.Style.Validate(); return record;
    }
    /// <summary>
    /// For a callout polyline this returns its own id; for any other entity, such as one of its
    /// parts, it returns the owner id stored under OwnerKey.
    /// </summary>
    internal static ObjectId GetCalloutId(Entity entity, Transaction transaction)
        => entity is Polyline polyline && ReadCalloutRecord(polyline, transaction) is not null ? entity.ObjectId : BeamOutlineHelper.GetLinkedId(entity, transaction, OwnerKey);
    /// <summary>
    /// Converts an open, flat, straight-segmented polyline into millimetre points. For example,
    /// with unit 10, vertex (12.5, 3) becomes (125, 30). A closed polyline, a non +Z normal, a
    /// non-zero elevation or any arc segment throws ArgumentException.
    /// </summary>
    internal static Point2[] GetScaledVertices(Polyline polyline, double unit)
    {
        if (polyline.Closed || Math.Abs(polyline.Normal.Z - 1) > 1e-8 || Math.Abs(polyline.Elevation) > 1e-7) throw new ArgumentException(GalbeTor.UI.Localization.Strings.Get("Geo004"));
        var path = new Point2[polyline.NumberOfVertices];
        for (var index = 0; index < path.Length; index++) { if (Math.Abs(polyline.GetBulgeAt(index)) > 1e-10) throw new ArgumentException(GalbeTor.UI.Localization.Strings.Get("Geo005")); var point = polyline.GetPoint3dAt(index); path[index] = new(point.X * unit, point.Y * unit); }
        return path;
    }
    internal static ObjectId CreateCallout(BlockTableRecord owner, Transaction transaction, Point2[] path, Point3d labelWorldPosition, SectionCalloutOptions options, SectionCalloutStyle style, double unit)
    {
        // Laying out the path before anything is added to the database makes an invalid path throw
        // while the drawing is still untouched; the result is discarded.
        SectionCalloutLayout.Create(path, options, style);
        var polyline = new Polyline(); polyline.SetDatabaseDefaults(owner.Database);
        for (var index = 0; index < path.Length; index++) polyline.AddVertexAt(index, new(path[index].X / unit, path[index].Y / unit), 0, 0, 0);
        owner.AppendEntity(polyline); transaction.AddNewlyCreatedDBObject(polyline, true);
        // Version 1 is the only version ReadCalloutRecord accepts.
        var record = new Record(1, options, style, unit);
        Set(polyline, transaction, Key, record); ApplyCalloutLinetype(polyline, transaction, record);
        var layout = SectionCalloutLayout.Create(path, options, style);
        foreach (var kind in new[] { Start, End, Label })
        {
            // Each part starts as a reference to a new empty block; SyncBlock then fills in its
            // definition and moves the start and end parts onto the path ends. Only the label
            // keeps the caller's position.
            var part = new BlockReference(kind == Label ? labelWorldPosition : Point3d.Origin, Blocks(owner.Database, transaction, System.Array.Empty<Entity>()));
            part.SetDatabaseDefaults(owner.Database); part.LayerId = polyline.LayerId; owner.AppendEntity(part); transaction.AddNewlyCreatedDBObject(part, true);
            BeamOutlineHelper.SetLinkedId(part, transaction, OwnerKey, polyline.ObjectId);
            _ = SyncBlock(part, transaction, kind, record, layout);
        }
        return polyline.ObjectId;
    }
    internal static void RemoveCalloutParts(ObjectId id, Transaction transaction)
    {
        // Null, invalid or erased ids are ignored.
        if (id.IsNull || !id.IsValid || id.IsErased) return;
        var entity = (Entity)transaction.GetObject(id, OpenMode.ForRead);
        // The ids are copied to an array first because parts are erased while the owner block is
        // being scanned.
        foreach (ObjectId candidateId in ((BlockTableRecord)transaction.GetObject(entity.OwnerId, OpenMode.ForRead)).Cast<ObjectId>().ToArray())
        {
            if (candidateId.IsErased || transaction.GetObject(candidateId, OpenMode.ForRead) is not BlockReference part || BeamOutlineHelper.GetLinkedId(part, transaction, OwnerKey) != id) continue;
            // Only parts tagged as Label are erased; start and end parts linked to the same
            // callout remain.
            if (Read<Part>(part, transaction, PartKey)?.Kind == Label) { part.UpgradeOpen(); part.Erase(); }
        }
    }
    internal static void ApplyCalloutGeometry(Polyline polyline, Transaction transaction, Record record)
    {
        // Validates the polyline's current vertices against the new options and style before the
        // record is stored; the vertices themselves are not changed.
        _ = SectionCalloutLayout.Create(GetScaledVertices(polyline, record.UnitMm), record.Options, record.Style);
        Set(polyline, transaction, Key, record); ApplyCalloutLinetype(polyline, transaction, record);
    }

    /// <summary>Assigns the callout's linetype, scale and color, creating the built-in dashed pattern when it is missing.</summary>
    internal static void ApplyCalloutLinetype(Polyline polyline, Transaction transaction, Record record)
    {
        var linetypes = (LinetypeTable)transaction.GetObject(polyline.Database.LinetypeTableId, OpenMode.ForRead);
        string name = record.Style.LinetypeName;
        if (name == SectionCalloutStyle.BuiltInDashed)
        {
            // Dash and gap are turned from millimetres into drawing units, so DashMm 5 with UnitMm
            // 10 gives 0.5. The exact bit patterns of both doubles form the linetype name, so only
            // identical values share a linetype.
            double dash = record.Style.DashMm / record.UnitMm, gap = record.Style.GapMm / record.UnitMm;
            name = GalbeTor.Cad.Commands.SectionViewPrototype.CalloutLinetypePrefix + BitConverter.DoubleToInt64Bits(dash).ToString(CultureInfo.InvariantCulture) + "_" + BitConverter.DoubleToInt64Bits(gap).ToString(CultureInfo.InvariantCulture);
            if (!linetypes.Has(name))
            {
                if (!linetypes.IsWriteEnabled) linetypes.UpgradeOpen();
                using var dashed = new LinetypeTableRecord { Name = name, AsciiDescription = GalbeTor.Cad.Commands.SectionViewPrototype.BuiltInCalloutLinetypeDescription, PatternLength = dash + gap, NumDashes = 2 };
                // The negative second length makes that element a gap of the given size.
                dashed.SetDashLengthAt(0, dash); dashed.SetDashLengthAt(1, -gap);
                linetypes.Add(dashed); transaction.AddNewlyCreatedDBObject(dashed, true);
            }
        }
        // A named linetype that the drawing lacks raises ArgumentException, with the name placed
        // between two localized strings.
        if (!linetypes.Has(name)) throw new ArgumentException(GalbeTor.UI.Localization.Strings.Get("Style004") + name + GalbeTor.UI.Localization.Strings.Get("Style005"));
        if (!polyline.IsWriteEnabled) polyline.UpgradeOpen();
        // Plinegen keeps the dash pattern continuous across vertices instead of restarting it on
        // each segment.
        polyline.LinetypeId = linetypes[name]; polyline.LinetypeScale = record.Style.LinetypeScale; polyline.Plinegen = true;
        // LineColor is read as "#RRGGBB" with the first character skipped; for example "#FF8000"
        // gives RGB 255, 128, 0.
        polyline.Color = AcadColor.FromRgb(Convert.ToByte(record.Style.LineColor[1..3], 16), Convert.ToByte(record.Style.LineColor[3..5], 16), Convert.ToByte(record.Style.LineColor[5..7], 16));
    }

    /// <summary>
    /// Every call adds a new block definition whose name carries a 32-digit hex GUID, so
    /// definitions are never shared or overwritten. The given entities are moved onto the Section
    /// layer.
    /// </summary>
    private static ObjectId Blocks(Database database, Transaction transaction, System.Collections.Generic.IEnumerable<Entity> entities, AnnotationFont font = null)
    {
        var table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForWrite);
        var record = new BlockTableRecord { Name = "GalbeTor.SectionCalloutPart" + Guid.NewGuid().ToString("N") };
        table.Add(record); transaction.AddNewlyCreatedDBObject(record, true);
        foreach (var source in entities)
        {
            // The color and text rotation are captured first because SetDatabaseDefaults resets
            // them.
            var color = source.Color; double? rotation = source is DBText source2 ? source2.Rotation : null;
            source.SetDatabaseDefaults(database); source.Layer = GalbeTor.Core.Drawing.DrawingLayers.Section; source.Color = color; record.AppendEntity(source); transaction.AddNewlyCreatedDBObject(source, true);
            // After the style and rotation are set, AdjustAlignment recomputes the centred text's
            // geometry for this database.
            if (source is DBText text) { text.TextStyleId = TextStyleHelper.GetOrCreateTextStyle(database, transaction, font ?? new AnnotationFont()); text.Rotation = rotation.Value; text.AdjustAlignment(database); }
        }
        return record.ObjectId;
    }
    /// <summary>
    /// Builds the same geometry as a stored callout but as standalone entities in drawing units
    /// that are not added to any database. An end whose placement is null gets no arrow and no
    /// label.
    /// </summary>
    internal static System.Collections.Generic.List<Entity> BuildCalloutEntities(Point2[] path, SectionCalloutOptions options, SectionCalloutStyle style, double unit, bool includeLabel = true)
    {
        var layout = SectionCalloutLayout.Create(path, options, style);
        var entities = new System.Collections.Generic.List<Entity>();
        var polyline = new Polyline { Color = AcadColor.FromRgb(Convert.ToByte(style.LineColor[1..3], 16), Convert.ToByte(style.LineColor[3..5], 16), Convert.ToByte(style.LineColor[5..7], 16)) };
        for (var index = 0; index < path.Length; index++) polyline.AddVertexAt(index, new(path[index].X / unit, path[index].Y / unit), 0, 0, 0);
        entities.Add(polyline);
        foreach (var end in new[] { layout.Start, layout.End })
        {
            if (end is null) continue;
            // The fourth corner repeats the third, so the solid fills a triangle from the tip to
            // the two base corners.
            entities.Add(new Solid(Point(end.Tip, ref unit), Point(end.BaseLeft, ref unit), Point(end.BaseRight, ref unit), Point(end.BaseRight, ref unit)) { Color = AcadColor.FromRgb(Convert.ToByte(style.ArrowColor[1..3], 16), Convert.ToByte(style.ArrowColor[3..5], 16), Convert.ToByte(style.ArrowColor[5..7], 16)) });
            if (includeLabel) entities.Add(Text(options.Label, Point(end.LabelPosition, ref unit), style.TextHeightMm / unit, end.TextAngle, style.TextColor));
        }
        return entities;
    }
    internal static System.Collections.Generic.List<Entity> BuildTitleEntities(SectionCalloutOptions options, SectionCalloutStyle style, double unit)
    {
        // The rule width is 0.7 text heights per character of the longer string, with a minimum of
        // 3 heights. For example, height 2.5 with the 11-character title "SECTION A-A" gives
        // max(3, 7.7) × 2.5 = 19.25.
        var height = style.TextHeightMm / unit; var width = Math.Max(3, Math.Max(options.Title.Length, options.ScaleText.Length) * 0.7) * height;
        var entities = new System.Collections.Generic.List<Entity>(3);
        // SetCount makes the three slots addressable, so the span writes them in place.
        CollectionsMarshal.SetCount(entities, 3); var span = CollectionsMarshal.AsSpan(entities);
        span[0] = new Line(new Point3d(-width / 2, 0, 0), new Point3d(width / 2, 0, 0)) { Color = AcadColor.FromRgb(Convert.ToByte(style.LineColor[1..3], 16), Convert.ToByte(style.LineColor[3..5], 16), Convert.ToByte(style.LineColor[5..7], 16)) };
        // The title sits above the rule and the scale text below it, both 0.75 text heights from
        // the centre line.
        span[1] = Text(options.Title, new Point3d(0, height * .75, 0), height, 0, style.TextColor);
        span[2] = Text(options.ScaleText, new Point3d(0, -height * .75, 0), height, 0, style.TextColor);
        return entities;
    }
    /// <summary>
    /// With centred justification the text is placed by AlignmentPoint, so Position and
    /// AlignmentPoint get the same point.
    /// </summary>
    private static DBText Text(string value, Point3d position, double height, double angle, string colorHex) => new()
    {
        TextString = value, Height = height, Rotation = angle, HorizontalMode = TextHorizontalMode.TextCenter,
        VerticalMode = TextVerticalMode.TextVerticalMid, Position = position, AlignmentPoint = position,
        Color = LayoutUnits.ToColor(colorHex)
    };

    private static bool SyncBlock(BlockReference part, Transaction transaction, string kind, Record record, SectionCalloutLayout layout)
    {
        var endPlacement = kind == Start ? layout.Start : kind == End ? layout.End : null;
        // The fingerprint covers everything that shapes the part's contents. Matching JSON means
        // the stored definition still fits the current options, style, unit and arrow placement.
        var fingerprint = JsonSerializer.Serialize(new { Version = 2, record.Options, record.Style, record.UnitMm, endPlacement });
        // Start and end parts sit on the first and last path vertex in drawing units; the label
        // keeps its current position, so a user's move is not undone.
        Point3d origin; { var endpoint = kind == Start ? layout.Path[0] : layout.Path[^1]; origin = kind == Label ? part.Position : new(endpoint.X / record.UnitMm, endpoint.Y / record.UnitMm, 0); }
        var current = Read<Part>(part, transaction, PartKey);
        // Nothing is rebuilt when the fingerprint matches and an end part is already within 1e-9
        // of its vertex; false tells the caller nothing changed.
        if (current?.Fingerprint == fingerprint && (kind == Label || part.Position.DistanceTo(origin) < 1e-9)) return false;
        System.Collections.Generic.List<Entity> entities = new();
        // This is the text height in drawing units, used for the end label.
        var scale = record.Style.TextHeightMm / record.UnitMm;
        if (kind == Label) entities = BuildTitleEntities(record.Options, record.Style, record.UnitMm);
        else if (endPlacement is not null) { entities.Add(new Solid(Point(endPlacement.Tip, ref record, origin), Point(endPlacement.BaseLeft, ref record, origin), Point(endPlacement.BaseRight, ref record, origin), Point(endPlacement.BaseRight, ref record, origin)) { Color = AcadColor.FromRgb(Convert.ToByte(record.Style.ArrowColor[1..3], 16), Convert.ToByte(record.Style.ArrowColor[3..5], 16), Convert.ToByte(record.Style.ArrowColor[5..7], 16)) }); entities.Add(Text(record.Options.Label, Point(endPlacement.LabelPosition, ref record, origin), scale, endPlacement.TextAngle, record.Style.TextColor)); }
        var definition = Blocks(part.Database, transaction, entities, record.Style.Font);
        if (!part.IsWriteEnabled) part.UpgradeOpen();
        part.BlockTableRecord = definition;
        // End parts are reset to an unrotated, unit-scale insertion at the vertex; the label keeps
        // its rotation and scale.
        if (kind != Label) { part.Position = origin; part.Rotation = 0; part.ScaleFactors = new(1); }
        Set(part, transaction, PartKey, new Part(kind, fingerprint));
        return true;
    }

    /// <summary>Synchronizes callouts with the live settings and returns the number of updated objects.</summary>
    internal static int RefreshCallouts(Database database, Transaction transaction, SectionCalloutStyle styleOverride = null)
    {
        var updated = 0;
        // Settings are loaded only when an override style is given; without one, stored records
        // are kept as they are and only their parts are resynced.
        var settings = styleOverride is null ? null : GalbeTorSettingsStore.Load();
        foreach (ObjectId layoutId in ((BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead)).Cast<ObjectId>().ToArray())
        {
            var layout = (BlockTableRecord)transaction.GetObject(layoutId, OpenMode.ForRead);
            if (!layout.IsLayout || layout.IsFromExternalReference) continue;
            // Placements are collected per layout, so a part is synced only against callouts in
            // the same layout block.
            var placements = new Dictionary<ObjectId, (Record Record, SectionCalloutLayout Layout)>();
            var parts = new System.Collections.Generic.List<BlockReference>();
            foreach (ObjectId entityId in layout)
            {
                if (entityId.IsErased || transaction.GetObject(entityId, OpenMode.ForRead) is not Entity entity) continue;
                // Parts are collected on any layer, and the locked-layer check is made later per
                // part.
                if (entity is BlockReference part) { if (!BeamOutlineHelper.GetLinkedId(entity, transaction, OwnerKey).IsNull) parts.Add(part); }
                // Polylines on locked layers are neither restyled nor given a placement, so their
                // parts are skipped too. A malformed record raises FormatException out of the
                // whole refresh.
                if (entity is not Polyline polyline || ReadCalloutRecord(polyline, transaction) is not Record record || ((LayerTableRecord)transaction.GetObject(entity.LayerId, OpenMode.ForRead)).IsLocked) continue;
                if (styleOverride is not null)
                {
                    var savedSettings = settings!;
                    // Paper-space layouts take the saved callout style from the drawing
                    // presentation; model space uses the override.
                    var style = LayoutUnits.IsPaperSpace(database, layoutId, transaction) ? savedSettings.DrawingPresentation.Callouts(savedSettings.SectionCallouts, true) : styleOverride;
                    var options = record.Options with { ScaleDenominator = savedSettings.DrawingPresentation.ScaleDenominator };
                    // The count rises once for each polyline whose style or options actually
                    // change.
                    if (record.Style != style || record.Options != options) { record = record with { Style = style, Options = options }; ApplyCalloutGeometry(polyline, transaction, record); updated++; }
                }
                // A callout whose current geometry no longer lays out gets no placement, so its
                // parts stay as they are.
                try { placements[entityId] = (record, SectionCalloutLayout.Create(GetScaledVertices(polyline, record.UnitMm), record.Options, record.Style)); } catch (ArgumentException) { }
            }
            foreach (var part in parts)
            {
                if (((LayerTableRecord)transaction.GetObject(part.LayerId, OpenMode.ForRead)).IsLocked) continue;
                var owner = BeamOutlineHelper.GetLinkedId(part, transaction, OwnerKey);
                if (!placements.TryGetValue(owner, out var placement)) continue;
                var partData = Read<Part>(part, transaction, PartKey);
                // Parts without part data are skipped; each part that SyncBlock really rebuilds
                // adds one more to the count.
                if (partData is not null && SyncBlock(part, transaction, partData.Kind, placement.Record, placement.Layout)) updated++;
            }
        }
        return updated;
    }
    /// <summary>
    /// Returns null when the entity has no extension dictionary or no entry under the key.
    /// Otherwise every string value in the xrecord is joined into one JSON text; non-string values
    /// add nothing.
    /// </summary>
    private static T Read<T>(Entity entity, Transaction transaction, string key) where T : class
    {
        if (entity.ExtensionDictionary.IsNull) return null;
        var dictionary = (DBDictionary)transaction.GetObject(entity.ExtensionDictionary, OpenMode.ForRead);
        if (!dictionary.Contains(key)) return null;
        var data = ((Xrecord)transaction.GetObject(dictionary.GetAt(key), OpenMode.ForRead)).Data;
        try { return JsonSerializer.Deserialize<T>(string.Concat(data?.AsArray().Select(value => value.Value as string ?? string.Empty) ?? System.Array.Empty<string>())); }
        finally { data?.Dispose(); }
    }
    private static void Set<T>(Entity entity, Transaction transaction, string key, T value)
    {
        // The entity is opened for write because creating an extension dictionary requires it.
        if (!entity.IsWriteEnabled) entity.UpgradeOpen();
        if (entity.ExtensionDictionary.IsNull) entity.CreateExtensionDictionary();
        var dictionary = (DBDictionary)transaction.GetObject(entity.ExtensionDictionary, OpenMode.ForWrite);
        Xrecord xrecord;
        if (dictionary.Contains(key)) xrecord = (Xrecord)transaction.GetObject(dictionary.GetAt(key), OpenMode.ForWrite);
        else { xrecord = new(); dictionary.SetAt(key, xrecord); transaction.AddNewlyCreatedDBObject(xrecord, true); }
        var json = JsonSerializer.Serialize(value);
        // The JSON is split into text values of at most 200 characters. For example, 450
        // characters give (450 + 199) / 200 = 3 chunks of 200, 200 and 50, which Read joins back
        // together.
        var chunks = Enumerable.Range(0, (json.Length + 199) / 200).Select(i => new TypedValue((int)DxfCode.Text, json.Substring(i * 200, Math.Min(200, json.Length - i * 200)))).ToArray();
        using var data = new ResultBuffer(chunks); xrecord.Data = data;
    }
    /// <summary>
    /// Converts millimetres to drawing units by dividing by the unit.
    /// </summary>
    private static Point3d Point(Point2 point, ref double scale) => new(point.X / scale, point.Y / scale, 0);
    /// <summary>
    /// Converts millimetres to drawing units and then subtracts the block's insertion origin,
    /// giving coordinates local to the part.
    /// </summary>
    private static Point3d Point(Point2 point, ref Record record, Point3d origin) => new(point.X / record.UnitMm - origin.X, point.Y / record.UnitMm - origin.Y, 0);
    /// <summary>
    /// UnitMm is millimetres per drawing unit and must be 1, 10 or 1000.
    /// </summary>
    internal sealed record Record(int Version, SectionCalloutOptions Options, SectionCalloutStyle Style, double UnitMm);
    /// <summary>
    /// Kind selects start, end or label handling in SyncBlock, and Fingerprint is the JSON compared
    /// there.
    /// </summary>
    private sealed record Part(string Kind, string Fingerprint);
}
