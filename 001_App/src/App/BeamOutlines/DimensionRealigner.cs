/*
 * Keeps dimensions on layout sheets attached to points of detail blocks, so that moving a block or
 * changing its scale record redraws each dimension at the matching points. RealignDimensions
 * drives the work: per layout it picks unscaled detail blocks and adopts untagged dimensions whose
 * two definition points both fall on exactly one detail. For each endpoint it stores which curve
 * and vertex, arc centre or curve parameter the point sits on. The record goes as JSON into the
 * dimension's extension dictionary, with a link to the block and a stamp of the block's scale
 * fingerprint and transform. On later runs the stamp tells a view change, where the dimension
 * follows its anchors, from a manual edit, where the edited points become the new anchors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using GalbeTor.Core.Detailing;
using GalbeTor.Geometry;

namespace App.BeamOutlines;

/// <summary>
/// Keeps layout dimensions on the projected endpoints of a detail block
/// as that block is moved and scaled.
/// </summary>
internal static class DimensionRealigner
{
    /// <summary>
    /// Key passed to BeamOutlineHelper's linked-id calls to record which detail block a dimension
    /// follows; an unset link is what lets a dimension be adopted.
    /// </summary>
    private const string OwnerKey = "VELLAVIA_GALBETOR_DETAIL_DIM_VIEW";
    /// <summary>
    /// Extension dictionary entry holding the Points record as a single JSON text value, written by
    /// WritePoints and read by ReadPoints.
    /// </summary>
    private const string DataKey = "VELLAVIA_GALBETOR_DETAIL_DIM_POINTS";

    /// <summary>
    /// Finds the detail block curve, vertex, arc centre or curve parameter at a model-space point.
    /// </summary>
    private static Reference? Locate(
        BlockReference block,
        Transaction transaction,
        Point3d point,
        bool curved = false)
    {
        // This is a cheap rejection using the block's extents before walking its definition. The
        // 1e-5 margin matches the point tolerance used below. A curved lookup skips it, since an
        // arc's centre may lie outside the drawn extents.
        Extents3d extents = block.GeometricExtents;
        if (!curved
            && (point.X < extents.MinPoint.X - 1e-5 || point.X > extents.MaxPoint.X + 1e-5
            || point.Y < extents.MinPoint.Y - 1e-5 || point.Y > extents.MaxPoint.Y + 1e-5))
        {
            return null;
        }

        const double tolerance = 1e-5;
        BlockTableRecord record = (BlockTableRecord)transaction.GetObject(
            block.BlockTableRecord,
            OpenMode.ForRead);
        // Curve counts every definition object in enumeration order, non-entities included, so it
        // matches the ElementAt position PointAt later uses to resolve the reference.
        int curve = 0;
        // Only the first GeometryCount objects of the definition are searched; PointAt rejects
        // indices beyond the same count.
        int geometryCount = DetailScaleHelper.ReadScaleRecord(block, transaction).GeometryCount;
        foreach (ObjectId id in record)
        {
            if (curve >= geometryCount)
            {
                break;
            }
            if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity)
            {
                curve++;
                continue;
            }
            // Plain vertices of an entity are tested before its arc centres and curve parameter,
            // so a point that is both resolves to a vertex index.
            IReadOnlyList<Point3d> vertices = GetCurvePoints(entity);
            for (int i = 0; i < vertices.Count; i++)
            {
                if (vertices[i].TransformBy(block.BlockTransform).DistanceTo(point) < tolerance)
                {
                    return new Reference(curve, i);
                }
            }
            if (curved && entity is Polyline polyline)
            {
                // A closed polyline has one segment per vertex, an open one has one fewer: four
                // vertices give 4 or 3 segments.
                int arcSegmentCount = polyline.Closed
                    ? polyline.NumberOfVertices
                    : polyline.NumberOfVertices - 1;
                for (int segment = 0; segment < arcSegmentCount; segment++)
                {
                    if (polyline.GetSegmentType(segment) != SegmentType.Arc)
                    {
                        continue;
                    }
                    using Autodesk.AutoCAD.Geometry.CircularArc3d arc = polyline.GetArcSegmentAt(segment);
                    // A centre match on segment 3 is stored as vertex -5; PointAt recovers 3 as
                    // -(-5) - 2.
                    if (arc.Center.TransformBy(block.BlockTransform).DistanceTo(point) < tolerance)
                    {
                        // Vertex numbers from -2 down are arc centres; -1 marks a curve parameter.
                        return new Reference(curve, -segment - 2);
                    }
                }
            }
            if (curved && entity is Curve curveEntity)
            {
                // The parameter test runs in block-definition coordinates, so the point is mapped
                // back through the inverse block transform; passing false keeps GetClosestPointTo
                // from extending the curve.
                Point3d local = point.TransformBy(block.BlockTransform.Inverse());
                Point3d closest = curveEntity.GetClosestPointTo(local, false);
                if (closest.DistanceTo(local) < tolerance)
                {
                    return new Reference(curve, -1, curveEntity.GetParameterAtPoint(closest));
                }
            }
            // Reached only when nothing on this entity matched.
            curve++;
        }
        // Null when no searched entity supplies the point within the tolerance.
        return null;
    }

    /// <summary>
    /// Resolves a stored reference to its current model-space point.
    /// </summary>
    private static Point3d PointAt(
        BlockReference block,
        Transaction transaction,
        int curveIndex,
        int vertexIndex,
        double? parameter)
    {
        // Every ArgumentException thrown here is caught by RealignDimensions, which then leaves
        // the dimension as it was.
        DetailScaleSourceRecord record = DetailScaleHelper.ReadScaleRecord(block, transaction);
        if (curveIndex < 0 || curveIndex >= record.GeometryCount)
        {
            throw new ArgumentException("Retained block has fewer geometry entities than expected.");
        }
        // Indexing the definition by position mirrors how Locate counted curves, so a stored
        // reference keeps its meaning only while the definition's object order stays the same.
        ObjectId id = ((BlockTableRecord)transaction.GetObject(block.BlockTableRecord, OpenMode.ForRead))
            .Cast<ObjectId>()
            .ElementAt(curveIndex);
        Entity entity = (Entity)transaction.GetObject(id, OpenMode.ForRead);
        // A parameter is used only with vertex -1 on a Curve; any other -1 reference falls through
        // to the vertex check below, which rejects the negative index.
        if (vertexIndex == -1 && parameter is { } value && entity is Curve curve)
        {
            // Parameters outside the curve's start and end parameters are rejected rather than
            // extrapolated.
            if (value < curve.StartParam || value > curve.EndParam)
            {
                throw new ArgumentException("Dimension curve parameter is outside its projection.");
            }
            Point3d local = curve.GetPointAtParameter(value);
            return local.TransformBy(block.BlockTransform);
        }
        // Arc-centre references are decoded only on polylines; on any other entity the negative
        // index also fails the vertex range check.
        if (vertexIndex <= -2 && entity is Polyline polyline)
        {
            int segment = -vertexIndex - 2;
            int arcSegmentCount = polyline.Closed
                ? polyline.NumberOfVertices
                : polyline.NumberOfVertices - 1;
            if (segment < 0 || segment >= arcSegmentCount
                || polyline.GetSegmentType(segment) != SegmentType.Arc)
            {
                throw new ArgumentException("Dimension arc reference no longer identifies an arc.");
            }
            using Autodesk.AutoCAD.Geometry.CircularArc3d arc = polyline.GetArcSegmentAt(segment);
            Point3d local = arc.Center;
            return local.TransformBy(block.BlockTransform);
        }
        // Non-negative indices address the same point list that Locate matched against.
        IReadOnlyList<Point3d> vertices = GetCurvePoints(entity);
        if (vertexIndex < 0 || vertexIndex >= vertices.Count)
        {
            throw new ArgumentException("Retained block entity has fewer vertices than expected.");
        }
        return vertices[vertexIndex].TransformBy(block.BlockTransform);
    }

    /// <summary>
    /// Enumerates the points of an entity that a dimension may be anchored to.
    /// </summary>
    internal static IReadOnlyList<Point3d> GetCurvePoints(Entity entity)
    {
        // The order within each case fixes the vertex indices stored in references, for example
        // index 2 is an arc's centre; entity types not listed supply no points.
        return entity switch
        {
            Polyline polyline => Enumerable.Range(0, polyline.NumberOfVertices)
                .Select(polyline.GetPoint3dAt)
                .ToArray(),
            Line line => [line.StartPoint, line.EndPoint],
            Arc arc => [arc.StartPoint, arc.EndPoint, arc.Center],
            Circle circle => [circle.Center],
            _ => Array.Empty<Point3d>()
        };
    }

    /// <summary>
    /// Reads the two definition points of a supported dimension.
    /// </summary>
    private static (Point3d First, Point3d Last)? DefinitionPoints(Dimension dimension)
    {
        // Each pair becomes the First and Last endpoints tracked by the Points record; for a
        // radial dimension First is the centre. Other dimension types give null and
        // RealignDimensions skips them.
        return dimension switch
        {
            AlignedDimension aligned => (aligned.XLine1Point, aligned.XLine2Point),
            RotatedDimension rotated => (rotated.XLine1Point, rotated.XLine2Point),
            RadialDimension radial => (radial.Center, radial.ChordPoint),
            DiametricDimension diametric => (diametric.ChordPoint, diametric.FarChordPoint),
            _ => null
        };
    }

    /// <summary>
    /// Reports whether a source entity, or the content of a nested block, supplies the point.
    /// </summary>
    private static bool Touches(
        Entity entity,
        Transaction transaction,
        Point3d point,
        bool curved,
        int depth = 0)
    {
        // Nested blocks more than eight levels below the starting entity are not inspected and
        // count as no match.
        if (depth > 8)
        {
            return false;
        }
        if (entity is BlockReference block)
        {
            // The point is carried into each nested definition's coordinates, so the entities
            // there are compared in their own frame.
            Point3d local = point.TransformBy(block.BlockTransform.Inverse());
            return ((BlockTableRecord)transaction.GetObject(block.BlockTableRecord, OpenMode.ForRead))
                .Cast<ObjectId>()
                .Select(i => transaction.GetObject(i, OpenMode.ForRead))
                .OfType<Entity>()
                .Any(e => Touches(e, transaction, local, curved, depth + 1));
        }
        // Uses the same anchor points and 1e-5 tolerance as Locate, but with no extents check and
        // no geometry count limit.
        if (GetCurvePoints(entity).Any(p => p.DistanceTo(point) < 1e-5))
        {
            return true;
        }
        if (curved && entity is Polyline polyline)
        {
            int arcSegmentCount = polyline.Closed
                ? polyline.NumberOfVertices
                : polyline.NumberOfVertices - 1;
            for (int segment = 0; segment < arcSegmentCount; segment++)
            {
                if (polyline.GetSegmentType(segment) != SegmentType.Arc)
                {
                    continue;
                }
                using Autodesk.AutoCAD.Geometry.CircularArc3d arc = polyline.GetArcSegmentAt(segment);
                if (arc.Center.DistanceTo(point) < 1e-5)
                {
                    return true;
                }
            }
        }
        if (curved && entity is Curve curveEntity)
        {
            return curveEntity.GetClosestPointTo(point, false).DistanceTo(point) < 1e-5;
        }
        return false;
    }

    /// <summary>
    /// Captures the detail's scale fingerprint together with its block transform.
    /// </summary>
    private static string CaptureViewStamp(BlockReference block, Transaction transaction)
    {
        // Round-trip formatting of all sixteen matrix entries means any move, rotation or scale of
        // the block, or any fingerprint change, yields a different string; stamps are compared for
        // exact equality.
        return DetailScaleHelper.ReadScaleRecord(block, transaction).Fingerprint
            + "|"
            + string.Join(
                ",",
                block.BlockTransform.ToArray().Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Maps a stored projection point into model space through the current block transform.
    /// </summary>
    private static Point3d? ReadProjectionPoint(
        BlockReference block,
        Transaction transaction,
        GalbeTor.Geometry.Point2? source)
    {
        // Null means no manual point is stored, so the caller falls back to the curve reference.
        if (source is not { } point)
        {
            return null;
        }
        double factor = DetailScaleHelper.ReadScaleRecord(block, transaction).Plan.Factor;
        // Manual points are kept in unscaled projection units: with Plan.Factor 0.05 a stored
        // (200, 80) becomes local (10, 4) before the block transform is applied.
        return new Point3d(point.X * factor, point.Y * factor, 0).TransformBy(block.BlockTransform);
    }

    /// <summary>
    /// Converts a model-space endpoint into the retained projection's coordinates.
    /// </summary>
    private static GalbeTor.Geometry.Point2 ProjectionPoint(
        BlockReference block,
        Transaction transaction,
        Point3d point)
    {
        double factor = DetailScaleHelper.ReadScaleRecord(block, transaction).Plan.Factor;
        Point3d local = point.TransformBy(block.BlockTransform.Inverse());
        // Inverse of ReadProjectionPoint: local (10, 4) with factor 0.05 is stored as (200, 80),
        // so the point keeps its place on the projection when the factor later changes.
        return new GalbeTor.Geometry.Point2(local.X / factor, local.Y / factor);
    }

    /// <summary>
    /// Reads the source-point state stored on the dimension.
    /// </summary>
    private static Points? ReadPoints(Dimension dimension, Transaction transaction)
    {
        // A dimension never written by WritePoints has no dictionary or no entry, and reads as
        // having no stored state.
        if (dimension.ExtensionDictionary.IsNull)
        {
            return null;
        }
        var dictionary = (DBDictionary)transaction.GetObject(
            dimension.ExtensionDictionary,
            OpenMode.ForRead);
        if (!dictionary.Contains(DataKey))
        {
            return null;
        }
        var record = (Xrecord)transaction.GetObject(dictionary.GetAt(DataKey), OpenMode.ForRead);
        using ResultBuffer? buffer = record.Data;
        TypedValue[]? values = buffer?.AsArray();
        // Anything other than exactly one string value is treated as no stored state.
        if (values is not [{ Value: string serialized }])
        {
            return null;
        }
        return JsonSerializer.Deserialize<Points>(serialized);
    }

    /// <summary>
    /// Stores endpoint state with the dimension itself, independent of the current selection.
    /// </summary>
    private static void WritePoints(
        Dimension dimension,
        BlockReference block,
        Points points,
        Transaction transaction)
    {
        // The owner link is written before the dictionary is opened, and each call replaces the
        // whole stored record.
        BeamOutlineHelper.SetLinkedId((Entity)dimension, transaction, OwnerKey, block.ObjectId);
        var dictionary = (DBDictionary)transaction.GetObject(
            dimension.ExtensionDictionary,
            OpenMode.ForWrite);
        using var buffer = new ResultBuffer(new TypedValue((int)DxfCode.Text, JsonSerializer.Serialize(points)));
        // An existing Xrecord is overwritten in place; otherwise a new one is added under DataKey
        // and registered with the transaction.
        if (dictionary.Contains(DataKey))
        {
            var existing = (Xrecord)transaction.GetObject(dictionary.GetAt(DataKey), OpenMode.ForWrite);
            existing.Data = buffer;
            return;
        }
        using var record = new Xrecord { Data = buffer };
        dictionary.SetAt(DataKey, record);
        transaction.AddNewlyCreatedDBObject(record, true);
    }

    /// <summary>
    /// Moves tracked layout dimensions to follow their detail blocks and reports whether anything changed.
    /// </summary>
    internal static bool RealignDimensions(Database database, Transaction transaction)
    {
        // Set whenever a dimension or its stored record is written, so the caller can tell whether
        // the transaction changed anything.
        var modified = false;
        ObjectId[] spaceIds = ((BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))
            .Cast<ObjectId>()
            .ToArray();
        foreach (ObjectId spaceId in spaceIds)
        {
            var space = (BlockTableRecord)transaction.GetObject(spaceId, OpenMode.ForRead);
            // Only layout block table records are scanned, and layouts from external references
            // are excluded.
            if (!space.IsLayout || space.IsFromExternalReference)
            {
                continue;
            }
            // Erased ids are dropped before opening, and the array serves both the detail search
            // and the dimension loop.
            Entity[] spaceEntities = space.Cast<ObjectId>()
                .Where(i => !i.IsErased)
                .Select(i => transaction.GetObject(i, OpenMode.ForRead))
                .OfType<Entity>()
                .ToArray();
            // A detail qualifies only with a scale record and unit X and Y scale; a tracked
            // dimension whose block becomes scaled finds no source block and is left alone.
            BlockReference[] details = spaceEntities
                .OfType<BlockReference>()
                .Where(b => DetailScaleHelper.HasScaleRecord(b, transaction)
                    && Math.Abs(b.ScaleFactors.X - 1) < 1e-8
                    && Math.Abs(b.ScaleFactors.Y - 1) < 1e-8)
                .ToArray();
            if (details.Length == 0)
            {
                continue;
            }
            foreach (Dimension dimension in spaceEntities.OfType<Dimension>())
            {
                (Point3d First, Point3d Last)? before = DefinitionPoints(dimension);
                // Unsupported dimension types and dimensions on locked layers are never edited.
                if (!before.HasValue
                    || ((LayerTableRecord)transaction.GetObject(dimension.LayerId, OpenMode.ForRead)).IsLocked)
                {
                    continue;
                }
                ObjectId owner = BeamOutlineHelper.GetLinkedId(dimension, transaction, OwnerKey);
                Points? points = ReadPoints(dimension, transaction);
                BlockReference? sourceBlock = null;
                // An owner link that is erased, invalid, or not among this layout's details leaves
                // sourceBlock null; because the link is set, the dimension is not re-adopted
                // either.
                if (!owner.IsNull && owner.IsValid && !owner.IsErased)
                {
                    sourceBlock = details.FirstOrDefault(v => v.ObjectId == owner);
                }
                // Adoption runs only for dimensions with no owner link, and only when the style
                // name starts with the prefix checked below, ignoring case.
                if (sourceBlock is null && owner.IsNull)
                {
                    string style = ((DimStyleTableRecord)transaction.GetObject(
                        dimension.DimensionStyle,
                        OpenMode.ForRead)).Name;
                    if (!style.StartsWith("VELLAVIA_GALBETOR_", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Radial and diametric dimensions may sit on arc centres or along curves, so
                    // Locate's curved search is enabled for them.
                    bool curved = dimension is RadialDimension or DiametricDimension;
                    var transients = details
                        .Select(v => new
                        {
                            Block = v,
                            First = Locate(v, transaction, before.Value.First, curved),
                            Last = Locate(v, transaction, before.Value.Last, curved)
                        })
                        .Where(v => v.First is not null && v.Last is not null)
                        .ToArray();
                    // Both endpoints must resolve on the same detail, and exactly one detail may
                    // qualify; none or several leave the dimension untracked.
                    if (transients.Length != 1)
                    {
                        continue;
                    }
                    var transient = transients[0];
                    sourceBlock = transient.Block;
                    // The first RootCount source ids give the detail's root source entities; null,
                    // invalid and erased ids are dropped.
                    Entity[] fragments = DetailScaleHelper.GetSourceIds(sourceBlock, transaction)
                        .Take(DetailScaleHelper.ReadScaleRecord(sourceBlock, transaction).RootCount)
                        .Where(i => !i.IsNull && i.IsValid && !i.IsErased)
                        .Select(i => transaction.GetObject(i, OpenMode.ForRead))
                        .OfType<Entity>()
                        .ToArray();
                    // When the root source entities themselves supply both points, the dimension
                    // is not adopted.
                    if (fragments.Any(e => Touches(e, transaction, before.Value.First, curved))
                        && fragments.Any(e => Touches(e, transaction, before.Value.Last, curved)))
                    {
                        continue;
                    }
                    // New state is stamped with the current view, so the steps below see no view
                    // change on this pass.
                    points = new Points(
                        transient.First!.Value.Curve,
                        transient.First.Value.Vertex,
                        transient.Last!.Value.Curve,
                        transient.Last.Value.Vertex)
                    {
                        FirstParameter = transient.First.Value.Parameter,
                        LastParameter = transient.Last.Value.Parameter,
                        ViewStamp = CaptureViewStamp(sourceBlock, transaction)
                    };
                    WritePoints(dimension, sourceBlock, points, transaction);
                    modified = true;
                }
                // From here, newly adopted and previously tracked dimensions follow the same path.
                if (sourceBlock is not null && points is not null)
                {
                    try
                    {
                        string stamp = CaptureViewStamp(sourceBlock, transaction);
                        // A stored manual point takes precedence over the curve reference for that
                        // endpoint.
                        Point3d firstPoint = ReadProjectionPoint(sourceBlock, transaction, points.ManualFirst)
                            ?? PointAt(sourceBlock, transaction, points.FirstCurve, points.FirstVertex, points.FirstParameter);
                        Point3d lastPoint = ReadProjectionPoint(sourceBlock, transaction, points.ManualLast)
                            ?? PointAt(sourceBlock, transaction, points.LastCurve, points.LastVertex, points.LastParameter);
                        // Edit detection uses a 1e-6 gap, looser than the 1e-8 no-change test
                        // below; under an unchanged view, smaller gaps are snapped back to the
                        // stored points instead of being taken as edits.
                        if (points.ViewStamp == stamp
                            && (firstPoint.DistanceTo(before.Value.First) > 1e-6
                                || lastPoint.DistanceTo(before.Value.Last) > 1e-6))
                        {
                            // The view is unchanged but the dimension was edited, so its current
                            // points become the new anchors.
                            bool curved = dimension is RadialDimension or DiametricDimension;
                            Reference? recoveredFirst = Locate(sourceBlock, transaction, before.Value.First, curved);
                            Reference? recoveredLast = Locate(sourceBlock, transaction, before.Value.Last, curved);
                            // If either point is no longer on the detail's geometry, both are kept
                            // as manual projection coordinates and the old curve references stay
                            // in the record.
                            if (recoveredFirst is null || recoveredLast is null)
                            {
                                points = points with
                                {
                                    ManualFirst = ProjectionPoint(sourceBlock, transaction, before.Value.First),
                                    ManualLast = ProjectionPoint(sourceBlock, transaction, before.Value.Last)
                                };
                            }
                            else
                            {
                                // Re-located points replace the references, and building a new
                                // record drops any manual points.
                                points = new Points(
                                        recoveredFirst.Value.Curve,
                                        recoveredFirst.Value.Vertex,
                                        recoveredLast.Value.Curve,
                                        recoveredLast.Value.Vertex)
                                {
                                    FirstParameter = recoveredFirst.Value.Parameter,
                                    LastParameter = recoveredLast.Value.Parameter,
                                    ViewStamp = stamp
                                };
                            }
                            WritePoints(dimension, sourceBlock, points, transaction);
                            // The dimension already sits at its edited points, so nothing is moved
                            // for it below.
                            firstPoint = before.Value.First;
                            lastPoint = before.Value.Last;
                            modified = true;
                        }
                        // An empty ViewStamp, the record's default, never equals a captured stamp,
                        // which always contains the separator.
                        if (points.ViewStamp != stamp)
                        {
                            // A view transform alone keeps the stored references on the same entities.
                            points = points with { ViewStamp = stamp };
                            WritePoints(dimension, sourceBlock, points, transaction);
                            modified = true;
                        }
                        // Dimlfac is brought in line with the plan's DimensionFactor even when
                        // neither point moved.
                        double factor = DetailScaleHelper.ReadScaleRecord(sourceBlock, transaction).Plan.DimensionFactor;
                        // Nothing is written when both points are within 1e-8 of where they are
                        // and the factor already matches.
                        if (firstPoint.DistanceTo(before.Value.First) < 1e-8
                            && lastPoint.DistanceTo(before.Value.Last) < 1e-8
                            && Math.Abs(dimension.Dimlfac - factor) < 1e-10)
                        {
                            continue;
                        }
                        // The dimension was opened for read when the layout was scanned.
                        if (!dimension.IsWriteEnabled)
                        {
                            dimension.UpgradeOpen();
                        }
                        // Shift the dimension line by the mean movement of its definition points.
                        var delta = new Vector3d(
                            (firstPoint.X + lastPoint.X - before.Value.First.X - before.Value.Last.X) / 2,
                            (firstPoint.Y + lastPoint.Y - before.Value.First.Y - before.Value.Last.Y) / 2,
                            0);
                        // With First moving from (0, 0) to (2, 0) and Last from (10, 0) to (14,
                        // 2), the dimension line shifts by (3, 1); radial and diametric dimensions
                        // take only their two points.
                        switch (dimension)
                        {
                            case AlignedDimension aligned:
                                aligned.XLine1Point = firstPoint;
                                aligned.XLine2Point = lastPoint;
                                aligned.DimLinePoint += delta;
                                break;
                            case RotatedDimension rotated:
                                rotated.XLine1Point = firstPoint;
                                rotated.XLine2Point = lastPoint;
                                rotated.DimLinePoint += delta;
                                break;
                            case RadialDimension radial:
                                radial.Center = firstPoint;
                                radial.ChordPoint = lastPoint;
                                break;
                            case DiametricDimension diametric:
                                diametric.ChordPoint = firstPoint;
                                diametric.FarChordPoint = lastPoint;
                                break;
                        }
                        // RecomputeDimensionBlock regenerates the dimension's graphics from the
                        // new points and factor.
                        dimension.Dimlfac = factor;
                        dimension.RecomputeDimensionBlock(true);
                        modified = true;
                    }
                    catch (ArgumentException)
                    {
                        // A stale source reference leaves the dimension as it was.
                    }
                }
            }
        }
        // True if any dimension or stored record in any layout was written.
        return modified;
    }

    /// <summary>
    /// Stores which projected endpoints a dimension follows when the view is scaled or panned.
    /// </summary>
    private sealed record Points(
        int FirstCurve,
        int FirstVertex,
        int LastCurve,
        int LastVertex)
    {
        /// <summary>
        /// Curve parameter for a First reference whose vertex is -1; Locate leaves it null for
        /// vertex and arc-centre references.
        /// </summary>
        public double? FirstParameter { get; init; }
        public double? LastParameter { get; init; }
        /// <summary>
        /// Scale fingerprint plus block transform captured when the references were last known to
        /// match the view.
        /// </summary>
        public string ViewStamp { get; init; } = "";
        /// <summary>
        /// Point in unscaled projection units, used instead of the First reference when set;
        /// RealignDimensions sets ManualFirst and ManualLast together.
        /// </summary>
        public GalbeTor.Geometry.Point2? ManualFirst { get; init; }
        public GalbeTor.Geometry.Point2? ManualLast { get; init; }
    }

    /// <summary>
    /// Names the curve supporting one measurement endpoint.
    /// </summary>
    private readonly record struct Reference(
        int Curve,
        int Vertex,
        double? Parameter = null);
}
