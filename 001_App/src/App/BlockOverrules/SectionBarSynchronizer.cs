using App.BeamOutlines;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;

namespace App.BlockOverrules;

/// <summary>
/// Keeps the section circles of a link (the bars its section cuts) in step with the bars that
/// reference it: the link's SectionBars list, and one circle per bar linked to the link and to its bar.
/// </summary>
internal static class SectionBarSynchronizer
{
    private const string OwnerKey = "VELLAVIA_GALBETOR_SECTION_CIRCLE_OWNER";

    internal static ObjectId FindOwnerId(Circle sectionCircle, Transaction transaction) =>
        BeamOutlineHelper.GetLinkedId(sectionCircle, transaction, OwnerKey);

    internal static bool HasOwner(Circle circle, Transaction transaction) => !FindOwnerId(circle, transaction).IsNull;

    /// <summary>
    /// The link with its section bars refreshed from the bars of its space that reference it:
    /// listed bars take their live mark, diameter and row, unlisted ones are added.
    /// </summary>
    internal static BarCurveDocument WithSectionBars(Polyline polyline, Transaction transaction, BarCurveDocument original)
    {
        var live = new Dictionary<string, BarCurveDocument>(StringComparer.OrdinalIgnoreCase);
        // A native copy carries its source's id until it is reconciled; the first holder counts.
        foreach (var (_, bar) in ReferencingBars((BlockTableRecord)transaction.GetObject(polyline.OwnerId, OpenMode.ForRead), transaction, original.EntityId))
            live.TryAdd(bar.EntityId, bar);
        if (live.Count == 0) return original;
        var bars = original.SectionBars
            .Select(s => live.TryGetValue(s.EntityId, out var bar) ? s with { Mark = bar.Mark, DiameterMm = bar.DiameterMm, Row = bar.SectionReference!.Row } : s)
            .ToList();
        bars.AddRange(live.Values.Where(b => !bars.Any(s => string.Equals(s.EntityId, b.EntityId, StringComparison.OrdinalIgnoreCase)))
            .Select(b => new SectionBarSource(b.EntityId, b.Mark, b.DiameterMm, b.Quantity, b.SectionReference!.Row)));
        return original with { SectionBars = bars };
    }

    /// <summary>The section circles of the link in millimetres, coloured like their bars.</summary>
    internal static IEnumerable<SectionBarCircle> BuildSectionCircles(Polyline view, Transaction tr, BarCurveDocument stirrup)
    {
        var document = WithSectionBars(view, tr, stirrup);
        if (document.SectionBars.Count == 0) return [];
        var sources = SourceIds((BlockTableRecord)tr.GetObject(view.OwnerId, OpenMode.ForRead), tr);
        return LongitudinalSectionLayout.Create(document).Select((circle, index) => circle with
        {
            ColorHex = sources.TryGetValue(circle.SourceEntityId, out var id)
                ? CrossSectionLinks.GetStirrupColorHex((Entity)tr.GetObject(id, OpenMode.ForRead), tr) : null,
            PlacementKey = $"{view.Handle}:{index}"
        }).ToArray();
    }

    /// <summary>
    /// Checks that the section of the link a bar references can still hold it as edited; throws
    /// the layout's error otherwise. Nothing is written.
    /// </summary>
    internal static void RebuildSectionLayout(Database database, BarCurveDocument candidate)
    {
        if (candidate.SectionReference is not { } reference) return;
        using var transaction = database.TransactionManager.StartTransaction();
        foreach (var (polyline, link) in Bars(database, transaction))
        {
            if (!string.Equals(link.EntityId, reference.StirrupEntityId, StringComparison.OrdinalIgnoreCase)) continue;
            var merged = WithSectionBars(polyline, transaction, link);
            var entry = new SectionBarSource(candidate.EntityId, candidate.Mark, candidate.DiameterMm, candidate.Quantity, reference.Row);
            LongitudinalSectionLayout.Create(merged with
            {
                SectionBars = [.. merged.SectionBars.Where(s => !string.Equals(s.EntityId, candidate.EntityId, StringComparison.OrdinalIgnoreCase)), entry]
            });
            return;
        }
    }

