/*
 * Creates, stores and rebuilds rebar mark annotations as block references linked to rebar
 * polylines. Each insert or rebuild fills a new block definition with leader lines, anchor
 * symbols, an optional circle and text from BuildUsingLayout or BuildDistributionGeometry. The
 * placement is saved as JSON in an Xrecord in the reference's extension dictionary, and links to
 * the source bar, target and member bars are saved through BeamOutlineHelper. RefreshMarks
 * compares a fingerprint of the bar document, style and layout with the saved one to decide
 * whether a mark needs a new definition. Grip edits are held as XData under PendingKey:
 * DrawMarkOverlay previews them, and TryUpdateMark applies them and clears the XData.
 */
using App.BlockOverrules;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
using GalbeTor.UI.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace App.BeamOutlines;

/// <summary>
/// Has no mutable fields; all state lives in the drawing, as extension-dictionary records, linked
/// ids and XData on each mark reference.
/// </summary>
internal static class MarkPlacement
{
    /// <summary>
    /// Link key for the rebar polyline whose document supplies the mark text, diameter and count;
    /// every mark-handling method below returns early or throws when this link cannot be resolved
    /// to a Polyline.
    /// </summary>
    internal const string OwnerKey = "PNZ_GALBETOR_MARK_SOURCE";
    /// <summary>
    /// Link key for the entity the leader attaches to. It may be the source polyline itself or a
    /// detail-section block reference, and it is resolved back to a curve by CloneNearestCurve.
    /// </summary>
    private const string TargetKey = "PNZ_GALBETOR_MARK_TARGET";
    /// <summary>
    /// Serves both as the registered application name and as the XData application under which a
    /// pending grip edit (grip index and offset) is kept until TryUpdateMark applies it.
    /// </summary>
    private const string PendingKey = "PNZ_GALBETOR_MARK_GRIP";
    /// <summary>
    /// Name of the extension-dictionary entry whose Xrecord holds the SavedLayout JSON, written by
    /// WriteLayout and read by Layout.
    /// </summary>
    private const string LayoutKey = "PNZ_GALBETOR_MARK_LAYOUT";
    /// <summary>
    /// Followed by a zero-based index, one link per member bar, for sectioned marks (up to
    /// SectionMembers) and multi-source marks (up to MultiSources).
    /// </summary>
    private const string MultiSourcePrefix = "PNZ_GALBETOR_MULTIMARK_SOURCE_";

    /// <summary>
    /// Places a plain leader mark at position, anchored at knee or at the point of the source
    /// polyline closest to position. Offsets are stored relative to position, which becomes the
    /// block origin. For example, position (100,50) and attachment (80,50) give AnchorX -20,
    /// AnchorY 0. A direction point, if given, is likewise stored as an offset; a null direction
    /// leaves DirectionX/Y null so the layout engine picks the text side.
    /// </summary>
    internal static BlockReference InsertMarkForCurve(BlockTableRecord attachment, Transaction tr, ObjectId sourceId, BarCurveDocument document, Point3d position, Point3d? knee = null, BarMarkStyle? style = null, Point3d? direction = null, ObjectId? target = null)
    {
        // Without a given style, the distributed-bar style is chosen whenever the document carries
        // either kind of distribution.
        style ??= LayoutUnits.GetBarMarkStyle(GalbeTorSettingsStore.Load(), attachment.Database, attachment.ObjectId, false, tr, document.Distribution is not null || document.BarDistribution is not null);
        EnsureRegApp(attachment.Database, tr);
        var source = (Polyline)tr.GetObject(sourceId, OpenMode.ForRead);
        var attachment2D = knee ?? source.GetClosestPointTo(position, false);
        // The fingerprint here is the document fingerprint alone, which equals what
        // SavedFingerprint gives for a layout with no section members and no distribution bracket.
        var layout = new SavedLayout(2, attachment2D.X - position.X, attachment2D.Y - position.Y, DocumentFingerprint(document, style)) { DirectionX = direction?.X - position.X, DirectionY = direction?.Y - position.Y };
        var block = CreateMarkBlockDefinition(attachment.Database, tr);
        WriteBarMarkBlock(block, tr, document, layout, style);
        var reference = new BlockReference(position, block.ObjectId);
        reference.SetDatabaseDefaults(attachment.Database);
        // The attachment record may arrive open for read, and appending needs it open for write.
        if (!attachment.IsWriteEnabled) attachment.UpgradeOpen();
        attachment.AppendEntity(reference);
        tr.AddNewlyCreatedDBObject(reference, true);
        BeamOutlineHelper.SetLinkedId(reference, tr, OwnerKey, sourceId);
        // With no explicit target the leader attaches to the source polyline itself.
        BeamOutlineHelper.SetLinkedId(reference, tr, TargetKey, target ?? sourceId);
        // When the target is a block carrying a detail scale record, the attachment point is also
        // kept in that block's local frame divided by its plan factor. For example, local
        // (200,100) with factor 2 stores DetailAnchor (100,50). RefreshMarks multiplies back by
        // the factor and applies the section's transform, so the anchor follows the section when
        // it moves.
        if (target is { } resolvedTarget && tr.GetObject(resolvedTarget, OpenMode.ForRead) is BlockReference section && DetailScaleHelper.HasScaleRecord(section, tr))
        {
            var sectionLocal = attachment2D.TransformBy(section.BlockTransform.Inverse());
            var factor = DetailScaleHelper.ReadScaleRecord(section, tr)!.Plan.Factor;
            layout = layout with { DetailAnchor = new Point2(sectionLocal.X / factor, sectionLocal.Y / factor) };
        }
        // The flag is set when the target entity (the source when no target is given) has a link
        // id in BlockPartSynchronizer. Later WithCrossSectionPouch calls then draw the mark with
        // quantity 1 and no distribution.
        layout = layout with { CrossSectionTarget = !BlockPartSynchronizer.GetLinkId((Entity)tr.GetObject(target ?? sourceId, OpenMode.ForRead), tr).IsNull };
        // Written last so the Xrecord holds every with-update made above.
        WriteLayout(reference, tr, layout);
        return reference;
    }

    /// <summary>
    /// Gathers world points for the bars in anchors whose placement id resolves to targetId, after
    /// removing duplicate ids and skipping invalid or erased ones. A circle contributes its centre.
    /// A bar-section block contributes one point per bar along its local X axis, or its insertion
    /// point when it has no array. Other entity types are ignored, and the result is empty when
    /// nothing matches.
    /// </summary>
    internal static Point3d[] CollectAnchorPoints(Transaction tr, IEnumerable<ObjectId> anchors, ObjectId targetId)
    {
        var points = new List<Point3d>();
        foreach (var id in anchors.Distinct())
        {
            if (!id.IsValid || id.IsErased) continue;
            if (tr.GetObject(id, OpenMode.ForRead) is Circle circle && BarSectionDrawing.ResolvePlacementId(circle, tr) == targetId)
                points.Add(circle.Center);
            else if (tr.GetObject(id, OpenMode.ForRead) is BlockReference reference && BarSectionDrawing.ResolvePlacementId(reference, tr) == targetId)
            {
                var array = BarSectionDrawing.ReadBarSectionArray(reference, tr);
                if (array is null) points.Add(reference.Position);
                else
                {
                    // A cast is used here, so targetId must be a Polyline whenever a matching
                    // block carries a bar-section array.
                    var target = BarCurveStorage.ReadDocument((Polyline)tr.GetObject(targetId, OpenMode.ForRead), tr, false);
                    // The array's own unit wins and the target document's unit is only the
                    // fallback. For example, FirstOffsetMm 50, SpacingMm 150, Count 3 and unit 10
                    // give local x 5, 20 and 35 before the block transform.
                    var unit = array.PlacementUnitMm ?? target.DrawingUnitMm;
                    for (int i = 0; i < array.Count; i++)
                        points.Add(new Point3d((array.FirstOffsetMm + i * array.SpacingMm) / unit, 0, 0).TransformBy(reference.BlockTransform));
                }
            }
        }
        return points.ToArray();
    }

    /// <summary>
    /// Adjusts the document so the mark text counts cross-section members rather than distributed
    /// bars. With section members, the quantity becomes the number of section anchors (4 anchors
    /// give Quantity 4), distributions are dropped and the drawing unit becomes SectionUnitMm.
    /// Without section members, only a cross-section target changes anything, forcing quantity 1
    /// and no distribution.
    /// </summary>
    private static BarCurveDocument WithCrossSectionPouch(BarCurveDocument document, SavedLayout layout)
    {
        if (layout.SectionMembers <= 0)
            return layout.CrossSectionTarget
                ? document with { Quantity = 1, Distribution = null, BarDistribution = null }
                : document;
        // The null-forgiving access relies on Layout having rejected any record with
        // SectionMembers > 0 and missing or empty anchors.
        return document with { Quantity = layout.SectionAnchors!.Length, Distribution = null, BarDistribution = null, DrawingUnitMm = layout.SectionUnitMm };
    }

