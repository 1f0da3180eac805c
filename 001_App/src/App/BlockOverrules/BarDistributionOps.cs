/*
 * Rebuilds and checks the block references that draw each member bar of a distributed bar curve,
 * where the source polyline carries a stored document with a distribution plan.
 * UpdateBarDistributions runs the full pass. It retires or splits copied owner claims, commits
 * each linked marker's stretch and erases markers whose source no longer qualifies. For every
 * remaining source it either keeps the existing block, when its members still match the computed
 * layout, or builds a new anonymous block with one polyline per station. Markers find their source
 * through a linked id stored under OwnerKey, which every method here shares.
 * ValidateMemberInstances is the strict variant, throwing on any mismatch instead of rebuilding.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using App.BeamOutlines;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
using GalbeTor.UI.Settings;

namespace App.BlockOverrules;

internal static class BarDistributionOps
{
    /// <summary>
    /// Key under which a marker block reference stores the ObjectId of the source polyline it
    /// draws; the same key is used for both reading and writing the link.
    /// </summary>
    private const string OwnerKey = "VELLAVIA_GALBETOR_BAR_DISTRIBUTION_OWNER";
    /// <summary>
    /// Layer given only to newly created markers; an existing marker that is repointed keeps its
    /// current layer.
    /// </summary>
    private const string LayerName = "GALBETOR_BAR_DISTRIBUTION";

    /// <summary>
    /// Only block references can carry an owner link, so any other entity yields ObjectId.Null
    /// without a lookup.
    /// </summary>
    internal static ObjectId FindBarCurveOwner(Entity entity, Transaction tr) =>
        entity is BlockReference ? BeamOutlineHelper.GetLinkedId(entity, tr, OwnerKey) : ObjectId.Null;

    /// <summary>
    /// Returns a running count of the changes made: stretches committed, orphan markers erased,
    /// plans shifted, sets restyled or rebuilt, plus the count from copy retirement. The whole pass
    /// works inside the caller's transaction.
    /// </summary>
    internal static int UpdateBarDistributions(BlockTableRecord modelSpace, Transaction tr, IReadOnlySet<ObjectId>? copiedSources = null)
    {
        DistributionTools.RefreshDistributions(modelSpace, tr, false);
        DistributionGripOverrule.EnsureRegApp(modelSpace.Database, tr);
        // Runs before the scans below, so the owner map built later already includes any claims
        // this step relinked and any polylines it created.
        int repaired = RetireCopiedOwnerClaims(modelSpace, tr, copiedSources);
        var changed = new Dictionary<ObjectId, (Polyline Source, BarCurveDocument Model)>();
        var reader = new Dictionary<ObjectId, List<BlockReference>>();

        foreach (var id in modelSpace)
            if (!id.IsErased && tr.GetObject(id, OpenMode.ForRead) is BlockReference claim)
            {
                var sourceId = FindBarCurveOwner(claim, tr);
                if (sourceId.IsNull || sourceId.IsErased || tr.GetObject(sourceId, OpenMode.ForRead) is not Polyline moved) continue;
                var document = BarCurveStorage.ReadDocument(moved, tr, false);
                if (document?.BarDistribution != null && DistributionGripOverrule.CommitStretch(claim, tr, moved, document, false))
                    repaired++;
            }

        // Second scan: collects qualifying distribution sources by id, and groups every block
        // reference by the source id it claims, including claims on sources that are erased or no
        // longer qualify.
        foreach (var id in modelSpace)
        {
            if (id.IsErased) continue;
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity entity) continue;
            if (entity is Polyline p && BarCurveStorage.HasDocument(p, tr))
            {
                var document = BarCurveStorage.ReadDocument(p, tr, false);
                // Only documents with a distribution plan and the bar-distribution role are
                // rebuilt here; other polylines with documents are ignored.
                if (document?.BarDistribution != null && document.ReinforcementRole == WelraTec.RcFrame.UI.GalbeTorPalette.BarDistributionRole)
                    changed[id] = (p, document);
            }
            if (entity is BlockReference br)
            {
                var source = FindBarCurveOwner(br, tr);
                if (!source.IsNull)
                {
                    if (!reader.TryGetValue(source, out var items)) reader[source] = items = [];
                    items.Add(br);
                }
            }
        }

        // A marker whose claimed source is missing from the qualifying set is erased. This covers
        // erased sources and sources whose document lost its plan or has another role.
        foreach (var pair in reader)
        {
            var (source, items) = pair;
            if (changed.ContainsKey(source)) continue;
            foreach (var marker in items) { marker.UpgradeOpen(); marker.Erase(); repaired++; }
        }

        var settings = GalbeTorSettingsStore.Load();
        foreach (var pair in changed)
        {
            var (source, sourceModel) = pair.Value;
            var readers = reader.GetValueOrDefault(pair.Key) ?? [];
            var model = sourceModel;
            model.Validate();
            var plan = model.BarDistribution!;
            var source0 = BarDistributionGeometry.SourceDirection(model.Segments);
            // DrawingUnitMm converts between millimetres and drawing units: millimetres divided by
            // it give drawing units. With a factor of 10, a plan start of 250 mm becomes 25
            // drawing units.
            var factor = model.DrawingUnitMm;

            var moved = new Point3d(plan.StartMm.X / factor, plan.StartMm.Y / factor, 0);
            // With exactly one marker, a marker that has been moved in the plane drags the plan
            // with it. For example, with factor 1, a plan start of (100,200) and a marker at
            // (105,200) give a shift of (5,0), so both the start and the end move 5 mm in X.
            if (readers.Count == 1)
            {
                var shift = readers[0].Position - moved;
                if (Math.Abs(shift.X) > 1e-7 || Math.Abs(shift.Y) > 1e-7)
                {
                    // A move with any Z component cannot be expressed as a 2D plan shift, so it
                    // aborts the whole update.
                    if (Math.Abs(shift.Z) > 1e-7) throw new InvalidOperationException("The measured distribution side is not in the skeleton plane.");
                    plan = plan with { StartMm = new Point2(plan.StartMm.X + shift.X * factor, plan.StartMm.Y + shift.Y * factor), EndMm = new Point2(plan.EndMm.X + shift.X * factor, plan.EndMm.Y + shift.Y * factor) };
                    var candidate = model with { BarDistribution = plan };
                    candidate.Validate();
                    source.UpgradeOpen();
                    BarCurveStorage.SaveDocument(source, tr, candidate, true, true);
                    model = candidate;
                    // The block origin follows the marker, so member coordinates below stay
                    // relative to the new plan start.
                    moved = readers[0].Position;
                    repaired++;
                }
            }

            var stations = plan.StationsMm();
            IReadOnlyList<double> stationList = stations;
            var anchor = source.GetPoint2dAt(0);
            // Tapered plans get one converted shape per station, built once and reused by Member
            // and Curvature. Duplicate station values would make ToDictionary throw.
            var variable = plan.Taper == null ? null! : stations.ToDictionary(s => s, s => VariableShape(model, plan, s));
            // Returns a member vertex in drawing units relative to the block origin, which sits at
            // the plan start. Tapered shapes are already absolute millimetres, so the plan start
            // is subtracted from them. Untapered members are placed by MemberPoint from the source
            // vertex, with source vertex 0 as the anchor.
            Point2d Member(int vertex, double station) {
                if (variable != null)
                {
                    var point = variable[station][vertex].PositionMm;
                    return new Point2d((point.X - plan.StartMm.X) / factor, (point.Y - plan.StartMm.Y) / factor);
                }
                var start = source.GetPoint2dAt(vertex);
                var model = BarDistributionGeometry.MemberPoint(new Point2(start.X * factor, start.Y * factor), new Point2(anchor.X * factor, anchor.Y * factor), plan, station, source0);
                return new Point2d(model.X / factor, model.Y / factor);
            }
            // The bulge comes from the tapered shape when one exists, and otherwise is copied
            // unchanged from the source vertex.
            double Curvature(int vertex, double station) => variable?[station][vertex].Bulge ?? source.GetBulgeAt(vertex);
            // The existing block is reused only when there is a single marker and its definition
            // holds exactly one polyline per station. Each polyline must have the source's vertex
            // count, with positions within 1e-5 drawing units and bulges within 1e-7 of the
            // computed values.
            var legacy = readers.Count == 1;
            if (legacy)
            {
                var members = ((BlockTableRecord)tr.GetObject(readers[0].BlockTableRecord, OpenMode.ForRead)).Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).ToArray();
                legacy = members.Length == stationList.Count && members.All(member => member is Polyline);
                for (var index = 0; legacy && index < stationList.Count; index++)
                {
                    if (members[index] is not Polyline curve || curve.NumberOfVertices != source.NumberOfVertices)
                    {
                        legacy = false;
                        break;
                    }
                    for (var vertex = 0; vertex < source.NumberOfVertices; vertex++)
                    {
                        var expected = Member(vertex, stationList[index]);
                        var got = curve.GetPoint2dAt(vertex);
                        if (Math.Abs(got.X - expected.X) > 1e-5 || Math.Abs(got.Y - expected.Y) > 1e-5 ||
                            Math.Abs(Curvature(vertex, stationList[index]) - curve.GetBulgeAt(vertex)) > 1e-7) { legacy = false; break; }
                    }
                }
            }
            // A matching set is only restyled, and counts as a repair only if the styler reports a
            // change.
            if (legacy)
            {
                if (DistributionStyler.ApplyDistributionStyle(readers[0], tr, settings, WelraTec.RcFrame.UI.GalbeTorPalette.BarDistributionRole))
                    repaired++;
                continue;
            }

            // The first marker survives and is repointed to the new block, while any other markers
            // for this source are erased, leaving one marker per source.
            var marker = readers.FirstOrDefault();
            foreach (var extra in readers.Skip(1))
            {
                extra.UpgradeOpen();
                extra.Erase();
            }
            EnsureLayer(modelSpace.Database, tr);
            var table = (BlockTable)tr.GetObject(modelSpace.Database.BlockTableId, OpenMode.ForWrite);
            // The asterisk prefix names the block as anonymous, and the fresh GUID keeps each
            // rebuilt definition's name distinct.
            var definition = new BlockTableRecord { Name = $"*{WelraTec.RcFrame.UI.GalbeTorPalette.BarDistributionRole}{Guid.NewGuid():N}" };
            var definitionId = table.Add(definition);
            tr.AddNewlyCreatedDBObject(definition, true);
            foreach (var station in stationList)
            {
                var member = new Polyline();
                member.SetDatabaseDefaults();
                // Each member copies the source's per-vertex start and end widths and its closed
                // flag, so only the positions and bulges differ from the source.
                for (var vertex = 0; vertex < source.NumberOfVertices; vertex++)
                    member.AddVertexAt(vertex, Member(vertex, station), Curvature(vertex, station), source.GetStartWidthAt(vertex), source.GetEndWidthAt(vertex));
                member.Closed = source.Closed;
                definition.AppendEntity(member);
                tr.AddNewlyCreatedDBObject(member, true);
            }

            if (!modelSpace.IsWriteEnabled)
                modelSpace.UpgradeOpen();

            // With no surviving marker, a new one is placed at the plan start. Otherwise the
            // marker is moved there and its graphics are flagged as modified, so the new
            // definition is redrawn.
            if (marker == null)
            {
                marker = new BlockReference(moved, definitionId);
                marker.SetDatabaseDefaults();
                marker.Layer = LayerName;
                modelSpace.AppendEntity(marker);
                tr.AddNewlyCreatedDBObject(marker, true);
            }
            else
            {
                marker.UpgradeOpen();
                marker.BlockTableRecord = definitionId;
                marker.Position = moved;
                marker.RecordGraphicsModified(true);
            }

            DistributionStyler.ApplyDistributionStyle(marker, tr, settings, WelraTec.RcFrame.UI.GalbeTorPalette.BarDistributionRole);
            // The link is written on both paths, so a newly created marker is recognised by
            // FindBarCurveOwner on the next pass.
            BeamOutlineHelper.SetLinkedId(marker, tr, OwnerKey, pair.Key);
            repaired++;
        }

        return repaired;
    }

    /// <summary>
    /// Throws InvalidOperationException unless the marker and every member polyline exactly
    /// reproduce the layout computed from the source and its plan, and returns nothing on success.
    /// Distance tolerances are measured in millimetres after scaling by DrawingUnitMm.
    /// </summary>
    internal static void ValidateMemberInstances(BlockReference marker, Polyline source, BarCurveDocument model, Transaction tr)
    {
        var plan = model.BarDistribution!;
        var source0 = BarDistributionGeometry.SourceDirection(model.Segments);
        var factor = model.DrawingUnitMm;
        // The marker must be unscaled, unrotated and have a +Z normal, and it must sit within 0.01
        // mm of the plan start, because member coordinates are computed relative to that origin.
        if (!marker.ScaleFactors.Equals(new Scale3d(1)) || Math.Abs(marker.Rotation) > 1e-8 ||
            (marker.Normal - Vector3d.ZAxis).Length > 1e-8 || marker.Position.DistanceTo(new Point3d(plan.StartMm.X / factor, plan.StartMm.Y / factor, 0)) * factor > 0.01)
            throw new InvalidOperationException("A redistribution plane requires a copied distribution set with unchanged scale, rotation and normal.");

        var members = ((BlockTableRecord)tr.GetObject(marker.BlockTableRecord, OpenMode.ForRead))
            .Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).ToArray();
        var stations = plan.StationsMm();
        // The member count must equal the station count, because members are matched to stations
        // by their index in the block definition.
        if (members.Length != stations.Count) throw new InvalidOperationException("Repair the distribution set before changing another skeleton attribute.");
        var anchor = source.GetPoint2dAt(0);
        for (var index = 0; index < members.Length; index++)
        {
            if (members[index] is not Polyline member || member.NumberOfVertices != source.NumberOfVertices ||
                member.Closed != source.Closed || Math.Abs(member.Elevation) * factor > 0.01 || (member.Normal - Vector3d.ZAxis).Length > 1e-8)
                throw new InvalidOperationException("This distribution set member has an unsupported transform or topology.");

            // A tapered plan's shape is computed per member, and its absolute millimetre positions
            // are shifted by the plan start. Untapered members use MemberPoint with source vertex
            // 0 as the anchor, as in UpdateBarDistributions.
            var shape = plan.Taper is null ? null! : VariableShape(model, plan, stations[index]);
            for (var vertex = 0; vertex < source.NumberOfVertices; vertex++)
            {
                var vertexModel = source.GetPoint2dAt(vertex);
                var memberModel = member.GetPoint2dAt(vertex);
                Point2 expectedDrawing;
                Point2 expected;
                if (shape is null)
                {
                    expectedDrawing = new Point2(vertexModel.X * factor, vertexModel.Y * factor);
                    expected = BarDistributionGeometry.MemberPoint(expectedDrawing, new Point2(anchor.X * factor, anchor.Y * factor), plan, stations[index], source0);
                }
                else
                {
                    expectedDrawing = shape[vertex].PositionMm;
                    expected = new Point2(expectedDrawing.X - plan.StartMm.X, expectedDrawing.Y - plan.StartMm.Y);
                }
                // Member coordinates are scaled to millimetres so that the 0.01 mm tolerance
                // applies the same way for any drawing unit.
                var actual = new Point2(memberModel.X * factor, memberModel.Y * factor);
                if (actual.DistanceTo(expected) > 0.01 ||
                    Math.Abs(member.GetBulgeAt(vertex) - (shape is null ? source.GetBulgeAt(vertex) : shape[vertex].Bulge)) > 1e-8)
                    throw new InvalidOperationException("Repair modified distribution members; use an observed set-edit command rather than general member editing.");
            }
        }
    }

    /// <summary>
    /// Handles markers and polylines duplicated by copy operations, and returns how many claims it
    /// resolved. copiedSources holds the ids of the copied polylines and may be null, in which case
    /// no copy is matched and every duplicate claim gets a freshly created polyline.
    /// </summary>
    private static int RetireCopiedOwnerClaims(BlockTableRecord modelSpace, Transaction tr, IReadOnlySet<ObjectId>? copiedSources)
    {
        var claims = new Dictionary<ObjectId, List<BlockReference>>();
        // Every existing mark is collected case-insensitively, so NextMark never hands out a
        // number already in use. Only tapered documents are kept as candidate originals.
        var usedMarks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var documents = new Dictionary<ObjectId, BarCurveDocument>();
        foreach (var id in modelSpace)
        {
            if (id.IsErased) continue;
            var entity = tr.GetObject(id, OpenMode.ForRead);
            if (entity is Polyline source && BarCurveStorage.HasDocument(source, tr))
            {
                var document = BarCurveStorage.ReadDocument(source, tr, false);
                if (document != null)
                {
                    usedMarks.Add(document.Mark);
                    if (document.BarDistribution?.Taper is not null) documents[id] = document;
                }
            }
            if (entity is BlockReference claim)
            {
                var sourceId = FindBarCurveOwner(claim, tr);
                if (!sourceId.IsNull && !sourceId.IsErased)
                {
                    if (!claims.TryGetValue(sourceId, out var items)) claims[sourceId] = items = [];
                    items.Add(claim);
                }
            }
        }

        var copies = new HashSet<ObjectId>();
        var repaired = 0;
        foreach (var pair in claims)
        {
            var (sourceId, items) = pair;
            if (tr.GetObject(sourceId, OpenMode.ForRead) is not Polyline source) continue;
            var model = BarCurveStorage.ReadDocument(source, tr, true);

            // A copied polyline that lost its plan but shares a mark with a tapered original gets
            // the original's plan back, offset by the difference between the two first-segment
            // starts, but only when its vertices match within 0.01 mm.
            if (model != null && model.BarDistribution == null && copiedSources != null && copiedSources.Contains(sourceId))
            {
                foreach (var original in documents.Values.Where(t => string.Equals(t.Mark, model.Mark, StringComparison.OrdinalIgnoreCase)))
                {
                    var offset = new Point2(model.Segments[0].StartMm.X - original.Segments[0].StartMm.X, model.Segments[0].StartMm.Y - original.Segments[0].StartMm.Y);
                    var copied = TrapezoidalDistributionGeometry.Copy(original, offset, model.EntityId, model.Mark);
                    try { BarPolylineBulgeGeometry.ValidateAgainst(copied, PolylineConverter.ReadVertices(source, model.DrawingUnitMm), 0.01); }
                    catch (InvalidOperationException) { continue; }

                    var copiedPlan = copied.BarDistribution!;
                    var unit = model.DrawingUnitMm;
                    // The restored plan is accepted only if at least one claiming marker sits
                    // within 0.01 mm of its shifted start. Otherwise the next original with that
                    // mark is tried.
                    if (items.All(b => b.Position.DistanceTo(new Point3d(copiedPlan.StartMm.X / unit, copiedPlan.StartMm.Y / unit, 0)) > 0.01 / unit)) continue;

                    // The restored copy keeps its entity id but takes a new mark, and the first
                    // matching original wins.
                    copied = copied with { Mark = NextMark(usedMarks) };
                    source.UpgradeOpen();
                    BarCurveStorage.SaveDocument(source, tr, copied, true, true);
                    model = copied;
                    copies.Add(sourceId);
                    repaired++;
                    break;
                }
            }

            // Duplicate claims are split only for tapered sources with two or more markers, and
            // any other case is left to UpdateBarDistributions.
            if (items.Count < 2 || model?.BarDistribution?.Taper is null) continue;

            var factor = model.DrawingUnitMm;
            var plan = model.BarDistribution;
            var expected = new Point3d(plan.StartMm.X / factor, plan.StartMm.Y / factor, 0);
            // The marker nearest the plan start, with ties broken by the lower handle, stays with
            // the source, and every other marker gets its own copy. For example, with factor 1,
            // markers at (100,0) and (400,0) for a start of (100,0) leave the second with a move
            // of (300,0) mm.
            foreach (var claim in items.OrderBy(b => b.Position.DistanceTo(expected)).ThenBy(b => b.Handle.Value).ToArray().Skip(1))
            {
                if (!claim.ScaleFactors.Equals(new Scale3d(1)) || Math.Abs(claim.Rotation) > 1e-8 ||
                    (claim.Normal - Vector3d.ZAxis).Length > 1e-8 || Math.Abs(claim.Position.Z) > 0.01 / factor)
                    throw new InvalidOperationException("A copied distribution set has an unsupported scale, rotation or normal.");

                var move = new Point2((claim.Position.X - expected.X) * factor, (claim.Position.Y - expected.Y) * factor);
                var mark = NextMark(usedMarks);
                var copied = TrapezoidalDistributionGeometry.Copy(model, move, Guid.NewGuid().ToString("N"), mark);
                Polyline? target = null;
                // A copied polyline is reused when it has the same mark, no plan and vertices that
                // match the moved copy within 0.01 mm. Each candidate is used at most once,
                // tracked in copies.
                if (copiedSources != null)
                {
                    foreach (var candidateId in copiedSources)
                    {
                        if (copies.Contains(candidateId) || candidateId.IsErased) continue;
                        if (tr.GetObject(candidateId, OpenMode.ForRead) is not Polyline candidate) continue;
                        var candidateModel = BarCurveStorage.ReadDocument(candidate, tr, true);
                        if (candidateModel == null || candidateModel.BarDistribution != null ||
                            !string.Equals(candidateModel.Mark, model.Mark, StringComparison.OrdinalIgnoreCase)) continue;

                        try { BarPolylineBulgeGeometry.ValidateAgainst(copied, PolylineConverter.ReadVertices(candidate, factor), 0.01); }
                        catch (InvalidOperationException) { continue; }

                        copied = copied with { EntityId = candidateModel.EntityId };
                        candidate.UpgradeOpen();
                        BarCurveStorage.SaveDocument(candidate, tr, copied, true, true);
                        target = candidate;
                        copies.Add(candidateId);
                        break;
                    }
                }

                // With no matching copy, a new polyline is created from the moved copy, inheriting
                // the source's layer, colour and lineweight.
                if (target == null)
                {
                    target = PolylineConverter.CreatePolyline(copied);
                    target.SetDatabaseDefaults(modelSpace.Database);
                    target.LayerId = source.LayerId; target.Color = source.Color; target.LineWeight = source.LineWeight;
                    if (!modelSpace.IsWriteEnabled) modelSpace.UpgradeOpen();
                    modelSpace.AppendEntity(target);
                    tr.AddNewlyCreatedDBObject(target, true);
                    BarCurveStorage.WriteDocument(target, tr, copied);
                }

                claim.UpgradeOpen();
                BeamOutlineHelper.SetLinkedId(claim, tr, OwnerKey, target.ObjectId);
                repaired++;
            }
        }
        return repaired;
    }

    /// <summary>
    /// Builds one member's shape at a station as a single-bar document without a plan, then
    /// converts its segments into polyline vertices with bulges.
    /// </summary>
    private static IReadOnlyList<BarPolylineBulgeGeometry.Vertex> VariableShape(BarCurveDocument model, StirrupDistribution plan, double station) =>
        BarPolylineBulgeGeometry.Convert(model with
        {
            BarDistribution = null,
            Quantity = 1,
            Segments = TrapezoidalDistributionGeometry.Member(model.Segments, model.DiameterMm, plan, station)
        });

    /// <summary>
    /// Creates the marker layer with default properties only when it is missing, so calling this
    /// repeatedly is harmless.
    /// </summary>
    private static void EnsureLayer(Database database, Transaction tr)
    {
        var layers = (LayerTable)tr.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (layers.Has(LayerName)) return;
        layers.UpgradeOpen();
        var layer = new LayerTableRecord { Name = LayerName };
        layers.Add(layer);
        tr.AddNewlyCreatedDBObject(layer, true);
    }

    /// <summary>
    /// Returns the smallest positive integer whose text neither equals a used mark nor starts it
    /// followed by a hyphen, ignoring case, and reserves it. For example, with used marks "1",
    /// "2-A" and "3b", 1 and 2 are taken and "3" is returned.
    /// </summary>
    private static string NextMark(HashSet<string> used)
    {
        var number = 1;
        while (used.Any(mark => mark.Equals(number.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase) ||
                                mark.StartsWith(number.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-", StringComparison.OrdinalIgnoreCase))) number++;
        var result = number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        used.Add(result);
        return result;
    }
}
