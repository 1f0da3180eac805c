/*
 * Persists a slab rebar area on its closed outline polyline and keeps the outline and its bar
 * polylines consistent. WriteRebarLayout assigns marks per shape and reuses or creates one hidden
 * polyline per planned member. It links each bar to the outline under OwnerKey and the outline to
 * each bar under MemberPrefix plus its index, then stores a JSON Record through WriteRecord.
 * ReadRecord reads that Record back and rejects malformed data, and BuildDocument reframes the
 * stored model onto the outline's current geometry. CollectBarPolylines then matches existing bars
 * to the reframed plan slot by slot, so a later rewrite can pass them in as oldMembers.
 */
using System.Text.Json;
using App.BlockOverrules;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Cad;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
namespace App.BeamOutlines;
internal static class SlabRebarStore
{
    /// <summary>
    /// Key names the Xrecord in the outline's extension dictionary that holds the JSON Record;
    /// OwnerKey is the link name each bar carries back to its outline.
    /// </summary>
    private const string Key = "PNZ_GALBETOR_SLAB_REBAR", OwnerKey = "PNZ_GALBETOR_SLAB_REBAR_OWNER";
    /// <summary>
    /// Suffixed with a member's index in Record.Slots, giving the outline one link per bar; writers
    /// and readers both format the index with invariant culture so the names match.
    /// </summary>
    internal const string MemberPrefix = "PNZ_GALBETOR_SLAB_MEMBER_";
    /// <summary>
    /// When the entity has no Record of its own it is treated as a bar, and the id comes from its
    /// OwnerKey link; otherwise the entity's own id is returned.
    /// </summary>
    internal static ObjectId GetOrCreateRecordId(Entity outline, Transaction transaction)
        => ReadRecord(outline, transaction) is null
            ? BeamOutlineHelper.GetLinkedId(outline, transaction, OwnerKey)
            : outline.ObjectId;
    /// <summary>
    /// Returns null when there is no extension dictionary or no entry under Key; data that is
    /// present but malformed raises FormatException instead.
    /// </summary>
    internal static Record? ReadRecord(Entity outline, Transaction transaction)
    {
        if (outline.ExtensionDictionary.IsNull)
            return null;
        var extension = (DBDictionary)transaction.GetObject(outline.ExtensionDictionary, OpenMode.ForRead);
        if (!extension.Contains(Key))
            return null;
        var buffer = ((Xrecord)transaction.GetObject(
            extension.GetAt(Key), OpenMode.ForRead)).Data;
        try
        {
            // WriteRecord stores the JSON in 200-character text chunks, so a 450-character string
            // arrives as three values of 200, 200 and 50 characters that are concatenated in
            // order.
            var values = buffer?.AsArray() ?? [];
            // The 20000-chunk cap bounds the JSON at 4,000,000 characters before deserialising;
            // any value that is not a text string marks the record corrupt.
            if (values.Length > 20000 || values.Any(v =>
                v.TypeCode != (short)DxfCode.Text || v.Value is not string))
                throw new FormatException("Slab rebar area metadata corrupt");
            var record = JsonSerializer.Deserialize<Record>(
                string.Concat(values.Select(v => (string)v.Value!)))
                ?? throw new FormatException("Slab rebar area metadata corrupt");
            record.Model.Validate();
            // Slots must be distinct under ordinal comparison, because each slot is matched to
            // exactly one outline link index and one result entry in CollectBarPolylines.
            if (record.Slots is null || record.Slots.Length > 5000 ||
                record.Slots.Distinct(StringComparer.Ordinal).Count() != record.Slots.Length ||
                record.Marks is null)
                throw new FormatException("Slab rebar area metadata corrupt");
            // Tag positions may only use keys 1 or 2, so there are at most two, and both
            // coordinates must be finite.
            if (record.TagPositions is null || record.TagPositions.Count > 2 ||
                record.TagPositions.Any(p => p.Key is not (1 or 2) ||
                    !double.IsFinite(p.Value.X) || !double.IsFinite(p.Value.Y)))
                throw new FormatException("Slab rebar area metadata corrupt");
            return record;
        }
        finally { buffer?.Dispose(); }
    }
    internal static SlabRebarDocument BuildDocument(Polyline polyline, Record record)
    {
        // Rejects an outline that is open, lies more than 1e-5 off elevation zero or whose normal
        // differs from +Z by more than 1e-8; otherwise its current shape is approximated and the
        // stored model is reframed onto it.
        if (!polyline.Closed ||
            Math.Abs(polyline.Elevation) > 1e-5 ||
            (polyline.Normal - Vector3d.ZAxis).Length > 1e-8)
            throw new ArgumentException("Slab rebar area outline changed");
        var outer = PolylineApproximator.ApproximatePolyline(
            polyline, Matrix3d.Identity, record.Model.DrawingUnitMm, 0d);
        return SlabRebarFrame.Reframe(record.Model, outer);
    }
    internal static Dictionary<string, Polyline> CollectBarPolylines(
        Polyline outline, Record record, SlabRebarDocument reframed,
        Transaction transaction, bool allowMissing = false)
    {
        // Source placements other than perpendicular copies keep their own bar mapping in
        // RebarSourceOps; only generated plans and perpendicular copies are matched here.
        if (reframed.SourcePlacement is not null &&
            reframed.SourcePlacement.PlacementMode != "PerpendicularCopies")
            return RebarSourceOps.ValidateAndMapOutline(
                outline, record, reframed, transaction);
        // The new plan, built from the reframed model, supplies paths and diameters to check
        // against. The old plan, built from the stored model, supplies the shape keys that index
        // the recorded marks.
        var newPlan = SlabRebarPlanner.Plan(reframed).Members
            .ToDictionary(member => member.Slot);
        var oldPlan = SlabRebarPlanner.Plan(record.Model).Members
            .ToDictionary(member => member.Slot);
        var result = new Dictionary<string, Polyline>();
        // Counts slots whose bar is missing but tolerated by allowMissing; they still count toward
        // the plan size check after the loop.
        var regenerated = 0;
        // Filled at most once, and only when some slot's outline link fails; the unclaimed-bar
        // check after the loop runs only if it was filled.
        List<Polyline>? liveBars = null;
        // Accepts a candidate only if its metadata names this area and its geometry validates
        // against the planned path. A validation failure returns false instead of throwing, so
        // other candidates can still be tried.
        bool TryApplyBarPath(Polyline candidate, SlabRebarMember member)
        {
            var document = BarCurveStorage.ReadDocument(candidate, transaction, false);
            if (document is null || document.SlabRebarAreaId != record.Model.Id)
                return false;
            try
            {
                PolylineConverter.ValidatePolyline(candidate, document with { Segments = member.Path });
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
        // Slot i is found through link MemberPrefix+i because WriteRebarLayout stores Slots in
        // layout member order and links bars by that same index.
        for (var index = 0; index < record.Slots.Length; index++)
        {
            var slot = record.Slots[index];
            var link = BeamOutlineHelper.GetLinkedId(outline, transaction, MemberPrefix +
                index.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (!newPlan.TryGetValue(slot, out var planned))
                throw new ArgumentException(
                    $"Planned slab bar is missing: {slot}.");
            // A link that is null, invalid, erased or not a polyline falls back to a search of the
            // outline's block.
            var bar = !link.IsNull && link.IsValid && !link.IsErased
                ? transaction.GetObject(link, OpenMode.ForRead) as Polyline
                : null;
            if (bar is null)
            {
                // Gathers every non-erased polyline in the outline's owner block, other than the
                // outline itself, whose OwnerKey link points at this outline.
                liveBars ??= ((BlockTableRecord)transaction.GetObject(
                    outline.OwnerId, OpenMode.ForRead))
                    .Cast<ObjectId>()
                    .Where(candidate => !candidate.IsErased)
                    .Select(candidate => transaction.GetObject(candidate, OpenMode.ForRead))
                    .OfType<Polyline>()
                    .Where(candidate => candidate.ObjectId != outline.ObjectId &&
                        BeamOutlineHelper.GetLinkedId(candidate, transaction, OwnerKey) ==
                            outline.ObjectId)
                    .ToList();
                // Bars already claimed by an earlier slot are skipped so one polyline cannot fill
                // two slots.
                var relocated = liveBars
                    .Where(candidate =>
                        !result.Values.Any(used => used.ObjectId == candidate.ObjectId) &&
                        TryApplyBarPath(candidate, planned))
                    .ToArray();
                // Two candidates that both fit the same planned path cannot be told apart, so the
                // match is refused.
                if (relocated.Length > 1)
                    throw new ArgumentException(
                        $"Slab rebar has ambiguous owned bar identity: {slot}.");
                bar = relocated.SingleOrDefault();
                if (bar is null)
                {
                    if (!allowMissing)
                        throw new MissingSlotException(slot);
                    ++regenerated;
                    continue;
                }
            }
            // Even a directly linked bar must sit in the outline's block and link back to it.
            if (bar.OwnerId != outline.OwnerId ||
                BeamOutlineHelper.GetLinkedId(bar, transaction, OwnerKey) != outline.ObjectId)
                throw new ArgumentException(
                    "Slab rebar bar identity changed.");
            var actual = BarCurveStorage.ReadDocument(bar, transaction, false)
                ?? throw new ArgumentException("Slab rebar bar metadata is missing.");
            if (actual.SlabRebarAreaId != record.Model.Id)
                throw new ArgumentException(
                    "Slab rebar bar belongs to another area.");
            // The mark is checked through the old plan's shape key, while diameter, description
            // and path come from the new plan. Any mismatch raises ArgumentException instead of
            // adopting the bar. Non-perpendicular bars must also be one segment that is not an
            // arc.
            if (!oldPlan.TryGetValue(slot, out var oldMember) ||
                !record.Marks.TryGetValue(oldMember.ShapeKey, out var expectedMark) ||
                actual.Mark != expectedMark ||
                actual.DiameterMm != planned.DiameterMm ||
                actual.Description != Description(reframed, planned) ||
                actual.Quantity != 1 ||
                actual.SteelGrade != reframed.SteelGrade ||
                actual.ReinforcementRole != (reframed.SourcePlacement?.PlacementMode == "PerpendicularCopies" ? reframed.SourcePlacement.Template.ReinforcementRole : BarCurveDocument.ReinforcementRoleMain) ||
                actual.Distribution is not null ||
                actual.BarDistribution is not null ||
                (reframed.SourcePlacement?.PlacementMode != "PerpendicularCopies" &&
                (actual.Segments.Count != 1 || actual.Segments[0].Kind == "arc")) ||
                actual.ElementId != reframed.ElementId)
                throw new ArgumentException(
                    "Slab rebar bar identity changed.");
            // Perpendicular copies must also carry the template's hook angles and tail lengths at
            // both ends.
            if (reframed.SourcePlacement?.PlacementMode == "PerpendicularCopies")
            {
                var template = reframed.SourcePlacement.Template;
                if (actual.StartHookDegrees != template.StartHookDegrees ||
                    actual.FinishHookDegrees != template.FinishHookDegrees ||
                    actual.StartHookTailMm != template.StartHookTailMm ||
                    actual.FinishHookTailMm != template.FinishHookTailMm)
                    throw new ArgumentException(
                        "Perpendicular slab copies do not match their template.");
            }
            // Segments are swapped for the new plan's path before validating, so the bar's
            // geometry must already match the reframed plan, not just its stored metadata.
            var migrated = actual with { Segments = planned.Path };
            try { PolylineConverter.ValidatePolyline(bar, migrated); }
            catch (InvalidOperationException)
            {
                throw new ArgumentException("Slab rebar bar metadata does not match its geometry.");
            }
            result.Add(slot, bar);
        }
        // Runs only when the search happened: a bar owned by this outline that no slot claimed
        // fails the whole collection.
        if (liveBars is not null && liveBars.Any(candidate =>
            !result.Values.Any(member => member.ObjectId == candidate.ObjectId)))
            throw new ArgumentException(
                "Slab rebar has ungenerated bars owned by its outline.");
        // Each slot adds either one result or one regenerated count, so this requires record.Slots
        // to be as long as the new plan. With the per-slot lookup, that means both hold the same
        // slots; three stored slots against a four-member plan fail here.
        if (result.Count + regenerated != newPlan.Count)
            throw new ArgumentException(
                "Slab rebar generated bar count does not match its rule.");
        return result;
    }
    /// <summary>
    /// marks holds marks already taken and gains every mark assigned here. oldMembers is consumed:
    /// entries reused by slot are removed, and whatever remains is erased.
    /// </summary>
    internal static Polyline WriteRebarLayout(BlockTableRecord owner,
        Transaction transaction, SlabRebarDocument model, SlabRebarLayout layout,
        GalbeTor.UI.Settings.GalbeTorSettings settings, HashSet<string> marks,
        Polyline? existingOutline = null, Record? previous = null,
        Dictionary<string, Polyline>? oldMembers = null,
        Polyline? controlContour = null, ObjectId existingSourceBar = default)
    {
        if (model.SourcePlacement is not null &&
            model.SourcePlacement.PlacementMode != "PerpendicularCopies")
            return RebarSourceOps.PlaceRebarGroup(
                owner, transaction, model, layout, settings, marks,
                existingOutline, previous, oldMembers, controlContour, existingSourceBar);
        var layers = (LayerTable)transaction.GetObject(
            owner.Database.LayerTableId, OpenMode.ForRead);
        // The layer table is upgraded for write only when the bar layer has to be created.
        if (!layers.Has(settings.BarLayer))
        {
            layers.UpgradeOpen();
            var layer = new LayerTableRecord { Name = settings.BarLayer };
            layers.Add(layer);
            transaction.AddNewlyCreatedDBObject(layer, true);
        }
        var assigned = new Dictionary<string, string>();
        // Next candidate number for new marks; it only moves forward during one call.
        var mark = 1;
        var perpendicular = model.SourcePlacement?.PlacementMode == "PerpendicularCopies";
        var oldSource = previous?.Model.SourcePlacement;
        // Stored marks are kept even when marks already contains them, but only if both old and
        // new placements have a source template. The templates must also be compatible and both
        // trims unchanged.
        var preserveMarks = oldSource is not null &&
            model.SourcePlacement is not null &&
            BarPositionChange.Compatible(
                oldSource.Template, model.SourcePlacement.Template) &&
            oldSource.StartTrimMm == model.SourcePlacement.StartTrimMm &&
            oldSource.EndTrimMm == model.SourcePlacement.EndTrimMm;
        // Marks are assigned once per distinct shape key, in order of first appearance in the
        // layout.
        foreach (var shape in layout.Members.Select(b => b.ShapeKey).Distinct())
        {
            if (perpendicular && previous is null &&
                !existingSourceBar.IsNull &&
                shape == layout.Members[0].ShapeKey &&
                !marks.Contains(model.SourcePlacement!.Template.Mark))
            {
                // A source-only outline owns exactly one source bar. Preserve
                // its mark instead of retrying the generic mark sequence.
                assigned[shape] = model.SourcePlacement.Template.Mark;
                marks.Add(assigned[shape]);
            }
            else if (previous?.Marks.TryGetValue(shape, out var oldMark) != true ||
                    (marks.Contains(oldMark!) && !preserveMarks))
            {
                while (marks.Contains(mark.ToString(
                    System.Globalization.CultureInfo.InvariantCulture))) ++mark;
                assigned[shape] = mark.ToString(System.Globalization.CultureInfo.InvariantCulture);
                marks.Add(assigned[shape]);
                ++mark;
            }
            else
            {
                // Reuses the shape's previous mark.
                assigned[shape] = oldMark!;
                marks.Add(oldMark!);
            }
        }
        if (existingOutline is null)
        {
            existingOutline = new Polyline();
            existingOutline.SetDatabaseDefaults(owner.Database);
            existingOutline.Layer = settings.BarLayer;
            existingOutline.ColorIndex = 8;
            // A control contour is copied vertex by vertex with its bulges, normal and elevation.
            // Otherwise the boundary points are divided by DrawingUnitMm with zero bulge, so 3000
            // with DrawingUnitMm 10 becomes 300.
            if (controlContour is not null)
            {
                existingOutline.Normal = controlContour.Normal;
                existingOutline.Elevation = controlContour.Elevation;
                for (var i = 0; i < controlContour.NumberOfVertices; i++)
                    existingOutline.AddVertexAt(i, controlContour.GetPoint2dAt(i),
                        controlContour.GetBulgeAt(i), 0d, 0d);
            }
            else
                foreach (var point in model.Boundary.Outer)
                    existingOutline.AddVertexAt(existingOutline.NumberOfVertices,
                        new Point2d(point.X / model.DrawingUnitMm, point.Y / model.DrawingUnitMm), 0d, 0d, 0d);
            existingOutline.Closed = true;
            owner.AppendEntity(existingOutline);
            transaction.AddNewlyCreatedDBObject(existingOutline, true);
        }
        else if (!existingOutline.IsWriteEnabled)
            existingOutline.UpgradeOpen();
        // Catalogue used to resolve each bar document below.
        var bars = CatalogueStore.LoadCatalogue(owner.Database, transaction);
        for (var index = 0; index < layout.Members.Count; index++)
        {
            var planned = layout.Members[index];
            Polyline poly;
            BarCurveDocument bar;
            // Reuse order: first an old bar for the same slot, then, for perpendicular copies, the
            // existing source bar as member 0, and otherwise a new polyline with a fresh entity
            // id.
            if (oldMembers is not null &&
                oldMembers.Remove(planned.Slot, out var oldMember))
            {
                poly = oldMember;
                bar = BarCurveStorage.ReadDocument(poly, transaction, false)!;
                poly.UpgradeOpen();
            }
            else if (perpendicular && index == 0 && !existingSourceBar.IsNull)
            {
                poly = (Polyline)transaction.GetObject(
                    existingSourceBar, OpenMode.ForWrite);
                bar = BarCurveStorage.ReadDocument(poly, transaction, true)
                    ?? throw new ArgumentException("Invalid source bar metadata.");
            }
            else
            {
                poly = new Polyline();
                poly.SetDatabaseDefaults(owner.Database);
                owner.AppendEntity(poly);
                transaction.AddNewlyCreatedDBObject(poly, true);
                bar = new BarCurveDocument { SchemaVersion = 2,
                    EntityId = Guid.NewGuid().ToString(), Mark = assigned[planned.ShapeKey],
                    DiameterMm = planned.DiameterMm, SteelGrade = model.SteelGrade,
                    Quantity = 1, Segments = [] };
            }
            // Perpendicular copies take every field from the template except the bar's entity id,
            // mark and section data.
            if (perpendicular)
                bar = model.SourcePlacement!.Template with
                {
                    EntityId = bar.EntityId, Mark = bar.Mark,
                    DrawingUnitMm = model.DrawingUnitMm,
                    SectionReference = bar.SectionReference,
                    SectionBars = bar.SectionBars
                };
            // These fields override whatever came from an old bar or the template. Description
            // must produce the same text CollectBarPolylines recomputes, or the bar fails its next
            // identity check.
            bar = bars.Resolve(bar with
            { RegulationsRevision = RegulationRules.Current.Fingerprint(),
                Mark = assigned[planned.ShapeKey],
                DiameterMm = planned.DiameterMm, SteelGrade = model.SteelGrade,
                Quantity = 1, DrawingUnitMm = model.DrawingUnitMm,
                SlabRebarAreaId = model.Id, ElementId = model.ElementId,
                ElementGroup = model.ElementId is null ? "" : model.Name,
                NominalCoverMm = model.CoverMm,
                Description = Description(model, planned),
                StandardProfileId = perpendicular ? model.SourcePlacement!.Template.StandardProfileId : null,
                ShapeRecipeId = perpendicular ? model.SourcePlacement!.Template.ShapeRecipeId : null,
                Segments = planned.Path });
            PolylineConverter.ApplyToPolyline(poly, bar);
            GalbeTorCommands.ApplyBarStyle(poly, settings, true, "S");
            // Bars stay invisible; the outline is hidden too before PlaceSlabRebar receives it.
            poly.Visible = false;
            // An existing document is saved over; a bar without one gets a new document written.
            if (BarCurveStorage.HasDocument(poly, transaction))
                BarCurveStorage.SaveDocument(poly, transaction, bar, true, true);
            else
                BarCurveStorage.WriteDocument(poly, transaction, bar);
            // Two-way links: bar to outline under OwnerKey, and outline to bar under MemberPrefix
            // plus the layout index that CollectBarPolylines later reads.
            BeamOutlineHelper.SetLinkedId(poly, transaction, OwnerKey, existingOutline.ObjectId);
            BeamOutlineHelper.SetLinkedId(existingOutline, transaction,
                MemberPrefix + index.ToString(System.Globalization.CultureInfo.InvariantCulture), poly.ObjectId);
        }
        // Old bars whose slots are not in the new layout are erased here.
        if (oldMembers is not null)
            foreach (var old in oldMembers.Values)
            {
                old.UpgradeOpen();
                old.Erase();
            }
        // When the layout shrinks, links past the new member count are removed so no stale member
        // entry remains on the outline.
        if (previous is not null)
            for (var i = layout.Members.Count; i < previous.Slots.Length; i++)
                BeamOutlineHelper.RemoveLinkedId(existingOutline, transaction, MemberPrefix +
                    i.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Slots are written in layout order to match the link indices; tag positions carry over
        // from the previous record.
        WriteRecord(existingOutline, transaction, new Record(model, [.. layout.Members.Select(m => m.Slot)],
            assigned) { TagPositions = previous?.TagPositions ?? [] });
        existingOutline.Visible = false;
        SlabRebarPlacement.PlaceSlabRebar(owner, transaction, existingOutline, settings);
        return existingOutline;
    }
    /// <summary>
    /// Formats with invariant culture and the level rounded to at most three decimals, so 12.3456
    /// prints as 12.346 and 12.5 as 12.5. CollectBarPolylines compares this text verbatim, so a
    /// wording change makes existing bars fail their identity check.
    /// </summary>
    private static string Description(SlabRebarDocument plan, SlabRebarMember member)
        => string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"nominal underside slab {plan.Name} (segment {plan.Location}); " +
            $"straight bar, direction {member.Direction} deg, " +
            $"level {member.LevelMm:0.###} mm");
    /// <summary>
    /// Creates the extension dictionary and Xrecord when absent; otherwise it overwrites the
    /// existing Xrecord's data.
    /// </summary>
    internal static void WriteRecord(Entity outline, Transaction transaction, Record record)
    {
        if (outline.ExtensionDictionary.IsNull) outline.CreateExtensionDictionary();
        var extension = (DBDictionary)transaction.GetObject(
            outline.ExtensionDictionary, OpenMode.ForWrite);
        Xrecord xrecord;
        if (extension.Contains(Key))
            xrecord = (Xrecord)transaction.GetObject(extension.GetAt(Key), OpenMode.ForWrite);
        else
        {
            xrecord = new Xrecord();
            extension.SetAt(Key, xrecord);
            transaction.AddNewlyCreatedDBObject(xrecord, true);
        }
        var json = JsonSerializer.Serialize(record);
        // (json.Length + 199) / 200 is the ceiling of the chunk count, so 401 characters give 3
        // chunks and an empty string gives none.
        var buffer = new ResultBuffer([.. Enumerable.Range(0, (json.Length + 199) / 200)
            .Select(i => new TypedValue((int)DxfCode.Text,
                json.Substring(i * 200, Math.Min(200, json.Length - i * 200))))]);
        try { xrecord.Data = buffer; } finally { buffer.Dispose(); }
    }
    /// <summary>
    /// Slots lists one slot per bar in outline-link index order; Marks maps each shape key to its
    /// assigned mark.
    /// </summary>
    internal sealed record Record(SlabRebarDocument Model, string[] Slots, Dictionary<string, string> Marks)
    {
        public Dictionary<int, Point2> TagPositions { get; init; } = [];
    }
    /// <summary>
    /// Lets callers tell a missing bar apart from other identity failures while still being an
    /// ArgumentException.
    /// </summary>
    internal sealed class MissingSlotException(string slot)
        : ArgumentException("Slab rebar bar is missing for slot: " + slot + ".");
}
