/*
 * Keeps reinforced-concrete cross-section views, placed as block references, in step with the bar
 * curves they were cut from. Each view stores a JSON Record in an Xrecord in its extension
 * dictionary, plus linked object ids for the host bar ("link"), the cut polyline and each bar,
 * under separate keys. PrepareCrossSection reads the cut's two nodes. It then either finds the
 * host and bars in the owner block through DiscoverPlacedBars or loads the stored ids, and
 * assembles the live options. RefreshCrossSections runs this for every view on every layout and
 * hashes the result together with the settings. When the hash differs from the stored Fingerprint,
 * it rebuilds the block definition through BuildCrossSectionDefinition, relinks the parts and
 * writes the links back. AppendSourceRow adds a new bar to any view that already shows a given
 * bar.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App.BeamOutlines;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
namespace App.BlockOverrules;
internal static class CrossSectionLinks
{
    /// <summary>
    /// Persisted form of a view. Read rejects any Version other than 1, a UnitMm outside 1, 10 or
    /// 1000, and more than 200 source ids. AppendSourceRow sets Fingerprint to "?", which never
    /// equals a hex hash, so the next refresh always rebuilds that view.
    /// </summary>
    internal sealed record Record(int Version, CrossSectionOptions Options, double UnitMm, string[] SourceIds, bool FollowCover, string Fingerprint = "");
    
    /// <summary>
    /// Output of DiscoverPlacedBars. BarIds and Bars are parallel arrays, SourceColors has one
    /// entry per bar, and StirrupColor comes from the host curve.
    /// </summary>
    internal sealed record Discovery(ObjectId LinkId, BarCurveDocument Link, ObjectId[] BarIds, BarCurveDocument[] Bars, CrossSectionPlacedBar[] Placements, CrossSectionSourceColor[] SourceColors, string StirrupColor);
    /// <summary>
    /// Dictionary key of the Xrecord that holds the serialized Record.
    /// </summary>
    private const string Key = "VELLAVIA_GALBETOR_CROSS_SECTION";
    private const string LinkKey = "VELLAVIA_GALBETOR_CROSS_LINK";
    private const string CutKey = "VELLAVIA_GALBETOR_CROSS_CUT";
    /// <summary>
    /// Prefix for per-bar linked ids; the index appended to it matches the bar's position in
    /// Record.SourceIds, so BarKey + i holds the object behind SourceIds[i].
    /// </summary>
    private const string BarKey = "VELLAVIA_GALBETOR_CROSS_BAR_";
    /// <summary>
    /// Returns null when the entity is not a block reference or has no record, and throws when a
    /// record exists but is unreadable or out of range.
    /// </summary>
    internal static Record? Read(Entity entity, Transaction tr)
    {
        if (entity is not BlockReference || entity.ExtensionDictionary.IsNull) return null;
        var d = (DBDictionary)tr.GetObject(entity.ExtensionDictionary, OpenMode.ForRead);
        if (!d.Contains(Key)) return null;
        using var b = ((Xrecord)tr.GetObject(d.GetAt(Key), OpenMode.ForRead)).Data;
        // Write splits the JSON into type-1 string values, so concatenating them in order restores
        // the text; a value that is not a string adds nothing.
        var r = JsonSerializer.Deserialize<Record>(string.Concat(b?.AsArray().Select(v => v.Value as string ?? "") ?? []))
            ?? throw new ArgumentException("Неизвестный формат сечения.");
        if (r.Version != 1 || r.UnitMm is not (1 or 10 or 1000) || r.SourceIds.Length > 200)
            throw new ArgumentException("Сечение должно быть пересоздано новым версионным форматом.");
        return r;
    }
    internal static void Write(BlockReference view, Transaction tr, Record record)
    {
        if (!view.IsWriteEnabled) view.UpgradeOpen();
        if (view.ExtensionDictionary.IsNull) view.CreateExtensionDictionary();
        var dict = (DBDictionary)tr.GetObject(view.ExtensionDictionary, OpenMode.ForWrite);
        var json = JsonSerializer.Serialize(record);
        // Splits the JSON into 1000-character string values. For example, 2500 characters give
        // (2500 + 999) / 1000 = 3 values of 1000, 1000 and 500 characters.
        var data = new ResultBuffer(Enumerable.Range(0, (json.Length + 999) / 1000).Select(i => new TypedValue(1, json.Substring(i * 1000, Math.Min(1000, json.Length - i * 1000)))).ToArray());
        try
        {
            // An existing Xrecord just gets new data; otherwise a new one is added to the
            // dictionary and registered with the transaction.
            if (dict.Contains(Key)) ((Xrecord)tr.GetObject(dict.GetAt(Key), OpenMode.ForWrite)).Data = data;
            else using (var x = new Xrecord { Data = data }) { dict.SetAt(Key, x); tr.AddNewlyCreatedDBObject(x, true); }
        }
        finally { data?.Dispose(); }
    }
    /// <summary>
    /// Finds the stirrup curve (host) crossing the cut start–end and the longitudinal bars that
    /// pass through it, along with their placed positions and colours. The unit filter keeps only
    /// curves drawn at the view's unit.
    /// </summary>
    internal static Discovery DiscoverPlacedBars(Database db, Transaction tr, ObjectId ownerId, Point2 start, Point2 end, double unit, ObjectId preferred = default)
    {
        var sources = new List<(ObjectId Id, BarCurveDocument Data)>();
        var btr = (BlockTableRecord)tr.GetObject(ownerId, OpenMode.ForRead);
        foreach (ObjectId id in btr)
        {
            if (id.IsErased || tr.GetObject(id, OpenMode.ForRead) is not Polyline curve || !BarCurveStorage.HasDocument(curve, tr)) continue;
            // A curve whose document cannot be read is traced and skipped, so one inconsistent
            // curve does not stop discovery.
            try { var record = BarCurveStorage.ReadDocument(curve, tr, false); if (record is not null && record.DrawingUnitMm == unit) sources.Add((id, record)); }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException or NotSupportedException)
            { Trace.WriteLine("Пропущена несогласованная кривая стержня " + id.Handle + ": " + ex.Message); }
        }
        var sec = sources.Where(s => RebarCrossSection.IntersectsZone(s.Data, start, end)).ToArray();
        if (sec.Length == 0) throw new ArgumentException("В WCS-зоне нет матрицы стержней.");
        // The preferred id only decides between several crossing hosts. With a single crossing
        // host it is used even when preferred is something else, and with several it must match
        // exactly one of them, or the call throws.
        var hosts = sec.Where(h => h.Id == preferred).ToArray();
        if (sec.Length > 1 && hosts.Length != 1)
            throw new ArgumentException("Укажите полку или ствол колонны, которой принадлежит выбранная матрица.");
        var host = hosts.Length == 1 ? hosts[0] : sec[0];
        PolylineConverter.ValidatePolyline((Polyline)tr.GetObject(host.Id, OpenMode.ForRead), host.Data);
        var placements = BarPlacements((Polyline)tr.GetObject(host.Id, OpenMode.ForRead), host.Data, btr, tr, sources);
        // Key tuples (upper-case mark, diameter, grade, element) of every source that has a
        // placement; a bar sharing such a key is taken even when its crossing lies outside the
        // host zone.
        var placedPositions = sources.Where(source => placements.Any(p => p.SourceId == source.Data.EntityId))
            .Select(source => (source.Data.Mark.ToUpperInvariant(), source.Data.DiameterMm, source.Data.SteelGrade, source.Data.ElementId)).ToHashSet();
        // A bar qualifies when it is longitudinal, belongs to the host's element (any element when
        // the host has none), and has a crossing that either matches a placed key or falls inside
        // the host zone.
        var barsOnly = sources.Where(s => s.Data.ReinforcementRole == ReinforcementRole.Longitudinal &&
            (host.Data.ElementId is null || s.Data.ElementId == host.Data.ElementId) &&
            RebarCrossSection.CrossingsAt(s.Data, start, end, true).Any(hit =>
                placedPositions.Contains((s.Data.Mark.ToUpperInvariant(), s.Data.DiameterMm, s.Data.SteelGrade, s.Data.ElementId)) ||
                RebarCrossSection.WithinZone(host.Data, hit.Point))).ToArray();
        if (barsOnly.Length == 0) throw new ArgumentException("В WCS-зоне нет матрицы стержней.");
        // Item1 holds the matched bar documents and Item2 the placements used in the section.
        var matched = RebarCrossSection.MatchPlacedPositions(barsOnly.Select(item => item.Data).ToArray(),
            sources.Select(item => item.Data).ToArray(), placements);
        // Maps each matched document back to its object by EntityId; First throws if a matched bar
        // is not among the sources.
        var bars = matched.Item1.Select(bar => sources.First(item => item.Data.EntityId == bar.EntityId)).ToArray();
        foreach (var bar in bars) PolylineConverter.ValidatePolyline((Polyline)tr.GetObject(bar.Id, OpenMode.ForRead), bar.Data);
        var colors = bars.Select(item => new CrossSectionSourceColor(item.Data.EntityId, GetStirrupColorHex((Entity)tr.GetObject(item.Id, OpenMode.ForRead), tr))).ToArray();
        return new Discovery(host.Id, host.Data, bars.Select(item => item.Id).ToArray(), bars.Select(item => item.Data).ToArray(), matched.Item2, colors,
            GetStirrupColorHex((Entity)tr.GetObject(host.Id, OpenMode.ForRead), tr));
    }
    /// <summary>
    /// ByLayer and ByBlock are both resolved to the entity's own layer colour, not to an inserting
    /// block. The output is "#RRGGBB", for example RGB 255,0,0 gives "#FF0000".
    /// </summary>
    internal static string GetStirrupColorHex(Entity entity, Transaction tr)
    {
        var c = entity.Color; if (c.ColorMethod is ColorMethod.ByLayer or ColorMethod.ByBlock) c = ((LayerTableRecord)tr.GetObject(entity.LayerId, OpenMode.ForRead)).Color;
        var v = c.ColorValue; return $"#{v.R:X2}{v.G:X2}{v.B:X2}";
    }
    /// <summary>
    /// Collects bar positions in the stirrup's local section frame (mm). The first source is
    /// bar-section block references in the owner block, and the second is circles built by
    /// SectionBarSynchronizer from the view.
    /// </summary>
    private static CrossSectionPlacedBar[] BarPlacements(Polyline view, BarCurveDocument stirrup, BlockTableRecord btr, Transaction tr,
        IReadOnlyList<(ObjectId Id, BarCurveDocument Data)> sources)
    {
        var shape = stirrup.StirrupShape!;
        Point2 origin = default;
        double rotation = 0;
        // Origin and rotation place the stirrup shape in the plan; without them points cannot be
        // mapped, so the call throws.
        if (!StirrupShapeFactory.TryPlacement(shape, stirrup.DiameterMm, BarEndHookEditor.Read(stirrup).Body,
            out origin, out rotation))
            throw new ArgumentException("Хомут не имеет согласованной ориентации СВК.");
        var c = Math.Cos(rotation); var s = Math.Sin(rotation);
        double unit = stirrup.DrawingUnitMm;
        // Converts a drawing point to mm, moves it to the stirrup origin and rotates it by minus
        // rotation. For example, unit 10, origin (0,0), rotation 0: (5,0) maps to (50,0).
        Point2 ToSectionPoint(Point3d point)
        {
            double x = point.X * unit - origin.X, y = point.Y * unit - origin.Y;
            return new Point2(x * c + y * s, -x * s + y * c);
        }
        var placements = new List<CrossSectionPlacedBar>();
        foreach (ObjectId id in btr)
        {
            if (id.IsErased || tr.GetObject(id, OpenMode.ForRead) is not BlockReference block) continue;
            var sourceId = BarSectionDrawing.ResolvePlacementId(block, tr);
            if (sourceId.IsNull || !sourceId.IsValid || sourceId.IsErased) continue;
            // A block matches a source either directly or through that source's distribution
            // object, so one block can feed several sources.
            var matching = sources.Where(item => item.Id == sourceId || DistributionTools.FindDistributionId((Entity)tr.GetObject(item.Id, OpenMode.ForRead), tr) == sourceId).ToArray();
            if (matching.Length == 0) continue;
            int index = 0;
            foreach (var p in BarSectionDrawing.CollectCircleCentres(block, tr))
            {
                var local = ToSectionPoint(p);
                // Keeps only centres inside the stirrup rectangle, with 0.01 mm slack; rejected
                // centres do not advance index, so keys number only kept centres.
                if (local.X < -0.01 || local.X > shape.WidthMm + .01 || local.Y < -0.01 || local.Y > shape.HeightMm + .01) continue;
                foreach (var source in matching)
                    placements.Add(new CrossSectionPlacedBar(source.Data.EntityId, local) { ColorHex = GetStirrupColorHex(block, tr), PlacementKey = $"{block.Handle}:{index}" });
                index++;
            }
        }
        // Circle centres are in mm, so dividing by unit before ToSectionPoint multiplies it back.
        // A circle is added only when no placement of the same source lies within 0.001 mm of it.
        foreach (var circle in SectionBarSynchronizer.BuildSectionCircles(view, tr, stirrup))
        {
            var local = ToSectionPoint(new Point3d(circle.CenterMm.X / unit, circle.CenterMm.Y / unit, 0));
            if (!placements.Any(p => p.SourceId == circle.SourceEntityId && p.CenterMm.DistanceTo(local) < .001))
                placements.Add(new CrossSectionPlacedBar(circle.SourceEntityId, local) { ColorHex = circle.ColorHex, PlacementKey = circle.PlacementKey });
        }
        return [.. placements];
    }
    /// <summary>
    /// Clearance is the larger of twice the arrow size or 1.5 text heights; for example, arrow 2.5
    /// and text 3.5 give max(5, 5.25) = 5.25.
    /// </summary>
    internal static double GetCalloutClearance()
    {
        var settings = GalbeTor.UI.Settings.GalbeTorSettingsStore.Load();
        var style = settings.DrawingPresentation.Callouts(settings.SectionCallouts, false);
        return Math.Max(style.ArrowSizeMm * 2, style.TextHeightMm * 1.5);
    }
    /// <summary>The link, bars, cut and options a cross-section view was built from, for editing it.</summary>
    internal static (BarCurveDocument Stirrup, BarCurveDocument[] Bars, Point2 Start, Point2 End, CrossSectionOptions Options, ObjectId LinkId, ObjectId[] BarIds) Load(BlockReference view, Transaction tr, Record r) =>
        PrepareCrossSection(view, tr, r);
    /// <summary>
    /// Gathers everything needed to build a view: the two cut nodes in mm, the host and bar
    /// documents, their ids and the options merged with live values. Throws ArgumentException when
    /// the cut, its record or a stored source is gone.
    /// </summary>
    internal static (BarCurveDocument Stirrup, BarCurveDocument[] Bars, Point2 Start, Point2 End, CrossSectionOptions Options, ObjectId LinkId, ObjectId[] BarIds) PrepareCrossSection(BlockReference view, Transaction tr, Record r)
    {
        var cut = BeamOutlineHelper.GetLinkedId(view, tr, CutKey);
        if (cut.IsNull || !cut.IsValid || cut.IsErased) throw new ArgumentException("Удалённый разрез нельзя обновить.");
        var curve = (Polyline)tr.GetObject(cut, OpenMode.ForRead);
        // Cut vertices are scaled to mm with the record's unit, and the cut must have exactly two
        // of them.
        var planNodes = SectionCalloutFactory.GetScaledVertices(curve, r.UnitMm);
        if (planNodes.Length != 2) throw new ArgumentException("Разрез должен содержать ровно два узла.");
        var callout = SectionCalloutFactory.ReadCalloutRecord(curve, tr)
            ?? throw new ArgumentException("Разрез не содержит типизированной записи.");
        // The stored link id doubles as the preferred host for discovery.
        ObjectId linkId = BeamOutlineHelper.GetLinkedId(view, tr, LinkKey);
        CrossSectionPlacedBar[]? placements = r.Options.Placements;
        CrossSectionSourceColor[]? sourceColors = r.Options.SourceColors;
        string stirrupColor = r.Options.StirrupColorHex;
        BarCurveDocument link;
        BarCurveDocument[] bars;
        ObjectId[] barIds;
        if (r.Options.AutoDiscover)
        {
            var discovered = DiscoverPlacedBars(view.Database, tr, view.OwnerId, planNodes[0], planNodes[1], r.UnitMm, linkId);
            linkId = discovered.LinkId; link = discovered.Link;
            barIds = discovered.BarIds; bars = discovered.Bars; placements = discovered.Placements;
            sourceColors = discovered.SourceColors; stirrupColor = discovered.StirrupColor;
        }
        else
        {
            link = LoadBarDocument(linkId);
            // Reads one linked id per stored source index; LoadBarDocument throws if any of them
            // is erased or unreadable.
            barIds = [.. Enumerable.Range(0, r.SourceIds.Length).Select(i => BeamOutlineHelper.GetLinkedId(view, tr, BarKey + i))];
            bars = [.. barIds.Select(LoadBarDocument)];
            sourceColors = [.. barIds.Select((id, i) => new CrossSectionSourceColor(bars[i].EntityId, GetStirrupColorHex((Entity)tr.GetObject(id, OpenMode.ForRead), tr)))];
            stirrupColor = GetStirrupColorHex((Entity)tr.GetObject(linkId, OpenMode.ForRead), tr);
        }
        if (r.Options.AutoDiscover)
        {
            // In discovery mode the cut may be moved to a balanced position around the host. When
            // either node shifts by more than 0.001 mm, the cut polyline is rewritten in drawing
            // units and the bars are discovered again at the new points. The link and stirrup
            // colour from the first discovery are kept.
            var balanced = RebarCrossSection.BalancedCut(link, planNodes[0], planNodes[1], GetCalloutClearance());
            if (planNodes[0].DistanceTo(balanced.Item1) > .001 || planNodes[1].DistanceTo(balanced.Item2) > .001)
            {
                planNodes = [balanced.Item1, balanced.Item2];
                if (!curve.IsWriteEnabled) curve.UpgradeOpen();
                for (int i = 0; i < 2; i++) curve.SetPointAt(i, new Point2d(planNodes[i].X / r.UnitMm, planNodes[i].Y / r.UnitMm));
                var updated = DiscoverPlacedBars(view.Database, tr, view.OwnerId, planNodes[0], planNodes[1], r.UnitMm, linkId);
                barIds = updated.BarIds; bars = updated.Bars; placements = updated.Placements;
                sourceColors = updated.SourceColors;
                SectionCalloutFactory.RefreshCallouts(view.Database, tr, null);
            }
        }
        // Sheet scale always comes from current settings, not from the stored options.
        int scale = GalbeTor.UI.Settings.GalbeTorSettingsStore.Load().DrawingPresentation.ScaleDenominator;
        // Label is taken from the cut's callout, and cover from the host's nominal cover when it
        // has one.
        var options = r.Options with
        {
            StirrupColorHex = stirrupColor, SourceColors = sourceColors, Placements = placements, SheetScale = scale,
            Label = callout.Options.Label, CoverMm = link.NominalCoverMm ?? r.Options.CoverMm,
            Rows = bars.Select((bar, i) => new CrossSectionRow(bar.EntityId, ResolveRowText(i))).ToArray()
        };
        return (link, bars, planNodes[0], planNodes[1], options, linkId, barIds);
        BarCurveDocument LoadBarDocument(ObjectId id)
        {
            if (id.IsNull || !id.IsValid || id.IsErased) throw new ArgumentException("Источник сечения удалён.");
            return BarCurveStorage.ReadDocument((Entity)tr.GetObject(id, OpenMode.ForRead), tr, true)
                ?? throw new ArgumentException("Не найден фактический линк сечения.");
        }
        // Looks up the stored index whose linked id is this bar, so rows saved under an older
        // source id still match. A missing row, or a stored "?", comes back as an empty string.
        string ResolveRowText(int i)
        {
            int sourceIndex = Enumerable.Range(0, r.SourceIds.Length)
                .FirstOrDefault(j => BeamOutlineHelper.GetLinkedId(view, tr, BarKey + j) == barIds[i], -1);
            string oldId = sourceIndex >= 0 ? r.SourceIds[sourceIndex] : bars[i].EntityId;
            string? value = r.Options.Rows.FirstOrDefault(x => x.SourceId == oldId)?.Row;
            if (value is null) value = r.Options.AutoDiscover ? "" : "?";
            return value == "?" ? "" : value;
        }
    }
    /// <summary>
    /// The reference is placed at the origin and is not appended to any space here.
    /// </summary>
    internal static BlockReference CreateCrossSectionBlock(Database db, Transaction tr, CrossSectionResult? result, CrossSectionOptions opts, double unit)
    {
        var definitionId = BuildCrossSectionDefinition(db, tr, result, opts, unit);
        var reference = new BlockReference(Point3d.Origin, definitionId);
        reference.SetDatabaseDefaults(db);
        return reference;
    }
    /// <summary>
    /// Bar ids are stored under BarKey + i in array order, matching SourceIds in the written
    /// record.
    /// </summary>
    internal static void StoreLinkReferences(BlockReference view, Transaction tr, ObjectId linkId, ObjectId cutId, ObjectId[] barIds, Record record)
    {
        Write(view, tr, record);
        BeamOutlineHelper.SetLinkedId(view, tr, LinkKey, linkId);
        BeamOutlineHelper.SetLinkedId(view, tr, CutKey, cutId);
        for (int i = 0; i < barIds.Length; i++)
        {
            BeamOutlineHelper.SetLinkedId(view, tr, BarKey + i, barIds[i]);
        }
    }
    /// <summary>
    /// Creates a uniquely named, non-explodable definition. When parts is given, entities added
    /// under a partKey are cloned into it rather than appended. Entities added while partKey is
    /// still null (concrete, stirrup, bars) go into the definition and are turned into REVERSE
    /// parts at the end.
    /// </summary>
    internal static ObjectId BuildCrossSectionDefinition(Database db, Transaction tr, CrossSectionResult? result, CrossSectionOptions opts, double unit, string? error = null, List<(string Key, Entity Entity)>? parts = null)
    {
        using var def = new BlockTableRecord
        {
            Name = "VELLAVIA_GALBETOR_REBAR_CROSS_SECTION_" + Guid.NewGuid().ToString("N"), Explodable = false
        };
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
        bt.Add(def); tr.AddNewlyCreatedDBObject(def, true);
        var settings = GalbeTor.UI.Settings.GalbeTorSettingsStore.Load();
        // factor converts the sheet/detail scale; size is the model text height divided by it.
        double factor = new DetailScalePlan { SheetScale = opts.SheetScale, DetailScale = opts.DetailScale }.Factor;
        double size = settings.DrawingPresentation.ModelSize(settings.Dimensions.TextHeightPaperMm, false) / factor;
        // Width falls back to 300 mm only when there is no result, as in the error drawing.
        double width = result?.Stirrup.StirrupShape?.WidthMm ?? 300;
        // Mirrors X about the stirrup width in a reversed view, then scales mm to drawing units.
        // For example, width 300, X 50, reversed gives 250; with factor 2 and unit 10 that is 50.
        Point3d ToModelPoint(Point2 p) => new((opts.ReverseView ? width - p.X : p.X) * factor / unit, p.Y * factor / unit, 0);
        // Same scaling without mirroring; used for labels and titles that stay on fixed sides.
        Point3d ToPoint3d(double x, double y) => new(x * factor / unit, y * factor / unit, 0);
        string? partKey = null;
        void AddEntity(Entity e, short color)
        {
            e.SetDatabaseDefaults(db); e.Layer = BarCurveDocument.LayerName; e.ColorIndex = color;
            if (parts is not null && partKey is not null) parts.Add((partKey, (Entity)e.Clone()));
            else { def.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); }
        }
        void AddText(string text, Point2 p, short color = 7)
        {
            using var t = new DBText { TextString = text, Position = ToModelPoint(p), Height = size * factor / unit, TextStyleId = TextStyleHelper.GetOrCreateTextStyle(db, tr, settings.Dimensions.Font) };
            AddEntity(t, color); t.TextStyleId = TextStyleHelper.GetOrCreateTextStyle(db, tr, settings.Dimensions.Font); t.AdjustAlignment(db);
        }
        // Without a result, the definition only holds two red texts: the label line and the error,
        // placed two text sizes lower.
        if (result is null)
        {
            AddText($"{opts.Label} · сечение ЖБ", new Point2(0, 0), 1); AddText(error ?? "Нет валидного разреза", new Point2(0, -size * 2), 1); return def.ObjectId;
        }
        using (var line = new Polyline())
        {
            foreach (var p in result.Concrete)
            {
                var m = ToModelPoint(p); line.AddVertexAt(line.NumberOfVertices, new Point2d(m.X, m.Y), 0, 0, 0);
            }
            line.Closed = true; AddEntity(line, 8);
        }
        // Copies the stirrup with unit 1 so the polyline is built in mm, then mirrors it about x =
        // width/2 when reversed and scales it like every other point.
        var hook = result.Stirrup with { };
        hook.DrawingUnitMm = 1;
        using (var outer = PolylineConverter.CreatePolyline(hook))
        {
            if (opts.ReverseView)
                outer.TransformBy(Matrix3d.Mirroring(new Line3d(new Point3d(width / 2, 0, 0), new Point3d(width / 2, 1, 0))));
            outer.TransformBy(Matrix3d.Scaling(factor / unit, Point3d.Origin)); AddEntity(outer, 4);
            outer.ConstantWidth = settings.DisplayWidth(BarCurveDocument.Color, unit); outer.LineWeight = LineWeight.LineWeight000; outer.Color = LayoutUnits.ToColor(opts.StirrupColorHex ?? settings.ColorFor(BarCurveDocument.Color) ?? StirrupShapeSvg.ObjectColor);
        }
        // Each bar is a circle plus a solid hatch. The hatch loop is four quarter arcs through the
        // circle's extreme points, each with bulge tan(π/8) ≈ 0.414, the bulge of a 90° arc.
        foreach (var bar in result.Bars)
        {
            using var c = new Circle(ToModelPoint(bar.CenterMm), Vector3d.ZAxis, bar.DiameterMm * factor / (2 * unit)); AddEntity(c, 7);
            // Colour order: the placement's own colour, then the source's colour from the options,
            // then the settings colour, then a fixed dark grey.
            c.Color = LayoutUnits.ToColor(bar.ColorHex ?? opts.SourceColors.FirstOrDefault(item => item.SourceId == bar.SourceEntityId)?.ColorHex ?? settings.ColorFor("ArmorIp") ?? "#111827");
            using var fill = new Hatch(); AddEntity(fill, 7); fill.Color = c.Color; fill.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
            double cx = c.Center.X, cy = c.Center.Y, cr = c.Radius;
            double half = Math.Tan(Math.PI / 8);
            fill.AppendLoop(HatchLoopTypes.External,
                new Point2dCollection([
                    new(cx + cr, cy),
                    new(cx, cy + cr),
                    new(cx - cr, cy),
                    new(cx, cy - cr),
                    new(cx + cr, cy)]),
                new DoubleCollection([half, half, half, half, 0]));
            fill.EvaluateHatch(true);
        }
        var markStyle = settings.DrawingPresentation.Marks(settings.SectionMarks, true, false) with { AnchorSymbol = OverallDimensionStyle.AnchorNone };
        // Mark text height in section units; ToPoint3d multiplies by factor again.
        double textHeight = markStyle.TextHeightMm / factor;
        double h = result.Stirrup.StirrupShape!.HeightMm;
        int sideUp = 0, sideDown = 0, sideMiddle = 0;
        // Groups bars by source and labels the highest first. Groups averaging in the top quarter
        // get labels stacked upward on the right, the bottom quarter gets labels downward on the
        // left, and the rest go down the right side. Each step is 4 text heights. For example,
        // with h = 500 an average of 400 ≥ 375 is top.
        foreach (var group in result.Bars.GroupBy(b => b.SourceEntityId).OrderByDescending(g => g.Average(b => b.CenterMm.Y)))
        {
            var groupBars = group.ToArray();
            double average = groupBars.Average(b => b.CenterMm.Y);
            Point3d label; int direction;
            if (average >= h * .75)
            {
                label = ToPoint3d(width + opts.CoverMm, h + opts.CoverMm + textHeight * (2 + 4 * sideUp++)); direction = -1;
            }
            else if (average <= h * .25)
            {
                label = ToPoint3d(-opts.CoverMm - 2 * textHeight, -opts.CoverMm - textHeight * (5 + 4 * sideDown++)); direction = -1;
            }
            else
            {
                label = ToPoint3d(width + opts.CoverMm + 3 * textHeight, h * .5 - 4 * textHeight * sideMiddle++); direction = 1;
            }
            var first = groupBars[0];
            // The label uses the group size as quantity and drops distributions, so the mark shows
            // only the bars seen in the section.
            var barForLabel = result.Stirrup with { Mark = first.Mark, DiameterMm = first.DiameterMm, DrawingUnitMm = unit, Quantity = groupBars.Length, Distribution = null, BarDistribution = null };
            partKey = "BAR:" + group.Key;
            AddEntities(MarkPlacement.BuildKneeEntities(barForLabel, [.. groupBars.Select(b => ToModelPoint(b.CenterMm))], label, markStyle, label + new Vector3d(direction, 0, 0)));
        }
        var stirrupMark = result.Stirrup with { DrawingUnitMm = unit, Quantity = 1, Distribution = null, BarDistribution = null };
        // The stirrup label sits below the last middle-side label, and its leader starts at the
        // stirrup's right side at 30% of its height.
        Point3d stirrupLabel = ToPoint3d(width + opts.CoverMm + 3 * textHeight, -opts.CoverMm - 4 * textHeight * (sideMiddle + 1));
        partKey = "{CB05E0E7-944E-4C41-9D08-775DCA145CF5}";
        AddEntities(MarkPlacement.BuildSimpleEntities(stirrupMark, ToModelPoint(new Point2(width, h * .3)), stirrupLabel, markStyle, stirrupLabel + Vector3d.XAxis));
        double cover = opts.CoverMm;
        double builtHeight = result.Stirrup.StirrupShape!.HeightMm;
        partKey = "LABEL:OVERALL_WIDTH";
        // Overall dimensions include the cover on both sides, and their text is given in drawing
        // units. For example, width 300, cover 25 and unit 10 give "35".
        AddDimension(new(-cover, -cover), new(width + cover, -cover), new(width / 2, -cover - 3 * size), 0, ((width + 2 * cover) / unit).ToString("0.##", CultureInfo.InvariantCulture));
        partKey = "LABEL:OVERALL_HEIGHT";
        AddDimension(new(-cover, -cover), new(-cover, builtHeight + cover), new(-cover - 3 * size, builtHeight / 2), Math.PI / 2, ((builtHeight + 2 * cover) / unit).ToString("0.##", CultureInfo.InvariantCulture));
        partKey = "LABEL:TITLE";
        var calloutOptions = new SectionCalloutOptions { Label = opts.Label, ScaleDenominator = opts.DetailScale };
        var dimensionStyle = settings.DrawingPresentation.Callouts(settings.SectionCallouts, false);
        // The title is placed above the top-side labels, so it moves up as more top groups are
        // added.
        Point3d titleBlock = ToPoint3d(width / 2, builtHeight + cover + textHeight * (7 + 4 * sideUp));
        var titles = SectionCalloutFactory.BuildTitleEntities(calloutOptions, dimensionStyle, unit);
        foreach (var title in titles) title.TransformBy(Matrix3d.Displacement(titleBlock - Point3d.Origin));
        AddEntities(titles);
        // In parts mode the definition now holds only the directly added entities, in order:
        // concrete 0, stirrup 1, then for bar i its circle 2 + 2i and hatch 3 + 2i. They are
        // cloned as REVERSE parts, and RefreshCrossSections relies on these indices. The originals
        // are then erased, hatches first.
        if (parts is not null)
        {
            int reverseIndex = 0;
            var plans = def.Cast<ObjectId>().Select(GetEntityForWrite).ToArray();
            foreach (var plan in plans) parts.Add(("REVERSE:" + reverseIndex++, (Entity)plan.Clone()));
            foreach (var hatch in plans.OfType<Hatch>()) hatch.Erase();
            foreach (var entity in plans.Where(entity => entity is not Hatch)) entity.Erase();
        }
        return def.ObjectId;
        Entity GetEntityForWrite(ObjectId id) => (Entity)tr.GetObject(id, OpenMode.ForWrite);
        void AddDimension(Point2 a, Point2 b, Point2 p, double angle, string value)
        {
            // Uses the database's current dimension style, with the given text overriding the
            // measured value.
            using var d = new RotatedDimension(angle, ToModelPoint(a), ToModelPoint(b), ToModelPoint(p), value, db.Dimstyle);
            AddEntity(d, 7);
        }
        // SetDatabaseDefaults would reset colour and text rotation, so both are saved and
        // restored. Title texts get the callout font and all other texts the mark font. In parts
        // mode each entity becomes partKey:index.
        void AddEntities(IEnumerable<Entity> entities)
        {
            int index = 0;
            foreach (var entity in entities)
            {
                using (entity)
                {
                    var color = entity.Color;
                    double rotation = entity is DBText text ? text.Rotation : 0;
                    entity.SetDatabaseDefaults(db); entity.Layer = BarCurveDocument.LayerName; entity.Color = color;
                    if (entity is DBText styled)
                    {
                        styled.Rotation = rotation;
                        styled.TextStyleId = TextStyleHelper.GetOrCreateTextStyle(db, tr, partKey == "LABEL:TITLE" ? settings.SectionCallouts.Font : markStyle.Font);
                    }
                    if (parts is not null)
                    {
                        parts.Add((partKey + ":" + index++, (Entity)entity.Clone()));
                        continue;
                    }
                    def.AppendEntity(entity); tr.AddNewlyCreatedDBObject(entity, true);
                    if (entity is DBText placed) placed.AdjustAlignment(db);
                }
            }
        }
    }
    /// <summary>
    /// Finds every view on a layout that links existingBarId and appends newBarId under the next
    /// bar index. The new row copies the existing bar's row text, or "?" when it has none. Only the
    /// first matching index per view is used, and a view on a locked layer aborts the whole call.
    /// </summary>
    internal static void AppendSourceRow(Database db, Transaction tr, ObjectId existingBarId, ObjectId newBarId, string newSourceId)
    {
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var views = new List<(BlockReference View, Record Data)>();
        foreach (ObjectId btrId in bt)
        {
            var btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
            if (!btr.IsLayout || btr.IsFromExternalReference) continue;
            foreach (ObjectId entityId in btr)
            {
                if (entityId.IsErased || tr.GetObject(entityId, OpenMode.ForRead) is not BlockReference block) continue;
                var source = Read(block, tr);
                if (source is not null) views.Add((block, source));
            }
        }
        foreach (var (view, data) in views)
        {
            for (int i = 0; i < data.SourceIds.Length; i++)
            {
                if (BeamOutlineHelper.GetLinkedId(view, tr, BarKey + i) != existingBarId) continue;
                if (((LayerTableRecord)tr.GetObject(view.LayerId, OpenMode.ForRead)).IsLocked)
                    throw new ArgumentException("Слой сечения заблокирован.");
                string row = data.Options.Rows.FirstOrDefault(r => r.SourceId == data.SourceIds[i])?.Row ?? "?";
                BeamOutlineHelper.SetLinkedId(view, tr, BarKey + data.SourceIds.Length, newBarId);
                // Fingerprint "?" makes the next refresh rebuild this view.
                Write(view, tr, data with
                {
                    SourceIds = [.. data.SourceIds, newSourceId],
                    Options = data.Options with
                    {
                        Rows = [.. data.Options.Rows,
                            new CrossSectionRow(newSourceId, row)]
                    },
                    Fingerprint = "?"
                });
                break;
            }
        }
    }
    /// <summary>
    /// Returns how many views were rebuilt, plus whatever SyncBlockTransforms reports for unchanged
    /// ones.
    /// </summary>
    internal static int RefreshCrossSections(Database db, Transaction tr)
    {
        int count = 0;
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var views = new List<(BlockReference View, Record Data)>();
        // Views are collected first and modified afterwards, so block records are not changed
        // while they are being enumerated.
        foreach (ObjectId id in bt)
        {
            var btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
            if (!btr.IsLayout || btr.IsFromExternalReference) continue;
            foreach (ObjectId b in btr)
            {
                if (b.IsErased || tr.GetObject(b, OpenMode.ForRead) is not BlockReference block) continue;
                var source = Read(block, tr);
                if (source is not null) views.Add((block, source));
            }
        }
        foreach (var (view, data) in views)
        {
            // Views on locked layers are left untouched.
            if (((LayerTableRecord)tr.GetObject(view.LayerId, OpenMode.ForRead)).IsLocked) continue;
            CrossSectionResult? result = null;
            var options = data.Options; string? error = null;
            ObjectId linkId = ObjectId.Null;
            ObjectId[] barIds = [];
            Record source = data;
            string json;
            try
            {
                var (link, bars, start, end, liveOptions, liveLinkId, liveBarIds) = PrepareCrossSection(view, tr, data);
                options = liveOptions; linkId = liveLinkId; barIds = liveBarIds;
                // The refreshed record lists the bars actually used, which may differ from the
                // stored ones after discovery.
                source = data with { Options = options, SourceIds = [.. bars.Select(b => b.EntityId)] };
                result = RebarCrossSection.Build(link, bars, start, end, options);
                // The hash input includes the result, the options and several settings groups, so
                // a change to any of them triggers a rebuild. The constant Version is part of the
                // hashed text.
                json = JsonSerializer.Serialize(new { Version = 7, result, options,
                    GalbeTor.UI.Settings.GalbeTorSettingsStore.Load().Dimensions,
                    GalbeTor.UI.Settings.GalbeTorSettingsStore.Load().SectionMarks,
                    GalbeTor.UI.Settings.GalbeTorSettingsStore.Load().DrawingPresentation,
                    GalbeTor.UI.Settings.GalbeTorSettingsStore.Load().SectionCallouts,
                    GalbeTor.UI.Settings.GalbeTorSettingsStore.Load().ReinforcementWidths,
                    GalbeTor.UI.Settings.GalbeTorSettingsStore.Load().LineweightHundredthsMm });
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                // An error becomes a fixed hash input, so the same failure is not rebuilt again on
                // every refresh.
                error = ex.Message;
                json = "ERROR:" + error;
            }
            string fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
            // An unchanged hash only syncs block transforms and skips the rebuild.
            if (data.Fingerprint == fingerprint) { count += BlockPartSynchronizer.SyncBlockTransforms(view, tr); continue; }
            var parts = new List<(string, Entity)>();
            view.UpgradeOpen(); view.BlockTableRecord = BuildCrossSectionDefinition(db, tr, result, options, data.UnitMm, error, parts);
            BlockPartSynchronizer.UpdateParts(view, tr, parts);
            if (result is not null)
            {
                // Maps part keys to sources: SCHEDULE to the host, and the circle and hatch of bar
                // i (REVERSE 2 + 2i and 3 + 2i) to that bar's id, following the order
                // BuildCrossSectionDefinition produces.
                var partIds = new Dictionary<string, ObjectId> { ["SCHEDULE"] = linkId };
                for (int i = 0; i < result.Bars.Count; i++)
                {
                    int index = Array.IndexOf(source.SourceIds, result.Bars[i].SourceEntityId);
                    if (index < 0) continue;
                    partIds["REVERSE:" + (2 + 2 * i)] = barIds[index];
                    partIds["REVERSE:" + (3 + 2 * i)] = barIds[index];
                }
                BlockPartSynchronizer.RelinkParts(view, tr, partIds);
            }
            SectionCalloutFactory.RemoveCalloutParts(BeamOutlineHelper.GetLinkedId(view, tr, CutKey), tr);
            // On success the links and refreshed record are stored; on error only the fingerprint
            // is written onto the old record, so the previous links stay.
            if (result is not null) StoreLinkReferences(view, tr, linkId, BeamOutlineHelper.GetLinkedId(view, tr, CutKey), barIds, source with { Fingerprint = fingerprint });
            else Write(view, tr, data with { Fingerprint = fingerprint });
            view.RecordGraphicsModified(true); count++;
        }
        return count;
    }
}
