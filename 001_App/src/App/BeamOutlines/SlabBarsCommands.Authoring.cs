/*
 * Keeps a slab rebar area outline and its hidden source bar polyline consistent. The outline links
 * to the bar through source slot zero, and the bar links back through its owner slot. Reading and
 * validation compare the bar's stored document with the placement template, checking detailing
 * properties and a path shifted so its first point is the origin. PlaceRebarGroup creates or
 * reuses both entities, picks a free mark when needed, writes the bar document and the area
 * record, links the two, and places the rebars. TryRebuildRebar reruns that placement only when
 * the source bar no longer matches the stored placement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using App.BlockOverrules;
using Localization;
using GalbeTor.Cad;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
using GalbeTor.UI.Settings;

namespace App.BeamOutlines;

internal static class RebarSourceOps
{
    internal const string Slot = "SOURCE";

    /// <summary>
    /// Returns the polyline linked from the outline's slot zero, which is the source bar. A null or
    /// erased link, or one that is not a polyline, throws.
    /// </summary>
    internal static Polyline RequireOutline(Polyline outline, Transaction transaction)
    {
        var objectId = BeamOutlineHelper.GetLinkedId(outline, transaction, Messages.SourceSlotPrefix() + "0");
        return !objectId.IsNull && !objectId.IsErased &&
            transaction.GetObject(objectId, OpenMode.ForRead) is Polyline source
                ? source
                : throw new ArgumentException(Messages.SourceOutlineMissing());
    }

    /// <summary>
    /// Puts the quantity back to 1 and clears the area id and both distributions, so a bar document
    /// can be compared with or stored as a placement template.
    /// </summary>
    internal static BarCurveDocument ResetForTemplate(BarCurveDocument template) =>
        template with
        {
            Quantity = 1,
            SlabRebarAreaId = null,
            Distribution = null,
            BarDistribution = null
        };

    /// <summary>
    /// Shifts every segment by the first segment's start, so the same shape at another position
    /// compares equal; a line from (500,200) to (1500,200) becomes (0,0) to (1000,0). At least one
    /// segment is required.
    /// </summary>
    private static IReadOnlyList<BarPathSegment> NormalizePath(BarCurveDocument template)
    {
        var anchor = template.Segments[0].StartMm;
        Point2 Relative(Point2 p) => new(p.X - anchor.X, p.Y - anchor.Y);
        return template.Segments.Select(s => s with
        {
            StartMm = Relative(s.StartMm),
            EndMm = Relative(s.EndMm),
            CenterMm = s.CenterMm is { } center ? Relative(center) : null
        }).ToArray();
    }

    /// <summary>
    /// Templates match when all listed detailing properties are equal and the normalized paths have
    /// the same length, kinds and directions, with points within 1e-6 mm. An arc centre must be
    /// present on both sides or on neither.
    /// </summary>
    private static bool CompatibleTemplate(BarCurveDocument first, BarCurveDocument second)
    {
        static bool Near(Point2 first, Point2 second) => first.DistanceTo(second) < 0.000001;
        var firstPath = NormalizePath(first);
        var secondPath = NormalizePath(second);
        return first.DiameterMm == second.DiameterMm &&
            first.SteelGrade == second.SteelGrade && first.Mark == second.Mark &&
            first.StartHookDegrees == second.StartHookDegrees &&
            first.FinishHookDegrees == second.FinishHookDegrees &&
            first.StartHookTailMm == second.StartHookTailMm &&
            first.FinishHookTailMm == second.FinishHookTailMm &&
            first.StandardProfileId == second.StandardProfileId &&
            first.HookDetailingRole == second.HookDetailingRole &&
            first.StandardEdition == second.StandardEdition &&
            first.StandardJurisdiction == second.StandardJurisdiction &&
            firstPath.Count == secondPath.Count && firstPath.Zip(secondPath).All(pair =>
                pair.First.Kind == pair.Second.Kind &&
                pair.First.CounterClockwise == pair.Second.CounterClockwise &&
                Near(pair.First.StartMm, pair.Second.StartMm) &&
                Near(pair.First.EndMm, pair.Second.EndMm) &&
                (pair.First.CenterMm is { } firstCenter
                    ? pair.Second.CenterMm is { } secondCenter && Near(firstCenter, secondCenter)
                    : pair.Second.CenterMm is null));
    }

    /// <summary>
    /// Returns the stored model unchanged when there is no placement, when existing-bar mode is
    /// set, or when the source bar still matches the template and element id. Otherwise it adopts
    /// the source bar's template, grade, element id, diameter and angle.
    /// </summary>
    internal static SlabRebarDocument ReadRebarDocument(Polyline outline, SlabRebarStore.Record record,
        Transaction transaction)
    {
        var model = SlabRebarStore.BuildDocument(outline, record);
        var placement = model.SourcePlacement;
        if (placement is null)
            return model;
        if (placement.PlacementMode == Messages.ExistingBarPositionMode())
            return model;
        var bar = BarCurveStorage.ReadDocument(RequireOutline(outline, transaction), transaction, true) ??
            throw new ArgumentException(Messages.SourceCurveMissing());
        var template = ResetForTemplate(bar);
        if (CompatibleTemplate(template, placement.Template) && bar.ElementId == model.ElementId)
            return model;

        // The bar's diameter and primary angle define the active direction, while the spacing is
        // kept from the layout; the other direction is switched off.
        var axis = new SlabRebarDirection
        {
            Enabled = true,
            DiameterMm = bar.DiameterMm,
            AngleDegrees = GetPrimaryAngleDegrees(bar),
            MaximumSpacingMm = placement.Layout.MaximumSpacingMm
        };
        return model with
        {
            SourcePlacement = placement with { Template = template },
            SteelGrade = bar.SteelGrade,
            ElementId = bar.ElementId,
            Direction1 = placement.Direction == 1 ? axis : model.Direction1 with { Enabled = false },
            Direction2 = placement.Direction == 2 ? axis : model.Direction2 with { Enabled = false }
        };
    }

    /// <summary>
    /// Uses the longest line segment, or the first segment when there is no line. A segment from
    /// (0,0) to (0,1000) gives 90; Atan2 keeps the result between -180 and 180 degrees.
    /// </summary>
    internal static double GetPrimaryAngleDegrees(BarCurveDocument bar)
    {
        var segment = bar.Segments.Where(s => s.Kind == Messages.LineSegmentKind())
            .OrderByDescending(s => s.StartMm.DistanceTo(s.EndMm)).FirstOrDefault() ?? bar.Segments[0];
        return Math.Atan2(
            segment.EndMm.Y - segment.StartMm.Y, segment.EndMm.X - segment.StartMm.X) * 180 / Math.PI;
    }

    /// <summary>
    /// Confirms the source bar belongs to this area. Its area id, entity id and mark must match,
    /// its quantity must equal the planned member count, its template must be compatible, and its
    /// owner link must point back to this outline; any mismatch throws.
    /// </summary>
    internal static Dictionary<string, Polyline> ValidateAndMapOutline(
        Polyline outline, SlabRebarStore.Record record, SlabRebarDocument model, Transaction transaction)
    {
        var source = RequireOutline(outline, transaction);
        var bar = BarCurveStorage.ReadDocument(source, transaction, true) ??
            throw new ArgumentException(Messages.SourceCurveMissing());
        var Plan = SlabRebarPlanner.Plan(model);
        var placement = model.SourcePlacement;
        if (bar.SlabRebarAreaId != model.Id || bar.EntityId != placement.Template.EntityId ||
            bar.Mark != placement.Template.Mark || bar.Quantity != Plan.Members.Count ||
            !CompatibleTemplate(bar, placement.Template) ||
            BeamOutlineHelper.GetLinkedId(source, transaction, Messages.OwnerSlotKey()) != outline.ObjectId)
            throw new ArgumentException(Messages.SourceAreaMismatch());
        return new() { [Messages.SourcePartKey()] = source };
    }

    internal static Polyline PlaceRebarGroup(
        BlockTableRecord space, Transaction transaction, SlabRebarDocument document,
        SlabRebarLayout Plan, GalbeTorSettings settings, HashSet<string> reserved,
        Polyline? outline, SlabRebarStore.Record? previous, Dictionary<string, Polyline>? old,
        Polyline? controlContour, ObjectId objectId)
    {
        var placement = document.SourcePlacement;
        var template = placement.Template;
        // The position counts as unchanged when the previous template is compatible with the new
        // one and both trims are equal.
        var inPlace = previous?.Model.SourcePlacement is { } previousPlacement &&
            BarPositionChange.Compatible(previousPlacement.Template, template) &&
            previousPlacement.StartTrimMm == placement.StartTrimMm &&
            previousPlacement.EndTrimMm == placement.EndTrimMm;
        // When a changed position keeps a reserved mark, the lowest free number is taken instead;
        // with reserved {"1","2","4"}, the result is "3".
        if (previous is not null && !inPlace && reserved.Contains(template.Mark))
        {
            var next = 1;
            while (reserved.Contains(next.ToString(CultureInfo.InvariantCulture))) next++;
            template = template with { Mark = next.ToString(CultureInfo.InvariantCulture) };
            placement = placement with { Template = template };
            document = document with { SourcePlacement = placement };
        }
        // A new outline copies the control contour with its bulges, or else the boundary in
        // millimetres divided by the drawing unit; 3000 mm at 10 mm per unit gives 300.
        if (outline is null)
        {
            outline = new Polyline();
            outline.SetDatabaseDefaults(space.Database);
            if (controlContour is not null)
            {
                for (var v = 0; v < controlContour.NumberOfVertices; v++)
                    outline.AddVertexAt(outline.NumberOfVertices, controlContour.GetPoint2dAt(v),
                        controlContour.GetBulgeAt(v), 0, 0);
            }
            else
            {
                foreach (var vertex in document.Boundary.Outer)
                    outline.AddVertexAt(outline.NumberOfVertices, new Point2d(
                        vertex.X / document.DrawingUnitMm, vertex.Y / document.DrawingUnitMm), 0, 0, 0);
            }

            outline.Closed = true;
            space.AppendEntity(outline);
            transaction.AddNewlyCreatedDBObject(outline, true);
        }
        else if (!outline.IsWriteEnabled)
        {
            outline.UpgradeOpen();
        }

        Polyline bar;
        // The bar comes from the old map, then from the given id, and only otherwise is created.
        // Only a new bar gets a fresh entity id and a mark (kept when the position is unchanged),
        // and the plan is redone because the document changed.
        if (old?.TryGetValue(Messages.SourcePartKey(), out var existing) == true)
            bar = existing;
        else if (!objectId.IsNull)
            bar = (Polyline)transaction.GetObject(objectId, OpenMode.ForRead);
        else
        {
            var next = 1;
            while (reserved.Contains(next.ToString(CultureInfo.InvariantCulture))) next++;
            template = template with
            {
                EntityId = Guid.NewGuid().ToString(),
                Mark = inPlace ? template.Mark : next.ToString(CultureInfo.InvariantCulture)
            };
            placement = placement with { Template = template };
            document = document with { SourcePlacement = placement };
            Plan = SlabRebarPlanner.Plan(document);
            bar = new Polyline();
            bar.SetDatabaseDefaults(space.Database);
            space.AppendEntity(bar);
            transaction.AddNewlyCreatedDBObject(bar, true);
        }
        // A locked layer stops the operation before the bar is opened for write.
        if (((LayerTableRecord)transaction.GetObject(bar.LayerId, OpenMode.ForRead)).IsLocked)
            throw new ArgumentException(Messages.SlabBarsLayerLocked());

        var sourceElement = BarCurveStorage.HasDocument(bar, transaction)
            ? BarCurveStorage.ReadDocument(bar, transaction, true)
            : null;
        // A bar already owned by another area is refused; a bar with no document or no area id is
        // accepted.
        if (sourceElement?.SlabRebarAreaId is { } otherArea && otherArea != document.Id)
            throw new ArgumentException(Messages.SourceOwnedByOtherArea());
        if (!bar.IsWriteEnabled) bar.UpgradeOpen();
        // The stored bar carries the area's total member count as its quantity and uses the first
        // member's path as its geometry.
        var source = template with
        {
            Quantity = Plan.Members.Count, DrawingUnitMm = document.DrawingUnitMm,
            SlabRebarAreaId = document.Id, ElementId = document.ElementId,
            ElementGroup = document.ElementId is null ? Messages.SlabBarsGroup() : document.Name, NominalCoverMm = document.CoverMm,
            Segments = Plan.Members[0].Path
        };
        source = CatalogueStore.LoadCatalogue(space.Database, transaction).Resolve(source);
        source.Validate();
        PolylineConverter.ApplyToPolyline(bar, source);
        GalbeTorCommands.ApplyBarStyle(bar, settings, true, Messages.ReinforcementLayer());
        bar.Visible = false;
        // A bar without a stored document gets a first write; an existing document is saved over.
        if (sourceElement is null)
            BarCurveStorage.WriteDocument(bar, transaction, source);
        else
            BarCurveStorage.SaveDocument(bar, transaction, source, true, true);
        // These two-way links are what RequireOutline follows and what ValidateAndMapOutline
        // checks.
        BeamOutlineHelper.SetLinkedId(bar, transaction, Messages.OwnerSlotKey(), outline.ObjectId);
        BeamOutlineHelper.SetLinkedId(outline, transaction, Messages.SourceSlotPrefix() + "0", bar.ObjectId);
        // Every distinct member shape maps to the single source mark.
        var classes = Plan.Members.Select(m => m.ShapeKey).Distinct().ToDictionary(k => k, _ => source.Mark);
        SlabRebarStore.WriteRecord(outline, transaction,
            new SlabRebarStore.Record(document, [Messages.SourcePartKey()], classes)
            { TagPositions = previous?.TagPositions ?? [] });
        outline.Visible = false;
        SlabRebarPlacement.PlaceSlabRebar(space, transaction, outline, settings);
        return outline;
    }

    /// <summary>
    /// Finds the area outline that owns the given source bar and plans that area using the bar's
    /// grade, diameter, angle and reset template. Missing entities or a missing placement return
    /// quietly; existing-bar placements throw.
    /// </summary>
    internal static void UpdateSourceBar(
        Database database, ObjectId sourceId, BarCurveDocument bar)
    {
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        if (sourceId.IsNull || sourceId.IsErased ||
            transaction.GetObject(sourceId, OpenMode.ForRead) is not Polyline source) return;
        var outlineId = SlabRebarStore.GetOrCreateRecordId(source, transaction);
        if (outlineId.IsNull || outlineId.IsErased ||
            transaction.GetObject(outlineId, OpenMode.ForRead) is not Polyline outline) return;
        var model = SlabRebarStore.ReadRecord(outline, transaction)?.Model;
        var placement = model?.SourcePlacement;
        if (placement is null)
            return;
        if (placement.PlacementMode == Messages.ExistingBarPositionMode())
            throw new ArgumentException(Messages.ExistingBarsNotEditable());
        var axis = (placement.Direction == 1 ? model!.Direction1 : model!.Direction2) with
        {
            DiameterMm = bar.DiameterMm, AngleDegrees = GetPrimaryAngleDegrees(bar)
        };
        SlabRebarPlanner.Plan(model with
        {
            SteelGrade = bar.SteelGrade, SourcePlacement = placement with { Template = ResetForTemplate(bar) },
            Direction1 = placement.Direction == 1 ? axis : model.Direction1,
            Direction2 = placement.Direction == 2 ? axis : model.Direction2
        });
    }

    /// <summary>
    /// Returns false when there is no placement, when existing-bar mode is set, or when the source
    /// bar still matches the template, the station count and the element id. Otherwise it rebuilds
    /// the group from the re-read document and returns true.
    /// </summary>
    internal static bool TryRebuildRebar(
        BlockTableRecord space, Transaction transaction, Polyline outline,
        SlabRebarStore.Record record, GalbeTorSettings settings)
    {
        var placement = record.Model.SourcePlacement;
        if (placement is null || placement.PlacementMode == Messages.ExistingBarPositionMode())
            return false;
        var source = RequireOutline(outline, transaction);
        var sourceRecord = BarCurveStorage.ReadDocument(source, transaction, true) ??
            throw new ArgumentException(Messages.SourceBarMissing());
        if (CompatibleTemplate(sourceRecord, placement.Template) &&
            sourceRecord.Quantity == placement.Layout.StationsMm().Count &&
            sourceRecord.ElementId == record.Model.ElementId) return false;
        var document = ReadRebarDocument(outline, record, transaction);
        var Plan = SlabRebarPlanner.Plan(document);
        // An empty reserved set means the existing mark is never replaced, and passing the current
        // outline and bar means both are reused rather than created.
        PlaceRebarGroup(
            space, transaction, document, Plan, settings, [], outline, record,
            new() { [Messages.SourcePartKey()] = source }, null, ObjectId.Null);
        return true;
    }
}