    /// <summary>
    /// Chooses the style the same way the mark was drawn. The section style is used when there are
    /// section members. The distributed style is used only when the mark is not a cross-section or
    /// multi-source mark, because the pouches clear distributions in those cases. A missing or
    /// erased source counts as having no distribution.
    /// </summary>
    private static BarMarkStyle StyleFor(SavedLayout layout, BlockReference owner, Transaction tr)
    {
        var sourceId = BeamOutlineHelper.GetLinkedId(owner, tr, OwnerKey);
        var source = !sourceId.IsNull && !sourceId.IsErased
            ? tr.GetObject(sourceId, OpenMode.ForRead) as Polyline
            : null;
        var document = source is null ? null : BarCurveStorage.ReadDocument(source, tr, false);
        return LayoutUnits.GetBarMarkStyle(GalbeTorSettingsStore.Load(), owner.Database, owner.OwnerId, layout.SectionMembers > 0, tr,
            !layout.CrossSectionTarget && layout.MultiSources == 0 && (document?.Distribution is not null || document?.BarDistribution is not null));
    }

    /// <summary>
    /// Places one mark whose leader fans out to every representable member of the given source
    /// bars, with the knee at position. The first anchor sets AnchorX/Y. SectionMembers records the
    /// number of source ids rather than the number of anchors, because AbsorbMultiSources later
    /// re-reads exactly that many member links. The covering bar becomes the owner.
    /// </summary>
    internal static BlockReference InsertSectionedMark(BlockTableRecord attachment, Transaction tr,
        ObjectId coveringBarId, BarCurveDocument coveringDocument, IReadOnlyList<ObjectId> sourceIds,
        Point3d position, Point3d direction, double anchorMm)
    {
        var anchor = position;
        var anchors = CollectAnchorPoints(tr, sourceIds, coveringBarId);
        // An empty anchor set would make anchors[0] fail, so it is rejected with a message.
        if (anchors.Length == 0) throw new ArgumentException("The selected multiple bars require at least one representable stirrup member per source.");
        // The section style is requested here regardless of whether the covering bar is
        // distributed.
        var style = LayoutUnits.GetBarMarkStyle(GalbeTorSettingsStore.Load(), attachment.Database, attachment.ObjectId, true, tr, false);
        var layout = new SavedLayout(2, anchors[0].X - anchor.X, anchors[0].Y - anchor.Y, "")
        {
            DirectionX = direction.X - anchor.X,
            DirectionY = direction.Y - anchor.Y,
            SectionMembers = sourceIds.Count,
            SectionUnitMm = anchorMm,
            SectionAnchors = anchors.Select(p => new Point2(p.X - anchor.X, p.Y - anchor.Y)).ToArray()
        };
        // The pouch runs before fingerprinting and drawing so both see the member count and
        // anchorMm as the unit. RefreshMarks repeats the same steps, and its fingerprint then
        // matches unless something changed.
        coveringDocument = WithCrossSectionPouch(coveringDocument, layout);
        layout = layout with { Fingerprint = SavedFingerprint(coveringDocument, style, layout) };
        var block = CreateMarkBlockDefinition(attachment.Database, tr);
        WriteBarMarkBlock(block, tr, coveringDocument, layout, style);
        var reference = new BlockReference(anchor, block.ObjectId);
        reference.SetDatabaseDefaults(attachment.Database);
        // Unlike InsertMarkForCurve there is no UpgradeOpen, so the attachment record must already
        // be open for write.
        attachment.AppendEntity(reference);
        tr.AddNewlyCreatedDBObject(reference, true);
        EnsureRegApp(attachment.Database, tr);
        BeamOutlineHelper.SetLinkedId(reference, tr, OwnerKey, coveringBarId);
        // Member links are written in source order, so link i corresponds to sourceIds[i].
        for (int i = 0; i < sourceIds.Count; i++)
            BeamOutlineHelper.SetLinkedId(reference, tr, MultiSourcePrefix + i.ToString(), sourceIds[i]);
        WriteLayout(reference, tr, layout);
        return reference;
    }

    /// <summary>
    /// Builds a sectioned mark for display without storing anything. Coordinates are taken relative
    /// to knee, the pieces are built around the origin, and they are moved back by the knee offset.
    /// SectionUnitMm equals the document unit so the pouch keeps the unit and only sets the
    /// quantity to anchors.Length. anchors must hold at least one point.
    /// </summary>
    internal static List<Entity> BuildKneeEntities(BarCurveDocument document, Point3d[] anchors, Point3d knee, BarMarkStyle style, Point3d direction)
    {
        var layout = new SavedLayout(2, anchors[0].X - knee.X, anchors[0].Y - knee.Y, "")
        {
            DirectionX = direction.X - knee.X,
            DirectionY = direction.Y - knee.Y,
            SectionMembers = 1,
            SectionUnitMm = document.DrawingUnitMm,
            SectionAnchors = anchors.Select(p => new Point2(p.X - knee.X, p.Y - knee.Y)).ToArray()
        };
        var entities = BuildUsingLayout(WithCrossSectionPouch(document, layout), layout, style);
        foreach (var entity in entities)
            entity.TransformBy(Matrix3d.Displacement(knee - Point3d.Origin));
        return entities;
    }

    /// <summary>
    /// Rebuilds a stored mark's geometry in the space given by projection rather than in block
    /// space. It throws when the layout, source polyline or document is missing, and refreshes
    /// member anchors and the multi-source quantity first. One of three builders is picked:
    /// distribution bracket, sectioned leader or plain leader.
    /// </summary>
    internal static List<Entity> BuildEntitiesForBlock(BlockReference owner, Transaction tr, Matrix3d projection, GalbeTorSettings settings)
    {
        // Maps block-local drawing coordinates to world through BlockTransform and then through
        // projection.
        Point3d ProjectXY(double x, double y)
        {
            Point3d p = new(x, y, 0);
            p = p.TransformBy(owner.BlockTransform);
            return p.TransformBy(projection);
        }
        var layout = Layout(owner, tr) ?? throw new ArgumentException("This annotation has an unsupported property signature.");
        var sourceId = BeamOutlineHelper.GetLinkedId(owner, tr, OwnerKey);
        var source = !sourceId.IsNull && !sourceId.IsErased
            ? tr.GetObject(sourceId, OpenMode.ForRead) as Polyline
            : null;
        if (source is null)
            throw new ArgumentException("Erased rebar source has no rebar mark.");
        var document = BarCurveStorage.ReadDocument(source, tr, true) ?? throw new ArgumentException("Erased rebar source (has no rebar mark).");
        layout = AbsorbMultiSources(owner, tr, layout, sourceId);
        document = ApplyMultiSourcePouch(owner, tr, document, layout);
        // The knee is always the block origin, because every stored offset is relative to it.
        var knee = ProjectXY(0, 0);
        // With no stored direction, a unit step away from the anchor side is used. AnchorX 5 gives
        // direction x -1, so the text runs away from the anchor.
        var direction = layout.DirectionX is double dx && layout.DirectionY is double dy
            ? ProjectXY(dx, dy)
            : ProjectXY(layout.AnchorX > 0 ? -1 : 1, 0);
        var style = LayoutUnits.GetBarMarkStyle(settings, owner.Database, owner.OwnerId, layout.SectionMembers > 0, tr, document.Distribution is not null || document.BarDistribution is not null);
        List<Entity> entities;
        if (layout.DistributionBracket && (document.Distribution is not null || document.BarDistribution is not null))
        {
            // Bracket geometry is built in block space and scaled by the transforms afterwards.
            // Dividing the text height by the combined X scale keeps the final height at the style
            // value: scale 2 and height 2.5 give 1.25 before transforming and 2.5 after.
            double scale = (projection * owner.BlockTransform).CoordinateSystem3d.Xaxis.Length;
            entities = BuildDistributionGeometry(document, style with { TextHeightMm = style.TextHeightMm / scale }, layout.DistributionSide);
            foreach (var entity in entities)
            {
                entity.TransformBy(owner.BlockTransform);
                entity.TransformBy(projection);
            }
        }
        else if (layout.SectionMembers > 0 && layout.SectionAnchors is { } anchors)
        {
            document = WithCrossSectionPouch(document, layout);
            // Section anchors and the knee are projected first, so BuildKneeEntities works
            // directly in the target space.
            entities = BuildKneeEntities(document, anchors.Select(p => ProjectXY(p.X, p.Y)).ToArray(), knee, style, direction);
        }
        else
        {
            entities = BuildSimpleEntities(document, ProjectXY(layout.AnchorX, layout.AnchorY), knee, style, direction);
        }
        // Colour and text rotation are captured before SetDatabaseDefaults and restored after it,
        // so the values set by the builders are what remain.
        foreach (var entity in entities)
        {
            var color = entity.Color;
            double? rotation = (entity as DBText)?.Rotation;
            entity.SetDatabaseDefaults(owner.Database);
            entity.Layer = Localization.Messages.GN();
            entity.Color = color;
            if (entity is DBText text)
            {
                text.TextStyleId = TextStyleHelper.GetOrCreateTextStyle(owner.Database, tr, style.Font);
                text.Rotation = rotation!.Value;
                // Recomputes the text's position from its alignment point under the newly applied
                // style and rotation.
                text.AdjustAlignment(owner.Database);
            }
        }
        return entities;
    }