    /// <summary>
    /// Brings every link of the space and its circles up to date; returns the number of links
    /// whose data or circles changed.
    /// </summary>
    internal static int SyncSectionBars(BlockTableRecord layout, Transaction transaction2)
    {
        int modified = 0;
        var circles = layout.Cast<ObjectId>()
            .Where(id => !id.IsErased && transaction2.GetObject(id, OpenMode.ForRead) is Circle)
            .Select(id => (Circle)transaction2.GetObject(id, OpenMode.ForRead))
            .Where(c => HasOwner(c, transaction2)).ToList();
        var sources = SourceIds(layout, transaction2);
        foreach (var id in layout.Cast<ObjectId>().ToArray())
        {
            if (id.IsErased || transaction2.GetObject(id, OpenMode.ForRead) is not Polyline polyline
                || !BarCurveStorage.HasDocument(polyline, transaction2)
                || BarCurveStorage.ReadDocument(polyline, transaction2, false) is not { StirrupShape: not null } link) continue;
            var updated = WithSectionBars(polyline, transaction2, link);
            bool changed = false;
            if (!updated.SectionBars.SequenceEqual(link.SectionBars))
            {
                polyline.UpgradeOpen();
                BarCurveStorage.SaveDocument(polyline, transaction2, updated, refreshGeometry: false);
                changed = true;
            }
            IReadOnlyList<SectionBarCircle> wanted;
            // A link that can no longer hold its bars keeps the circles it has; the bar editor
            // refuses such an edit through RebuildSectionLayout.
            try { wanted = updated.SectionBars.Count == 0 ? [] : LongitudinalSectionLayout.Create(updated); }
            catch (ArgumentException) { if (changed) modified++; continue; }
            var owned = circles.Where(c => FindOwnerId(c, transaction2) == polyline.ObjectId).ToList();
            double unit = updated.DrawingUnitMm;
            // The circles stand when each wanted circle has one at its centre and size.
            bool same = owned.Count == wanted.Count && wanted.All(w => owned.Any(c =>
                c.Center.DistanceTo(new Point3d(w.CenterMm.X / unit, w.CenterMm.Y / unit, 0)) < 1e-6 && Math.Abs(c.Radius - w.DiameterMm / 2 / unit) < 1e-9));
            if (!same)
            {
                foreach (var circle in owned) { circle.UpgradeOpen(); circle.Erase(); }
                foreach (var w in wanted)
                {
                    var circle = new Circle(new Point3d(w.CenterMm.X / unit, w.CenterMm.Y / unit, 0), Vector3d.ZAxis, w.DiameterMm / 2 / unit);
                    circle.SetDatabaseDefaults(layout.Database);
                    circle.LayerId = polyline.LayerId;
                    if (!layout.IsWriteEnabled) layout.UpgradeOpen();
                    layout.AppendEntity(circle);
                    transaction2.AddNewlyCreatedDBObject(circle, true);
                    BeamOutlineHelper.SetLinkedId(circle, transaction2, OwnerKey, polyline.ObjectId);
                    if (sources.TryGetValue(w.SourceEntityId, out var source))
                        BeamOutlineHelper.SetLinkedId(circle, transaction2, Localization.Messages.SectionBarLinkKey(), source);
                }
                changed = true;
            }
            if (changed) modified++;
        }
        return modified;
    }

    private static IEnumerable<(Polyline Polyline, BarCurveDocument Document)> Bars(BlockTableRecord space, Transaction transaction)
    {
        foreach (ObjectId id in space)
            if (!id.IsErased && transaction.GetObject(id, OpenMode.ForRead) is Polyline polyline && BarCurveStorage.HasDocument(polyline, transaction)
                && BarCurveStorage.ReadDocument(polyline, transaction, false) is { } document)
                yield return (polyline, document);
    }

    private static IEnumerable<(Polyline Polyline, BarCurveDocument Document)> Bars(Database database, Transaction transaction)
    {
        foreach (ObjectId id in (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))
            if (transaction.GetObject(id, OpenMode.ForRead) is BlockTableRecord { IsLayout: true } space)
                foreach (var bar in Bars(space, transaction)) yield return bar;
    }

    private static IEnumerable<(Polyline Polyline, BarCurveDocument Document)> ReferencingBars(BlockTableRecord space, Transaction transaction, string linkId) =>
        Bars(space, transaction).Where(b => string.Equals(b.Document.SectionReference?.StirrupEntityId, linkId, StringComparison.OrdinalIgnoreCase));

    private static Dictionary<string, ObjectId> SourceIds(BlockTableRecord space, Transaction transaction)
    {
        var ids = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        foreach (var (polyline, document) in Bars(space, transaction)) ids.TryAdd(document.EntityId, polyline.ObjectId);
        return ids;
    }
}