    /// <summary>
    /// Extends the document fingerprint with the JSON of the section anchors and with a bracket
    /// marker plus side. Moving a member bar or flipping the bracket side therefore changes the
    /// fingerprint and triggers a rebuild in RefreshMarks.
    /// </summary>
    private static string SavedFingerprint(BarCurveDocument document, BarMarkStyle style, SavedLayout layout) =>
        DocumentFingerprint(document, style)
        + (layout.SectionMembers > 0 ? JsonSerializer.Serialize(layout.SectionAnchors) : "")
        + (layout.DistributionBracket ? Localization.Messages.mD() + layout.DistributionSide.ToString() : "");

    /// <summary>
    /// Re-collects section anchors from the member links in the current drawing and stores them in
    /// block-local coordinates. When no member is found, the saved anchors are kept, so a mark
    /// whose members are all gone still draws its last known leader fan. Unset links come back as
    /// null ids, which CollectAnchorPoints skips.
    /// </summary>
    private static SavedLayout AbsorbMultiSources(BlockReference block, Transaction tr, SavedLayout layout, ObjectId coveringBarId)
    {
        if (layout.SectionMembers == 0) return layout;
        var sources = Enumerable.Range(0, layout.SectionMembers)
            .Select(i => BeamOutlineHelper.GetLinkedId(block, tr, MultiSourcePrefix + i.ToString()));
        var anchors = CollectAnchorPoints(tr, sources, coveringBarId);
        if (anchors.Length == 0) return layout;
        var inverse = block.BlockTransform.Inverse();
        return layout with { SectionAnchors = anchors.Select(p => p.TransformBy(inverse)).Select(p => new Point2(p.X, p.Y)).ToArray() };
    }

    /// <summary>
    /// Builds a plain leader mark for display, relative to knee, and moves it into place. The
    /// layout is not validated or stored here.
    /// </summary>
    internal static List<Entity> BuildSimpleEntities(BarCurveDocument document, Point3d anchor, Point3d knee, BarMarkStyle style, Point3d? direction = null)
    {
        var layout = new SavedLayout(2, anchor.X - knee.X, anchor.Y - knee.Y, "")
        {
            DirectionX = direction?.X - knee.X,
            DirectionY = direction?.Y - knee.Y
        };
        var entities = BuildUsingLayout(document, layout, style);
        foreach (var entity in entities)
            entity.TransformBy(Matrix3d.Displacement(knee - Point3d.Origin));
        return entities;
    }

    /// <summary>
    /// Each call adds a new block definition named by Localization.Messages.md(). Every insert and
    /// every rebuild gets its own definition, and this method erases none.
    /// </summary>
    private static BlockTableRecord CreateMarkBlockDefinition(Database db, Transaction tr)
    {
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
        var block = new BlockTableRecord { Name = Localization.Messages.md() };
        table.Add(block);
        tr.AddNewlyCreatedDBObject(block, true);
        return block;
    }

    /// <summary>
    /// Fills a definition with the mark pieces in block-local coordinates. Entities are appended
    /// and registered with the transaction before the text style is applied, and colour and
    /// rotation are restored after the database defaults as in BuildEntitiesForBlock.
    /// </summary>
    private static void WriteBarMarkBlock(BlockTableRecord block, Transaction tr, BarCurveDocument document, SavedLayout layout, BarMarkStyle style)
    {
        foreach (var entity in BuildUsingLayout(document, layout, style))
        {
            double? rotation = (entity as DBText)?.Rotation;
            var color = entity.Color;
            entity.SetDatabaseDefaults(block.Database);
            entity.Color = color;
            entity.Layer = Localization.Messages.GN();
            block.AppendEntity(entity);
            tr.AddNewlyCreatedDBObject(entity, true);
            if (entity is DBText text)
            {
                text.TextStyleId = TextStyleHelper.GetOrCreateTextStyle(block.Database, tr, style.Font);
                text.Rotation = rotation!.Value;
                text.AdjustAlignment(block.Database);
            }
        }
    }

    /// <summary>
    /// Takes anchor, knee and section centres in millimetres and divides them by the document unit
    /// to get drawing units. With unit 10, anchor (500,0) and knee (0,0) give AnchorX 50. The text
    /// direction is fixed to +X. Null centres give a plain leader with zero section members.
    /// </summary>
    internal static List<Entity> BuildCentredEntities(BarCurveDocument document, Point2 anchor, Point2 knee, BarMarkStyle style, Point2[]? centres = null)
    {
        double unit = document.DrawingUnitMm;
        var layout = new SavedLayout(2, (anchor.X - knee.X) / unit, (anchor.Y - knee.Y) / unit, "")
        {
            SectionMembers = centres?.Length ?? 0,
            SectionUnitMm = unit,
            SectionAnchors = centres?.Select(p => new Point2((p.X - knee.X) / unit, (p.Y - knee.Y) / unit)).ToArray(),
            DirectionX = 1,
            DirectionY = 0
        };
        var entities = BuildUsingLayout(WithCrossSectionPouch(document, layout), layout, style);
        foreach (var entity in entities)
            entity.TransformBy(Matrix3d.Displacement(new Vector3d(knee.X / unit, knee.Y / unit, 0)));
        return entities;
    }

    /// <summary>
    /// Turns a layout into mark entities in block space, with the knee at the origin. Stored
    /// offsets are in drawing units and are multiplied by the unit to give the millimetres that
    /// SectionMarkLayout and BarMarkLayout work in. Their results are divided back: with unit 10,
    /// AnchorX -20 becomes -200 mm, and a knee-relative point at 300 mm becomes 30 units. A bracket
    /// layout on a distributed bar goes to BuildDistributionGeometry instead.
    /// </summary>
    private static List<Entity> BuildUsingLayout(BarCurveDocument document, SavedLayout layout, BarMarkStyle style)
    {
        if (layout.DistributionBracket && (document.Distribution is not null || document.BarDistribution is not null))
            return BuildDistributionGeometry(document, style, layout.DistributionSide);
        double unit = document.DrawingUnitMm;
        Point2? direction = layout.DirectionX is double dx && layout.DirectionY is double dy
            ? new Point2(dx * unit, dy * unit)
            : null;
        // Section marks ignore AnchorX/Y and lay out from all section anchors. Plain marks use the
        // single anchor and the bar count.
        var mark = layout.SectionAnchors is { } sectionAnchors
            ? SectionMarkLayout.Create(document.Mark, document.DiameterMm, sectionAnchors.Select(p => new Point2(p.X * unit, p.Y * unit)), new Point2(0, 0), style, direction).Annotation
            : BarMarkLayout.Create(document.Mark, document.DiameterMm, BarCount(document), new Point2(layout.AnchorX * unit, layout.AnchorY * unit), new Point2(0, 0), style, direction);
        Point3d World(Point2 p) => new(p.X / unit, p.Y / unit, 0);
        DBText Text(string value, Point2 centre, TextHorizontalMode horizontal) => new()
        {
            TextString = value, Height = mark.TextHeight / unit, Rotation = mark.TextAngleRadians, HorizontalMode = horizontal,
            VerticalMode = TextVerticalMode.TextVerticalMid, Position = World(centre), AlignmentPoint = World(centre), Color = LayoutUnits.ToColor(style.TextColor)
        };
        var result = new List<Entity>();
        // The polyline runs anchor, knee, landing end. For section marks it is disposed unused and
        // replaced by separate lines from each anchor to the knee plus one line from the knee to
        // the landing end.
        var leader = new Polyline(3) { Color = ParseHexColor(style.LeaderColor) };
        foreach (var point in new[] { mark.Anchor, mark.Knee, mark.LandingEnd })
            leader.AddVertexAt(leader.NumberOfVertices, new Point2d(point.X / unit, point.Y / unit), 0, 0, 0);
        if (layout.SectionAnchors is { } anchors)
        {
            leader.Dispose();
            foreach (var anchor in anchors)
                result.Add(new Line(new Point3d(anchor.X, anchor.Y, 0), World(mark.Knee)) { Color = ParseHexColor(style.LeaderColor) });
            result.Add(new Line(World(mark.Knee), World(mark.LandingEnd)) { Color = ParseHexColor(style.LeaderColor) });
        }
        else
        {
            result.Add(leader);
        }
        // One anchor symbol per section anchor, or one at the single leader anchor. A null symbol
        // draws nothing. The kind string picks a circle, a filled triangle (the third point
        // repeated as Solid's fourth corner) or, for any other kind, a line.
        IEnumerable<Point2> symbolAnchors = layout.SectionAnchors is null
            ? new[] { mark.Anchor }
            : layout.SectionAnchors.Select(p => new Point2(p.X * unit, p.Y * unit));
        foreach (var anchor in symbolAnchors)
        {
            var symbol = MarkAnchorSymbol.Create(anchor, mark.Knee, style);
            if (symbol is null) continue;
            if (symbol.Kind == Localization.Messages.gV())
                result.Add(new Circle(World(symbol.Points[0]), Vector3d.ZAxis, symbol.RadiusMm / unit) { Color = ParseHexColor(style.LeaderColor) });
            else if (symbol.Kind == Localization.Messages.mE())
                result.Add(new Solid(World(symbol.Points[0]), World(symbol.Points[1]), World(symbol.Points[2]), World(symbol.Points[2])) { Color = ParseHexColor(style.LeaderColor) });
            else
                result.Add(new Line(World(symbol.Points[0]), World(symbol.Points[1])) { Color = ParseHexColor(style.LeaderColor) });
        }
        // The mark text is centred on the circle centre whether or not the circle is drawn.
        if (style.CircleMark)
            result.Add(new Circle(World(mark.CircleCentre), Vector3d.ZAxis, mark.CircleRadius / unit) { Color = ParseHexColor(style.CircleColor) });
        result.Add(Text(mark.Mark, mark.CircleCentre, TextHorizontalMode.TextCenter));
        // In the suffix "@" is shown as the diameter sign.
        if (mark.Suffix.Length > 0)
            result.Add(Text(mark.Suffix.Replace("@", "∅"), mark.SuffixOrigin, TextHorizontalMode.TextLeft));
        return result;
    }

    /// <summary>
    /// The bar count is the station count of Distribution, else of BarDistribution, else the
    /// document's Quantity.
    /// </summary>
    private static int BarCount(BarCurveDocument document) =>
        document.Distribution?.StationsMm().Count ?? document.BarDistribution?.StationsMm().Count ?? document.Quantity;

    /// <summary>
    /// SHA-256 of the JSON of the segments as an uppercase hex string, so a change to any segment
    /// changes the fingerprint without storing the geometry.
    /// </summary>
    private static string SegmentsHash(BarCurveDocument document) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(document.Segments))));

    /// <summary>
    /// The fixed first value 4 is part of the serialized key, so changing it makes every saved
    /// fingerprint differ and forces a full rebuild on the next refresh. Any change in segments,
    /// mark, diameter, unit, either distribution, count or style does the same.
    /// </summary>
    private static string DocumentFingerprint(BarCurveDocument document, BarMarkStyle style) =>
        JsonSerializer.Serialize(new MarkKeyRecord<int, string, string, double, double, StirrupDistribution, StirrupDistribution, int, BarMarkStyle>(
            4, SegmentsHash(document), document.Mark, document.DiameterMm, document.DrawingUnitMm, document.Distribution, document.BarDistribution, BarCount(document), style));

    /// <summary>
    /// Stores the layout JSON in one Xrecord, creating the extension dictionary and the record when
    /// absent and overwriting the data otherwise. The JSON is cut into text values of at most 200
    /// characters: 450 characters give (450+199)/200 = 3 pieces of 200, 200 and 50.
    /// </summary>
    private static void WriteLayout(Entity entity, Transaction tr, SavedLayout layout)
    {
        if (entity.ExtensionDictionary.IsNull) entity.CreateExtensionDictionary();
        var dictionary = (DBDictionary)tr.GetObject(entity.ExtensionDictionary, OpenMode.ForWrite);
        Xrecord record;
        if (dictionary.Contains(LayoutKey))
        {
            record = (Xrecord)tr.GetObject(dictionary.GetAt(LayoutKey), OpenMode.ForWrite);
        }
        else
        {
            record = new Xrecord();
            dictionary.SetAt(LayoutKey, record);
            tr.AddNewlyCreatedDBObject(record, true);
        }
        var json = JsonSerializer.Serialize(layout);
        using var data = new ResultBuffer(Enumerable.Range(0, (json.Length + 199) / 200)
            .Select(i => new TypedValue(1, json.Substring(i * 200, Math.Min(200, json.Length - i * 200))))
            .ToArray());
        record.Data = data;
    }

    /// <summary>
    /// Returns null when there is no dictionary, no entry, no data, more than 10000 pieces, or any
    /// piece that is not a text value. Content that parses but breaks a rule throws FormatException
    /// instead. Callers such as IsBarMarkBlock therefore see null for ordinary entities but an
    /// exception for a damaged mark.
    /// </summary>
    private static SavedLayout? Layout(Entity entity, Transaction tr)
    {
        if (entity.ExtensionDictionary.IsNull) return null;
        var dictionary = (DBDictionary)tr.GetObject(entity.ExtensionDictionary, OpenMode.ForRead);
        if (!dictionary.Contains(LayoutKey)) return null;
        using var data = ((Xrecord)tr.GetObject(dictionary.GetAt(LayoutKey), OpenMode.ForRead)).Data;
        var values = data?.AsArray();
        if (values is null || values.Length > 10000) return null;
        if (values.Any(v => v.TypeCode != 1 || v.Value is not string)) return null;
        var layout = JsonSerializer.Deserialize<SavedLayout>(string.Concat(values.Select(v => (string)v.Value)));
        // Only versions 1 and 2 are accepted. Anchors must be finite. The direction must be both
        // set or both unset, finite, and longer than 1e-9.
        if (layout is null || layout.Version is not (1 or 2) || !double.IsFinite(layout.AnchorX) || !double.IsFinite(layout.AnchorY)
            || layout.DirectionX.HasValue != layout.DirectionY.HasValue
            || layout.DirectionX is double dx && (!double.IsFinite(dx) || !double.IsFinite(layout.DirectionY!.Value)
                || Math.Sqrt(dx * dx + layout.DirectionY.Value * layout.DirectionY.Value) < 1e-9))
            throw new FormatException(Localization.Messages.mf());
        // A multi-source mark cannot also be sectioned or a bracket.
        if (layout.MultiSources > 0 && (layout.SectionMembers > 0 || layout.DistributionBracket))
            throw new FormatException(Localization.Messages.mG());
        if (layout.MultiSources is < 0 or > 10000)
            throw new FormatException(Localization.Messages.mg());
        // Section members must be between 0 and 1000. When there are any, the unit must be exactly
        // 1, 10 or 1000 mm and there must be 1 to 10000 finite anchors.
        if (layout.SectionMembers is < 0 or > 1000
            || layout.SectionMembers > 0 && (layout.SectionUnitMm is not (1d or 10d or 1000d)
                || layout.SectionAnchors is not { Length: > 0 and <= 10000 }
                || layout.SectionAnchors.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y))))
            throw new FormatException(Localization.Messages.mH());
        // A bracket needs side -1 or 1 and two finite axis endpoints at least 1 mm apart.
        if (layout.DistributionBracket && (layout.DistributionSide is not (-1 or 1)
            || layout.DistributionAxisStartMm is not { } start || layout.DistributionAxisEndMm is not { } end
            || !double.IsFinite(start.X) || !double.IsFinite(start.Y) || !double.IsFinite(end.X) || !double.IsFinite(end.Y)
            || start.DistanceTo(end) < 1))
            throw new FormatException(Localization.Messages.mh());
        return layout;
    }

    /// <summary>
    /// Walks a snapshot of the space's ids, because the loop appends new marks and erases texts.
    /// Linked DBText marks are replaced by block marks. Block marks are re-anchored and rebuilt
    /// only when their fingerprint or position changed. The return value counts replaced texts plus
    /// rebuilt blocks. Entities on locked layers or without a readable source document are left
    /// alone.
    /// </summary>
    internal static int RefreshMarks(BlockTableRecord attachment, Transaction tr, BarMarkStyle? style = null)
    {
        var settings = GalbeTorSettingsStore.Load();
        style ??= LayoutUnits.GetBarMarkStyle(settings, attachment.Database, attachment.ObjectId, false, tr, false);
        int value = 0;
        foreach (var entityId in attachment.Cast<ObjectId>().ToArray())
        {
            if (entityId.IsErased || tr.GetObject(entityId, OpenMode.ForRead) is not Entity entity) continue;
            var sourceId = BeamOutlineHelper.GetLinkedId(entity, tr, OwnerKey);
            // Skips anything not linked to a live source polyline that holds a bar document, and
            // anything on a locked layer.
            if (sourceId.IsNull || ((LayerTableRecord)tr.GetObject(entity.LayerId, OpenMode.ForRead)).IsLocked || !sourceId.IsValid || sourceId.IsErased || tr.GetObject(sourceId, OpenMode.ForRead) is not Polyline source || !BarCurveStorage.HasDocument(source, tr) || BarCurveStorage.ReadDocument(source, tr, false) is not { } document) continue;
            if (entity is DBText text)
            {
                // The new mark replaces the text at its position, using the distributed style when
                // the source is distributed.
                InsertMarkForCurve(attachment, tr, sourceId, document, text.Position, style: document.Distribution is not null || document.BarDistribution is not null ? LayoutUnits.GetBarMarkStyle(settings, attachment.Database, attachment.ObjectId, false, tr, true) : style);
                text.UpgradeOpen();
                text.Erase();
                value++;
            }
            else if (entity is BlockReference reference && Layout(reference, tr) is { } layout)
            {
                // A bracket mark whose bar lost its distribution is left as it is rather than
                // rebuilt.
                if (layout.DistributionBracket && document.Distribution is null && document.BarDistribution is null)
                    continue;
                layout = AbsorbMultiSources(reference, tr, layout, sourceId);
                // Bracket marks follow a moved distribution axis here, which may transform the
                // reference itself.
                layout = WithDistributionAxis(reference, tr, document, layout);
                bool positionChanged = false;
                bool legacyDetail = false;
                // Plain marks without a detail anchor are snapped onto the nearest point of their
                // target curve. legacyDetail records whether the anchor moved by more than 1e-8,
                // which forces a rebuild even when the fingerprint matches. When the target cannot
                // be resolved to a curve, the anchor stays as saved.
                if (layout.SectionMembers == 0 && !layout.DistributionBracket && layout.DetailAnchor is null)
                {
                    var target = BeamOutlineHelper.GetLinkedId(reference, tr, TargetKey);
                    if (target.IsNull || !target.IsValid || target.IsErased) target = sourceId;
                    var local = new Point3d(layout.AnchorX, layout.AnchorY, 0);
                    var world = local.TransformBy(reference.BlockTransform);
                    try
                    {
                        using var targetCurve = CloneNearestCurve(tr, target, world);
                        var attachment2D = targetCurve.GetClosestPointTo(world, false);
                        var newLocal = attachment2D.TransformBy(reference.BlockTransform.Inverse());
                        legacyDetail = Math.Abs(newLocal.X - layout.AnchorX) > 1e-8 || Math.Abs(newLocal.Y - layout.AnchorY) > 1e-8;
                        layout = layout with { AnchorX = newLocal.X, AnchorY = newLocal.Y };
                    }
                    catch (ArgumentException) { }
                    catch (InvalidOperationException) { }
                }
                var targetLayoutId = BeamOutlineHelper.GetLinkedId(reference, tr, TargetKey);
                // Reverses the conversion from InsertMarkForCurve: the detail anchor times the
                // section's plan factor, through the section transform into world, then into
                // mark-local coordinates. A shift of more than 1e-7 marks the position as changed.
                if (layout.DetailAnchor is { } detail)
                {
                    if (!targetLayoutId.IsNull && !targetLayoutId.IsErased &&
                        tr.GetObject(targetLayoutId, OpenMode.ForRead) is BlockReference sectionLayout &&
                        DetailScaleHelper.HasScaleRecord(sectionLayout, tr))
                    {
                        double factor = DetailScaleHelper.ReadScaleRecord(sectionLayout, tr)!.Plan.Factor;
                        var h = new Point3d(detail.X * factor, detail.Y * factor, 0)
                            .TransformBy(sectionLayout.BlockTransform);
                        var local = h.TransformBy(reference.BlockTransform.Inverse());
                        positionChanged = Math.Abs(local.X - layout.AnchorX) > 1e-7 ||
                            Math.Abs(local.Y - layout.AnchorY) > 1e-7;
                        layout = layout with { AnchorX = local.X, AnchorY = local.Y };
                    }
                }
                document = ApplyMultiSourcePouch(reference, tr, document, layout);
                document = WithCrossSectionPouch(document, layout);
                // The style follows the same cases as StyleFor but is decided from the document
                // after the pouches, so a cleared distribution falls through to the given style.
                var style2 = layout.SectionMembers > 0
                    ? LayoutUnits.GetBarMarkStyle(settings, attachment.Database, attachment.ObjectId, true, tr, false)
                    : document.Distribution is not null || document.BarDistribution is not null
                        ? LayoutUnits.GetBarMarkStyle(settings, attachment.Database, attachment.ObjectId, false, tr, true)
                        : style;
                var fingerprint = SavedFingerprint(document, style2, layout);
                // Nothing is rewritten when the position held and the fingerprint matches the
                // saved one.
                if ((!positionChanged && !legacyDetail && layout.Fingerprint == fingerprint)) continue;
                layout = layout with { Fingerprint = fingerprint };
                var newBlock = CreateMarkBlockDefinition(attachment.Database, tr);
                WriteBarMarkBlock(newBlock, tr, document, layout, style2);
                if (!reference.IsWriteEnabled) reference.UpgradeOpen();
                // The reference is pointed at a freshly filled definition instead of editing the
                // old one.
                reference.BlockTableRecord = newBlock.ObjectId;
                WriteLayout(reference, tr, layout);
                value++;
            }
        }
        return value;
    }

    /// <summary>
    /// Refreshes marks in every layout block (model and paper spaces), skipping blocks from
    /// external references, and returns the summed count.
    /// </summary>
    internal static int RefreshAllLayouts(Database db, Transaction tr, BarMarkStyle? style = null)
    {
        int value = 0;
        foreach (var layoutId in ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead)).Cast<ObjectId>().ToArray())
        {
            var blockRecord = (BlockTableRecord)tr.GetObject(layoutId, OpenMode.ForRead);
            if (!blockRecord.IsLayout || blockRecord.IsFromExternalReference) continue;
            value += RefreshMarks(blockRecord, tr, style);
        }
        return value;
    }

    /// <summary>
    /// Returns a new curve in world coordinates that the caller owns and disposes. A curve id is
    /// cloned as it is. For a block reference, the definition's curves are searched for the one
    /// whose closest point to anchor (or to the insertion point) lies nearest in world space. Any
    /// other object, or a block without curves, throws ArgumentException.
    /// </summary>
    internal static Curve CloneNearestCurve(Transaction tr, ObjectId id, Point3d? anchor)
    {
        var obj = tr.GetObject(id, OpenMode.ForRead);
        if (obj is Curve direct) return (Curve)direct.Clone();
        if (obj is not BlockReference reference) throw new ArgumentException("The referenced detail section is unavailable.");
        var definition = (BlockTableRecord)tr.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
        var point0 = anchor ?? reference.Position;
        var local = point0.TransformBy(reference.BlockTransform.Inverse());
        Curve? best = null; double nearest = double.PositiveInfinity;
        // With a detail scale record only the first GeometryCount entries of the definition are
        // scanned; non-curve entries count toward that limit too.
        int count = DetailScaleHelper.HasScaleRecord(reference, tr) ? DetailScaleHelper.ReadScaleRecord(reference, tr)!.GeometryCount : int.MaxValue;
        int scanned = 0;
        foreach (ObjectId childId in definition)
        {
            if (scanned++ >= count) break;
            if (tr.GetObject(childId, OpenMode.ForRead) is not Curve child) continue;
            var point = child.GetClosestPointTo(local, false).TransformBy(reference.BlockTransform);
            var d = point.DistanceTo(point0);
            if (d < nearest) { best = child; nearest = d; }
        }
        if (best is null) throw new ArgumentException("The referenced detail section has no curve geometry.");
        var result = (Curve)best.Clone();
        // The clone is disposed if transforming it fails, so no orphan copy remains.
        try { result.TransformBy(reference.BlockTransform); return result; } catch { result.Dispose(); throw; }
    }

    /// <summary>
    /// Supplies the world grip points of a mark and returns false when its layout, source polyline
    /// or document is unusable. While an edit is pending, the points come from the edited placement
    /// so grips track the preview. A bracket yields one centre point, a section mark skips the
    /// first frame point, and a plain mark yields every frame point.
    /// </summary>
    internal static bool TryGetAnchorPoints(BlockReference reference, Transaction tr, out Point3d[] points)
    {
        points = Array.Empty<Point3d>();
        var layout = Layout(reference, tr);
        if (layout is null) return false;
        var sourceId = BeamOutlineHelper.GetLinkedId(reference, tr, OwnerKey);
        if (sourceId.IsNull || !sourceId.IsValid || sourceId.IsErased || tr.GetObject(sourceId, OpenMode.ForRead) is not Polyline source) return false;
        var document = BarCurveStorage.ReadDocument(source, tr, false);
        if (document is null || layout.DistributionBracket && document.Distribution is null && document.BarDistribution is null) return false;
        document = ApplyMultiSourcePouch(reference, tr, document, layout);
        document = WithCrossSectionPouch(document, layout);
        var style = StyleFor(layout, reference, tr);
        var frame = GripFrame(reference, document, layout, style);
        if (PendingRefreshQueue.IsPending(reference) && TryReadGrip(reference, tr, out var grip, out var offset))
        {
            var placement = PlacementFor(reference, tr, document, style, layout, grip, offset);
            frame = GripFrame(reference, document, placement.Layout, style, placement.Transform);
        }
        IEnumerable<Point2> anchors = layout.DistributionBracket
            ? new[] { frame.Position }
            : frame.Points.Skip(layout.SectionMembers > 0 ? 1 : 0);
        points = anchors.Select(p => new Point3d(p.X, p.Y, 0)).ToArray();
        return true;
    }

    /// <summary>
    /// Computes grip points from the layout and maps them through transform, or through the block
    /// transform when none is given. For a bracket, the single grip sits halfway along the usable
    /// length on local X: StartOffsetMm 100, UsableLengthMm 2000 and unit 10 give x = 110. Other
    /// marks reuse BarMarkLayout with the saved anchor and direction, so anchor, knee and landing
    /// grips match a plain leader.
    /// </summary>
    private static BarMarkGripGeometry GripFrame(BlockReference block, BarCurveDocument document, SavedLayout layout, BarMarkStyle style, Matrix3d? transform = null)
    {
        double unit = document.DrawingUnitMm;
        Point2 World(Point2 p)
        {
            var world = new Point3d(p.X / unit, p.Y / unit, 0).TransformBy(transform ?? block.BlockTransform);
            return new Point2(world.X, world.Y);
        }
        if (layout.DistributionBracket && (document.Distribution is not null || document.BarDistribution is not null))
        {
            var distribution = Distribution(document);
            var point = new Point3d((distribution.StartOffsetMm + distribution.UsableLengthMm / 2) / unit, 0, 0).TransformBy(transform ?? block.BlockTransform);
            var centre = new Point2(point.X, point.Y);
            return new BarMarkGripGeometry(centre, centre, centre);
        }
        var mark = BarMarkLayout.Create(document.Mark, document.DiameterMm, BarCount(document),
            new Point2(layout.AnchorX * unit, layout.AnchorY * unit),
            new Point2(0, 0), style, layout.DirectionX is double x && layout.DirectionY is double y ? new Point2(x * unit, y * unit) : null);
        return new BarMarkGripGeometry(World(mark.Anchor), World(mark.Knee), World(mark.LandingEnd));
    }

    /// <summary>
    /// Registers PendingKey once per database, as AutoCAD requires before XData under that
    /// application name is written.
    /// </summary>
    internal static void EnsureRegApp(Database db, Transaction tr)
    {
        var table = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        if (table.Has(PendingKey)) return;
        table.UpgradeOpen();
        var record = new RegAppTableRecord { Name = PendingKey };
        table.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
    }

    /// <summary>
    /// Records a pending grip drag: grip 0 to 2 and a finite planar offset, anything else throws.
    /// XData holds the application name, the grip as a 16-bit integer and the offset as two reals.
    /// For a reference already in the database, it is queued as pending and flagged for redraw so
    /// DrawMarkOverlay can preview the edit.
    /// </summary>
    internal static void WriteMarkXData(BlockReference reference, int grip, Vector3d offset)
    {
        if (grip is < 0 or > 2 || Math.Abs(offset.Z) > 1e-7 || !double.IsFinite(offset.X) || !double.IsFinite(offset.Y))
            throw new ArgumentException(Localization.Messages.mj());
        if (!reference.IsWriteEnabled) reference.UpgradeOpen();
        using var data = new ResultBuffer(
            new TypedValue(1001, PendingKey),
            new TypedValue(1070, (short)grip),
            new TypedValue(1040, offset.X),
            new TypedValue(1040, offset.Y));
        reference.XData = data;
        if (!reference.ObjectId.IsNull)
        {
            PendingRefreshQueue.MarkPending(reference.ObjectId);
            reference.RecordGraphicsModified(true);
        }
    }

    /// <summary>
    /// Returns false when no XData exists or only the application name remains, which is the state
    /// TryApplyDetailPlacement leaves. Any other shape than four values with a 0 to 2 grip and
    /// finite reals throws FormatException.
    /// </summary>
    private static bool TryReadGrip(BlockReference reference, Transaction tr, out int grip, out Point2 offset)
    {
        grip = 0;
        offset = new Point2(0, 0);
        using var data = reference.GetXDataForApplication(PendingKey);
        var values = data?.AsArray();
        if (values is null || values.Length <= 1) return false;
        if (values.Length != 4 || values[1].Value is not short kind || kind is < 0 or > 2
            || values[2].Value is not double x || values[3].Value is not double y
            || !double.IsFinite(x) || !double.IsFinite(y))
            throw new FormatException(Localization.Messages.mK());
        grip = kind;
        offset = new Point2(x, y);
        return true;
    }

    /// <summary>
    /// Turns a pending grip edit into a new layout and block transform without touching the
    /// reference. A bracket moves as a whole by the offset and takes its side from which side of
    /// the axis the new origin lies on. For a section mark, grip 0 changes nothing. Otherwise the
    /// grip frame is moved with snapping, and the stored offsets are re-expressed relative to the
    /// moved origin.
    /// </summary>
    private static (SavedLayout Layout, Matrix3d Transform) PlacementFor(BlockReference block, Transaction tr, BarCurveDocument document, BarMarkStyle style, SavedLayout layout, int grip, Point2 offset)
    {
        var frame = GripFrame(block, document, layout, style);
        if (layout.DistributionBracket)
        {
            var moved = Matrix3d.Displacement(new Vector3d(offset.X, offset.Y, 0)) * block.BlockTransform;
            var distribution = Distribution(document);
            var origin = Point3d.Origin.TransformBy(moved);
            double angle = GetDistributionAngle(document);
            // Cross product of the origin's offset from the axis start (in mm) with the axis
            // direction. With angle 0 it reduces to origin.Y × unit − StartMm.Y, so an origin
            // above the start gives side 1 and one below gives -1.
            double sign = -(origin.X * document.DrawingUnitMm - distribution.StartMm.X) * Math.Sin(angle)
                + (origin.Y * document.DrawingUnitMm - distribution.StartMm.Y) * Math.Cos(angle);
            return (layout with { DistributionSide = sign >= 0 ? 1 : -1 }, moved);
        }
        if (layout.SectionMembers > 0 && grip == 0)
            return (layout, block.BlockTransform);
        var edited = frame.Move((BarMarkGripKind)grip, offset, NearestAttachmentPoint);
        // The block is displaced by however far the frame's position grip moved, so anchor and
        // direction offsets stay relative to the new origin.
        var transform = Matrix3d.Displacement(new Vector3d(edited.Position.X - frame.Position.X, edited.Position.Y - frame.Position.Y, 0)) * block.BlockTransform;
        var inverse = transform.Inverse();
        var attachment = new Point3d(edited.Attachment.X, edited.Attachment.Y, 0).TransformBy(inverse);
        var direction = new Point3d(edited.TextDirection.X, edited.TextDirection.Y, 0).TransformBy(inverse);
        var result = layout with
        {
            Version = 2,
            AnchorX = attachment.X,
            AnchorY = attachment.Y,
            DirectionX = direction.X,
            DirectionY = direction.Y,
            SectionAnchors = layout.SectionAnchors?
                .Select(p => new Point3d(p.X, p.Y, 0).TransformBy(block.BlockTransform).TransformBy(inverse))
                .Select(p => new Point2(p.X, p.Y))
                .ToArray()
        };
        return (result, transform);

        // Snapping callback for frame.Move. It finds the curve the attachment should slide along
        // and returns the closest point on it to the dragged point. A stale target link is
        // replaced by the nearest block in the same space owned by the source bar, chosen by
        // distance from the current attachment. Otherwise it falls back to the source polyline.
        // The replacement target is used only for this snap and is not written back.
        Point2 NearestAttachmentPoint(Point2 point)
        {
            var targetId = BeamOutlineHelper.GetLinkedId(block, tr, TargetKey);
            var frameAttachment = new Point3d(frame.Attachment.X, frame.Attachment.Y, 0);
            if (!targetId.IsNull && (!targetId.IsValid || targetId.IsErased))
            {
                var sourceId = BeamOutlineHelper.GetLinkedId(block, tr, OwnerKey);
                var owner = (BlockTableRecord)tr.GetObject(block.OwnerId, OpenMode.ForRead);
                double nearest = double.PositiveInfinity;
                foreach (ObjectId id in owner)
                {
                    if (id.IsErased || tr.GetObject(id, OpenMode.ForRead) is not BlockReference candidate) continue;
                    if (StirrupDistributor.FindOwnerObject(candidate, tr) != sourceId && BarDistributionOps.FindBarCurveOwner(candidate, tr) != sourceId) continue;
                    using var curve = CloneNearestCurve(tr, id, frameAttachment);
                    var distance = curve.GetClosestPointTo(frameAttachment, false).DistanceTo(frameAttachment);
                    if (distance < nearest)
                    {
                        targetId = id;
                        nearest = distance;
                    }
                }
            }
            if (targetId.IsNull || !targetId.IsValid || targetId.IsErased)
                targetId = BeamOutlineHelper.GetLinkedId(block, tr, OwnerKey);
            using var target = CloneNearestCurve(tr, targetId, frameAttachment);
            var closest = target.GetClosestPointTo(new Point3d(point.X, point.Y, 0), false);
            return new Point2(closest.X, closest.Y);
        }
    }

    /// <summary>
    /// Commits a pending grip edit: it moves the reference, refreshes the detail anchor from the
    /// new attachment when the target is a scaled section, refingerprints and points the reference
    /// at a new definition. It returns false without changes when the layout, source, document or
    /// pending XData is missing, or when the mark is on a locked layer.
    /// </summary>
    internal static bool TryUpdateMark(BlockReference reference, Transaction tr)
    {
        var layout = Layout(reference, tr);
        if (layout is null) return false;
        var sourceId = BeamOutlineHelper.GetLinkedId(reference, tr, OwnerKey);
        if (sourceId.IsNull || !sourceId.IsValid || sourceId.IsErased || tr.GetObject(sourceId, OpenMode.ForRead) is not Polyline source) return false;
        if (((LayerTableRecord)tr.GetObject(reference.LayerId, OpenMode.ForRead)).IsLocked) return false;
        var document = BarCurveStorage.ReadDocument(source, tr, false);
        if (document is null || layout.DistributionBracket && document.Distribution is null && document.BarDistribution is null) return false;
        document = ApplyMultiSourcePouch(reference, tr, document, layout);
        document = WithCrossSectionPouch(document, layout);
        var style = StyleFor(layout, reference, tr);
        if (!TryApplyDetailPlacement(reference, tr, document, style, ref layout)) return false;
        var detailTargetId = BeamOutlineHelper.GetLinkedId(reference, tr, TargetKey);
        if (!detailTargetId.IsNull && !detailTargetId.IsErased && tr.GetObject(detailTargetId, OpenMode.ForRead) is BlockReference sectionLayout && DetailScaleHelper.HasScaleRecord(sectionLayout, tr))
        {
            // Same conversion as in InsertMarkForCurve, done from the committed anchor so later
            // refreshes keep the edited position.
            var markPlan = new Point3d(layout.AnchorX, layout.AnchorY, 0).TransformBy(reference.BlockTransform);
            var sectionLocal = markPlan.TransformBy(sectionLayout.BlockTransform.Inverse());
            double factor = DetailScaleHelper.ReadScaleRecord(sectionLayout, tr)!.Plan.Factor;
            layout = layout with { DetailAnchor = new Point2(sectionLocal.X / factor, sectionLocal.Y / factor) };
        }
        layout = layout with { Fingerprint = SavedFingerprint(document, style, layout) };
        var block = CreateMarkBlockDefinition(reference.Database, tr);
        WriteBarMarkBlock(block, tr, document, layout, style);
        reference.BlockTableRecord = block.ObjectId;
        WriteLayout(reference, tr, layout);
        reference.RecordGraphicsModified(true);
        return true;
    }

    /// <summary>
    /// Applies the placement to the reference position and layout, then rewrites the XData to the
    /// application name alone so TryReadGrip reports no pending edit afterwards. It returns false,
    /// leaving layout unchanged, when no grip data exists.
    /// </summary>
    private static bool TryApplyDetailPlacement(BlockReference reference, Transaction tr, BarCurveDocument document, BarMarkStyle style, ref SavedLayout layout)
    {
        if (!TryReadGrip(reference, tr, out var grip, out var offset)) return false;
        var placement = PlacementFor(reference, tr, document, style, layout, grip, offset);
        reference.UpgradeOpen();
        var origin = Point3d.Origin.TransformBy(placement.Transform);
        reference.Position = origin;
        layout = placement.Layout;
        using var reset = new ResultBuffer(new TypedValue(1001, PendingKey));
        reference.XData = reset;
        return true;
    }

    /// <summary>
    /// Draws the edited mark as transient geometry while an edit is pending and returns false when
    /// there is nothing to preview. The pieces are built from the placement layout, moved by the
    /// placement transform and drawn. The finally block disposes every piece, because none is added
    /// to the database.
    /// </summary>
    internal static bool DrawMarkOverlay(BlockReference reference, Transaction tr, Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
    {
        if (!PendingRefreshQueue.IsPending(reference) || !TryReadGrip(reference, tr, out var grip, out var offset)) return false;
        var layout = Layout(reference, tr); if (layout is null) return false;
        var sourceId = BeamOutlineHelper.GetLinkedId(reference, tr, OwnerKey); if (sourceId.IsNull || sourceId.IsErased || tr.GetObject(sourceId, OpenMode.ForRead) is not Polyline source) return false;
        var document = BarCurveStorage.ReadDocument(source, tr, false);
        if (document is null || layout.DistributionBracket && document.Distribution is null && document.BarDistribution is null) return false;
        document = ApplyMultiSourcePouch(reference, tr, document, layout); document = WithCrossSectionPouch(document, layout); var style = StyleFor(layout, reference, tr);
        var placement = PlacementFor(reference, tr, document, style, layout, grip, offset);
        var parts = BuildUsingLayout(document, placement.Layout, style);
        try { foreach (var part in parts) { Color color = part.Color; double? rotation = (part as DBText)?.Rotation; part.SetDatabaseDefaults(source.Database); part.Color = color; if (part is DBText text) { text.Rotation = rotation!.Value; text.AdjustAlignment(source.Database); } part.TransformBy(placement.Transform); draw.Geometry.Draw(part); } return true; }
        finally { foreach (var part in parts) part.Dispose(); }
    }

    /// <summary>
    /// Distribution wins over BarDistribution. A document with neither throws, so callers check
    /// first.
    /// </summary>
    private static StirrupDistribution Distribution(BarCurveDocument document) =>
        document.Distribution ?? document.BarDistribution ?? throw new ArgumentException("The selected bar has no distribution.");

    /// <summary>
    /// Angle of the distribution axis from start to end in radians: start (0,0) and end (0,1000)
    /// give π/2.
    /// </summary>
    internal static double GetDistributionAngle(BarCurveDocument document)
    {
        var distribution = Distribution(document);
        return Math.Atan2(distribution.EndMm.Y - distribution.StartMm.Y, distribution.EndMm.X - distribution.StartMm.X);
    }

    /// <summary>
    /// Places a distribution bracket whose block is rotated to the axis angle, so local X runs
    /// along the distribution. The axis endpoints are stored so WithDistributionAxis can later
    /// detect and follow a moved distribution. The offsets stay zero because the bracket geometry
    /// is built from the distribution itself.
    /// </summary>
    internal static BlockReference InsertBracketMark(BlockTableRecord attachment, Transaction tr, ObjectId sourceId, BarCurveDocument document, Point3d position, BarMarkStyle style, int side)
    {
        var layout = new SavedLayout(2, 0, 0, "") { DistributionBracket = true, DistributionSide = side, DistributionAxisStartMm = Distribution(document).StartMm, DistributionAxisEndMm = Distribution(document).EndMm };
        layout = layout with { Fingerprint = SavedFingerprint(document, style, layout) };
        var block = CreateMarkBlockDefinition(attachment.Database, tr);
        WriteBarMarkBlock(block, tr, document, layout, style);
        var reference = new BlockReference(position, block.ObjectId);
        reference.SetDatabaseDefaults(attachment.Database);
        reference.Rotation = GetDistributionAngle(document);
        attachment.AppendEntity(reference);
        tr.AddNewlyCreatedDBObject(reference, true);
        EnsureRegApp(attachment.Database, tr);
        BeamOutlineHelper.SetLinkedId(reference, tr, OwnerKey, sourceId);
        WriteLayout(reference, tr, layout);
        return reference;
    }

    internal static List<Entity> BuildRotatedEntities(BarCurveDocument document, Point3d position, BarMarkStyle style, int side)
    {
        var local = BuildDistributionGeometry(document, style, side);
        // The rotation about the origin is applied first, then the displacement to position.
        var transform = Matrix3d.Displacement(position - Point3d.Origin) * Matrix3d.Rotation(GetDistributionAngle(document), Vector3d.ZAxis, Point3d.Origin);
        foreach (var entity in local) entity.TransformBy(transform);
        return local;
    }

    /// <summary>
    /// Builds bracket lines and labels in block-local drawing units from DistributionMarkLayout's
    /// millimetre output. When the axis points left, or straight down, the text gets an extra half
    /// turn and each label is mirrored inside its own box so it still reads left to right in the
    /// rotated block.
    /// </summary>
    private static List<Entity> BuildDistributionGeometry(BarCurveDocument document, BarMarkStyle style, int side)
    {
        double unit = document.DrawingUnitMm;
        Point3d World(Point2 p) => new(p.X / unit, p.Y / unit, 0);
        var layout = DistributionMarkLayout.Create(Distribution(document), document.Mark, document.DiameterMm, unit, style, side);
        var result = new List<Entity>();
        foreach (var (start, end) in layout.Lines) result.Add(new Line(World(start), World(end)) { Color = LayoutUnits.ToColor(style.LeaderColor) });
        var angle = GetDistributionAngle(document);
        bool reverse = Math.Cos(angle) < -1e-8 || Math.Abs(Math.Cos(angle)) < 1e-8 && Math.Sin(angle) < 0;
        DBText Text(string value, Point2 centre, TextHorizontalMode horizontal) => new()
        {
            TextString = value, Height = style.TextHeightMm / unit, Rotation = reverse ? Math.PI : 0, HorizontalMode = horizontal,
            VerticalMode = TextVerticalMode.TextVerticalMid, Position = World(centre), AlignmentPoint = World(centre), Color = LayoutUnits.ToColor(style.TextColor)
        };
        foreach (var label in layout.Labels) {
            // Mirrors x across the label box: MinX 0, MaxX 100 and x 30 give 70.
            Point2 Local(Point2 p) => reverse
                ? new(label.MinX + label.MaxX - p.X, p.Y) : p;
            var displayCentre = Local(label.CircleCentre);
            if (style.CircleMark) result.Add(new Circle(World(displayCentre), Vector3d.ZAxis, label.CircleRadius / unit) { Color = LayoutUnits.ToColor(style.CircleColor) });
            result.Add(Text(document.Mark, displayCentre, TextHorizontalMode.TextCenter));
            if (label.Text.Length > 0) result.Add(Text(label.Text.Replace("@", "∅"), Local(label.TextOrigin), TextHorizontalMode.TextLeft));
        }
        return result;
    }

    /// <summary>
    /// Makes a bracket follow its distribution. When the saved axis differs from the current one,
    /// the reference is rotated about the old start by the angle change, moved to the new start,
    /// and the new axis is saved. The side is then recomputed from where the reference sits
    /// relative to the current axis, using the same cross product as PlacementFor.
    /// </summary>
    private static SavedLayout WithDistributionAxis(BlockReference reference, Transaction tr, BarCurveDocument document, SavedLayout layout)
    {
        if (!layout.DistributionBracket || (document.Distribution is null && document.BarDistribution is null)) return layout;
        var distribution = Distribution(document);
        if (layout.DistributionAxisStartMm is not { } start || layout.DistributionAxisEndMm is not { } end) return layout;
        if (start != distribution.StartMm || end != distribution.EndMm) {
            double movedAngle = Math.Atan2(end.Y - start.Y, end.X - start.X);
            double relativeAngle = GetDistributionAngle(document) - movedAngle;
            double unit = document.DrawingUnitMm;
            var oldOrigin = new Point3d(start.X / unit, start.Y / unit, 0);
            var transform = Matrix3d.Displacement(new Point3d(distribution.StartMm.X / unit, distribution.StartMm.Y / unit, 0) - oldOrigin) * Matrix3d.Rotation(relativeAngle, Vector3d.ZAxis, oldOrigin);
            if (!reference.IsWriteEnabled) reference.UpgradeOpen();
            reference.TransformBy(transform);
            layout = layout with { DistributionAxisStartMm = distribution.StartMm, DistributionAxisEndMm = distribution.EndMm };
        }
        double angle = GetDistributionAngle(document);
        double sign = -(reference.Position.X * document.DrawingUnitMm - distribution.StartMm.X) * Math.Sin(angle)
            + (reference.Position.Y * document.DrawingUnitMm - distribution.StartMm.Y) * Math.Cos(angle);
        return layout with { DistributionSide = sign >= 0 ? 1 : -1 };
    }

    /// <summary>
    /// True only for block references with a readable layout record; a damaged record throws from
    /// Layout instead of giving false.
    /// </summary>
    internal static bool IsBarMarkBlock(Entity entity, Transaction tr)
    {
        return entity is BlockReference reference && Layout(reference, tr) is not null;
    }

    /// <summary>
    /// Places one mark counting several distinct source bars, between 1 and 10000 of them. The
    /// first source becomes the owner and the covering bar the target. knee is passed as the
    /// insertion point and position as the attachment point. MultiSources and the member links are
    /// written afterwards, on top of the layout InsertMarkForCurve stored.
    /// </summary>
    internal static BlockReference InsertMultiSourceMark(BlockTableRecord attachment, Transaction tr,
        IReadOnlyList<ObjectId> sourceIds, ObjectId coveringBarId, BarCurveDocument coveringDocument,
        Point3d position, Point3d knee, Point3d direction, BarMarkStyle style)
    {
        var target = sourceIds.Distinct().ToArray();
        int count = target.Length;
        if (count > 10000 || count == 0) throw new ArgumentException("The stirrup multi-bar lot mark requires 1–10000 source bars.");
        var coveringTarget = InsertMarkForCurve(attachment, tr, target[0], coveringDocument, knee, position, style, direction, coveringBarId);
        var layout = Layout(coveringTarget, tr)! with { MultiSources = target.Length };
        for (int i = 0; i < target.Length; i++) BeamOutlineHelper.SetLinkedId(coveringTarget, tr, MultiSourcePrefix + i.ToString(), target[i]);
        WriteLayout(coveringTarget, tr, layout);
        return coveringTarget;
    }

    /// <summary>
    /// Recomputes the quantity from the documents of the unique, live member polylines through
    /// MultiBarMarkLayout.CompatibleQuantity and drops distributions. Duplicate, erased or
    /// unreadable links are skipped rather than failing.
    /// </summary>
    private static BarCurveDocument ApplyMultiSourcePouch(BlockReference reference, Transaction tr,
        BarCurveDocument document, SavedLayout layout)
    {
        if (layout.MultiSources == 0) return document;
        var sources = new List<BarCurveDocument>();
        var expected = new HashSet<ObjectId>();
        for (int i = 0; i < layout.MultiSources; i++) {
            var id = BeamOutlineHelper.GetLinkedId(reference, tr, MultiSourcePrefix + i.ToString());
            if (id.IsNull || !id.IsValid || id.IsErased || !expected.Add(id) || tr.GetObject(id, OpenMode.ForRead) is not Polyline source) continue;
            if (BarCurveStorage.ReadDocument(source, tr, false) is { } member) sources.Add(member);
        }
        return document with { Quantity = MultiBarMarkLayout.CompatibleQuantity(document, sources), Distribution = null, BarDistribution = null };
    }

    /// <summary>
    /// Reads "#RRGGBB" from characters 1–2, 3–4 and 5–6: "#FF8000" gives 255, 128, 0. A shorter
    /// string throws.
    /// </summary>
    internal static Color ParseHexColor(string value) => Color.FromRgb(Convert.ToByte(value.Substring(1,2),16),Convert.ToByte(value.Substring(3,2),16),Convert.ToByte(value.Substring(5,2),16));

    /// <summary>
    /// Placement saved as JSON on each mark. AnchorX/Y is the leader attachment relative to the
    /// block origin (the knee), in drawing units. Fingerprint is compared by RefreshMarks.
    /// </summary>
    private sealed record SavedLayout(int Version, double AnchorX, double AnchorY, string Fingerprint)
    {
        public bool CrossSectionTarget { get; init; }
        public int MultiSources { get; init; }
        public bool DistributionBracket { get; init; }
        /// <summary>
        /// Side of the distribution axis for the bracket: 1 or -1, with 1 as the default.
        /// </summary>
        public int DistributionSide { get; init; } = 1;
        /// <summary>
        /// Axis endpoints in millimetres at the time of the last placement, compared with the
        /// current distribution to detect a move.
        /// </summary>
        public Point2? DistributionAxisStartMm { get; init; }
        public Point2? DistributionAxisEndMm { get; init; }
        public int SectionMembers { get; init; }
        /// <summary>
        /// Millimetres per drawing unit for section marks; it replaces the document unit through
        /// WithCrossSectionPouch.
        /// </summary>
        public double SectionUnitMm { get; init; }
        /// <summary>
        /// Block-local member anchors in drawing units.
        /// </summary>
        public Point2[]? SectionAnchors { get; init; }
        /// <summary>
        /// Attachment point in the target section block's local frame divided by its plan factor.
        /// </summary>
        public Point2? DetailAnchor { get; init; }
        /// <summary>
        /// Offset of a point giving the text direction, relative to the block origin; both parts
        /// are set or both are null.
        /// </summary>
        public double? DirectionX { get; init; }
        public double? DirectionY { get; init; }
    }
}
