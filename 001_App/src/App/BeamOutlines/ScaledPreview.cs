/*
 * Builds a scaled in-memory copy of a selected detail, plus a SHA-256 fingerprint of that copy's
 * content. Create validates the plan and takes the lower-left corner of the selection as a base
 * point. It then builds one transform that moves this base to the origin and scales by the plan
 * factor. Unlinked entities go through AddEntity, which flattens block references recursively,
 * while linked block references are handed to MarkPlacement. The copies, their transformed source
 * bounds and the dimension snapshots are kept in dictionaries keyed by the copy, which
 * ComputeFingerprint, GetOutlines and PrepareForSave read later.
 */
using System.Text;
using System.Security.Cryptography;
using System.Globalization;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using App.BlockOverrules;
using GalbeTor.Core.Detailing;
using GalbeTor.Geometry;
using GalbeTor.UI.Settings;
using Messages = Localization.Messages;

namespace App.BeamOutlines;

/// <summary>
/// The instance owns every entity in Entities and the style record held by each dimension snapshot,
/// and Dispose releases all of them.
/// </summary>
internal sealed class ScaledPreview : IDisposable
{
    /// <summary>
    /// Order is fixed: the AddEntity copies first, then the MarkPlacement entities, then the
    /// optional caption last.
    /// </summary>
    internal List<Entity> Entities { get; } = [];

    /// <summary>
    /// Set before the caption is appended, so Entities.Take(GeometryCount) yields detail geometry
    /// without the caption.
    /// </summary>
    internal int GeometryCount { get; private set; }
    /// <summary>
    /// Minimum X and Y of the selection's extents in source coordinates, with Z forced to 0; this
    /// point maps to the preview origin.
    /// </summary>
    internal Point3d SourceBase { get; private set; }
    /// <summary>
    /// Create replaces this with a 64-character uppercase hex SHA-256 digest once the preview is
    /// complete.
    /// </summary>
    internal string Fingerprint { get; private set; } = Messages.CK();
    /// <summary>
    /// Plan factor, used to divide text sizes back so that text keeps its source height while
    /// geometry scales.
    /// </summary>
    private double _factor = 1;
    /// <summary>
    /// Keyed by the copied dimension, which is the same object later passed to PrepareForSave.
    /// </summary>
    private readonly Dictionary<Dimension, DimensionSnapshot> _dimensions = [];
    /// <summary>
    /// Only AddEntity copies get an entry; MarkPlacement entities and the caption have none.
    /// </summary>
    private readonly Dictionary<Entity, Extents3d> _previewBounds = [];

    internal static ScaledPreview Create(IReadOnlyList<Entity> entities, Transaction tr,
        DetailScalePlan plan, GalbeTorSettings settings, bool withCaption = true)
    {
        // Validate runs before the instance is built, so an invalid plan allocates nothing;
        // _factor is set here so that AddEntity can read it.
        plan.Validate(); ScaledPreview preview = new() { _factor = plan.Factor };
        try
        {
            // Empty selections and selections of more than 500 entities are rejected; the catch
            // disposes the empty preview before rethrowing.
            if (entities.Count == 0 || entities.Count > 500) throw new ArgumentException(Messages.mR());
            // An entity counts as unlinked when GetLinkedId returns a null id; only these are
            // copied geometry by geometry.
            Entity[] unlinked = [.. entities.Where(e => BeamOutlineHelper.GetLinkedId(e, tr, Messages.bA()).IsNull)];
            // Base point comes only from unlinked entities, falling back to the whole selection
            // when every entity is linked, so extents is never empty and Min never throws.
            Extents3d[] extents = [.. (unlinked.Length != 0 ? unlinked : entities.ToArray()).Select(e => e.GeometricExtents)];
            // Example: extents with minimum corners (100, 80) and (120, 50) give SourceBase (100,
            // 50, 0).
            preview.SourceBase = new(extents.Min(b => b.MinPoint.X), extents.Min(b => b.MinPoint.Y), 0);
            // Matrices apply right to left, so the shift comes first and the scaling second; with
            // factor 0.5 and base (100, 50), the point (300, 150) becomes (200, 100) and then
            // (100, 50).
            Matrix3d transform = Matrix3d.Scaling(plan.Factor, Point3d.Origin) * Matrix3d.Displacement(Point3d.Origin - preview.SourceBase);
            foreach (var entity in unlinked)
            {
                Matrix3d entityTransform;
                // For a block with a boundary polyline, the inverse of its DetailScaling matrix is
                // applied before the shift and scale, which removes that scaling from the block.
                if (entity is BlockReference block && SlabRebarPlacement.GetBoundaryPolyline(block, tr) is not null)
                    entityTransform = transform * DetailScaling.GetScaleMatrix(block, tr).Inverse();
                else
                    entityTransform = transform;
                // Depth 0 with a null parent marks a top-level entity, so its ByBlock properties
                // are kept as they are.
                preview.AddEntity(entity, tr, entityTransform, 0, null);
            }
            // Linked references use the plain transform and get no bounds or dimension snapshot,
            // so the fingerprint records only their common properties.
            foreach (var linked in entities.OfType<BlockReference>().Where(e => !BeamOutlineHelper.GetLinkedId(e, tr, Messages.bA()).IsNull))
                preview.Entities.AddRange(MarkPlacement.BuildEntitiesForBlock(linked, tr, transform, settings));
            preview.GeometryCount = preview.Entities.Count;
            foreach (var entity in preview.Entities) entity.Visible = true;
            if (withCaption)
            {
                double unitFactor = DocumentStartup.GetUnitFactor(entities[0].Database, settings.LengthUnit);
                double textHeight = settings.DrawingPresentation.ModelSize(settings.DrawingPresentation.BarMarkHeightPaperMm, false) / unitFactor;
                // The caption sits two and a half text heights below the origin, i.e. below the
                // detail's lower-left corner after the shift to SourceBase; with textHeight = 3 it
                // lands at y = -7.5.
                var caption = new DBText { TextString = plan.Caption, Position = new Point3d(0, -textHeight * 2.5, 0), Height = textHeight,
                    TextStyleId = TextStyleHelper.GetOrCreateTextStyle(entities[0].Database, tr, settings.BarMarks.Font), ColorIndex = 7 };
                // SetDatabaseDefaults overwrites color, layer and style with the database's
                // current values, so these are assigned again after it.
                caption.SetDatabaseDefaults(entities[0].Database); caption.ColorIndex = 7; caption.Layer = Messages.GN(); caption.TextStyleId = TextStyleHelper.GetOrCreateTextStyle(entities[0].Database, tr, settings.BarMarks.Font);
                preview.Entities.Add(caption);
            }
            // Computed last, so the caption's text and position are part of the fingerprint.
            preview.Fingerprint = preview.ComputeFingerprint(plan);
            return preview;
        }
        catch { preview.Dispose(); throw; }
    }

    /// <summary>
    /// Values are captured from the source dimension before the copy is transformed; TextPosition
    /// alone is stored in preview coordinates.
    /// </summary>
    sealed record DimensionSnapshot(DimStyleTableRecord Style, double LinearFactor, double ParentFactor,
        double Measurement, string Text, Point3d TextPosition);
    /// <summary>
    /// depth is the block nesting depth and parent the block reference that contained entity, or
    /// null at the top level.
    /// </summary>
    void AddEntity(Entity entity, Transaction tr, Matrix3d transform, int depth, Entity? parent)
    {
        // Exceeding 8 nesting levels or 20000 copies aborts the whole build, and the catch in
        // Create disposes what was already added.
        if (depth > 8 || Entities.Count >= 20000) throw new ArgumentException(Messages.mr());
        if (entity is BlockReference block)
        {
            if (DetailScaleHelper.HasScaleRecord(block, tr)) throw new ArgumentException(Messages.mS());
            // Only uniform X/Y scale and a +Z normal are accepted, since totalScale below reads a
            // single axis length.
            if (Math.Abs(block.ScaleFactors.X - block.ScaleFactors.Y) > 1e-8 || Math.Abs(block.Normal.Z - 1) > 1e-8)
                throw new ArgumentException(Messages.ms());
            // Definition entities get the block transform before the preview transform; attribute
            // definitions are skipped because the insert's attribute references are added below.
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(block.BlockTableRecord, OpenMode.ForRead))
                if (tr.GetObject(id, OpenMode.ForRead) is Entity e && e is not AttributeDefinition)
                    AddEntity(e, tr, transform * block.BlockTransform, depth + 1, block);
            // Attribute values of the insert are already placed in the insert's own space.
            foreach (ObjectId id in block.AttributeCollection)
                if (tr.GetObject(id, OpenMode.ForRead) is AttributeReference ar && !ar.Invisible)
                    AddEntity(ar, tr, transform, depth + 1, block);
            // The reference itself is never copied, only its flattened contents.
            return;
        }

        Entity copy;
        if (entity is Polyline p)
        {
            // Only polylines at zero elevation with a +Z normal are accepted; the new polyline is
            // rebuilt from 2D vertices, bulges, widths and the closed flag.
            if (Math.Abs(p.Elevation) > .001 || Math.Abs(p.Normal.Z - 1) > 1e-8)
                throw new ArgumentException(Messages.mT());
            var copied = new Polyline(p.NumberOfVertices) { Closed = p.Closed };
            for (int i = 0; i < p.NumberOfVertices; i++)
                copied.AddVertexAt(i, p.GetPoint2dAt(i), p.GetBulgeAt(i), p.GetStartWidthAt(i),
                    p.GetEndWidthAt(i));
            copy = copied;
        }
        else if (entity is Line l)
        {
            // Lines must lie at Z = 0 within 0.001 at both ends.
            if (Math.Abs(l.StartPoint.Z) > .001 || Math.Abs(l.EndPoint.Z) > .001)
                throw new ArgumentException(Messages.mt());
            copy = new Line(l.StartPoint, l.EndPoint);
        }
        else if (entity is Arc ar)
        {
            if (Math.Abs(ar.Center.Z) > .001 || Math.Abs(ar.Normal.Z - 1) > 1e-8)
                throw new ArgumentException(Messages.mU());
            copy = new Arc(ar.Center, ar.Normal, ar.Radius, ar.StartAngle, ar.EndAngle);
        }
        else if (entity is Circle ci)
        {
            if (Math.Abs(ci.Center.Z) > .001 || Math.Abs(ci.Normal.Z - 1) > 1e-8)
                throw new ArgumentException(Messages.mu());
            copy = new Circle(ci.Center, ci.Normal, ci.Radius);
        }
        else if (entity is Dimension || entity is DBText || entity is MText || entity is MLeader || entity is Leader or Solid or Hatch or Ellipse or Spline or DBPoint or Polyline2d or Polyline3d)
            copy = (Entity)entity.Clone();
        else throw new ArgumentException(entity.GetType().Name + Messages.mV());
        try
        {
            // Defaults are applied first, so the layer, color, lineweight and linetype copied
            // below take effect over them.
            copy.SetDatabaseDefaults(entity.Database);
            // Only one level is resolved: the immediate parent's own layer, color and lineweight
            // are used, so a parent that is itself ByBlock passes ByBlock on.
            copy.LayerId = parent is not null && entity.Layer == Messages.GN() ? parent.LayerId : entity.LayerId;
            copy.Color = entity.Color.ColorMethod == Autodesk.AutoCAD.Colors.ColorMethod.ByBlock && parent is not null ? parent.Color : entity.Color;
            copy.LineWeight = entity.LineWeight == LineWeight.ByBlock && parent is not null ? parent.LineWeight : entity.LineWeight;
            copy.LinetypeId = entity.LinetypeId; copy.LinetypeScale = entity.LinetypeScale;
            if (copy is DBText dt && entity is DBText source) dt.TextStyleId = source.TextStyleId;
            if (copy is MText mt && entity is MText source2) mt.TextStyleId = source2.TextStyleId;
            // Bounds are taken from the source and transformed by the transform, so they are in detail
            // coordinates even for entities whose own extents change after cloning.
            var bounds = entity.GeometricExtents; bounds.TransformBy(transform); _previewBounds[copy] = bounds;
            // totalScale is the total scale of the transform, including nested block scales; with
            // factor 0.5 inside a block scaled 2, totalScale is 1.
            double totalScale = transform.CoordinateSystem3d.Xaxis.Length;
            // Example: Dimlfac 1 with totalScale 0.5 stores LinearFactor 2, so the scaled
            // dimension still shows the source length; ParentFactor is the nested block scale,
            // which is 1 at the top level.
            if (copy is Dimension d && entity is Dimension sd)
                _dimensions[d] = new(sd.GetDimstyleData(), sd.Dimlfac / totalScale,
                    totalScale / _factor, sd.Measurement, sd.DimensionText, sd.TextPosition.TransformBy(transform));
            copy.TransformBy(transform);
            // TransformBy multiplied the height by totalScale, so dividing by _factor leaves only
            // the block scale; at the top level, height 2.5 becomes 1.25 and then 2.5 again.
            if (copy is DBText scaledText) scaledText.Height /= _factor;
            // The width is divided as well, so the wrapping of the MText matches the source.
            if (copy is MText scaledMText) { scaledMText.TextHeight /= _factor; scaledMText.Width /= _factor; }
            if (copy is MLeader ml && entity is MLeader mlOld)
            {
                // Sizes are computed from the source values; with factor 0.5 inside a block scaled
                // 2, TextHeight 2.5 becomes 2.5 × 1 / 0.5 = 5.
                ml.MLeaderStyle = mlOld.MLeaderStyle; ml.TextHeight = mlOld.TextHeight * totalScale / _factor;
                ml.ArrowSize = mlOld.ArrowSize * totalScale / _factor;
                if (ml.ContentType == ContentType.MTextContent)
                    using (var mcontents = ml.MText) { mcontents.Width /= _factor; ml.MText = mcontents; }
            }
            if (copy is Leader ld && entity is Leader ldOld)
                ld.Dimscale = ldOld.Dimscale * totalScale / _factor;
            // The Z check uses the transformed bounds, so a block transform that lifts geometry
            // off Z = 0 is rejected here.
            if (Math.Abs(bounds.MinPoint.Z) > .001 || Math.Abs(bounds.MaxPoint.Z) > .001) throw new ArgumentException(Messages.mv());
            // Any throw above this line disposes the unfinished copy before rethrowing.
            Entities.Add(copy);
        }
        catch { copy.Dispose(); throw; }
    }

    /// <summary>
    /// Expects the entity to belong to a database that has an open top transaction; only dimensions
    /// that have a snapshot are rebuilt.
    /// </summary>
    internal void PrepareForSave(Entity entity)
    {
        if (entity is Dimension d && _dimensions.TryGetValue(d, out var snapshot))
        {
            Transaction tr = d.Database.TransactionManager.TopTransaction ?? throw new InvalidOperationException(Messages.mW());
            var table = (BlockTable)tr.GetObject(d.Database.BlockTableId, OpenMode.ForWrite);
            // Each dimension gets a new block record of its own, which RecomputeDimensionBlock
            // then draws into.
            using var record = new BlockTableRecord { Name = Messages.mw() };
            table.Add(record); tr.AddNewlyCreatedDBObject(record, true);
            d.DimBlockId = record.ObjectId; d.SetDimstyleData(snapshot.Style);
            // A style Dimscale of 0 is treated as 1, so with ParentFactor 2 the dimension gets
            // Dimscale 2, while a style Dimscale of 10 with ParentFactor 1 stays 10.
            d.Dimscale = (snapshot.Style.Dimscale == 0 ? 1 : snapshot.Style.Dimscale) * snapshot.ParentFactor;
            // Angular dimensions keep their Dimlfac, because the linear factor does not affect
            // angles.
            if (d is not LineAngularDimension2 and not Point3AngularDimension)
                d.Dimlfac = snapshot.LinearFactor;
            d.RecomputeDimensionBlock(true);
        }

        // Copies are detached from other objects: hatch associativity is turned off and a leader's
        // annotation id is cleared.
        if (entity is Hatch h && h.Associative) h.Associative = false;
        if (entity is Leader ld && !ld.Annotation.IsNull) ld.Annotation = ObjectId.Null;
    }

    /// <summary>
    /// Every value is written with a leading '|' separator and culture-invariant formatting, so the
    /// same content always produces the same UTF-8 text and therefore the same hash.
    /// </summary>
    string ComputeFingerprint(DetailScalePlan plan)
    {
        FingerprintBuffer buffer;
        buffer.text = new StringBuilder(Messages.mX());
        // The plan's scales come first, so the same geometry under a different plan gives a
        // different fingerprint.
        buffer.text.Append(plan.SheetScale).Append('|').Append(plan.DetailScale);
        foreach (var e in Entities)
        {
            buffer.text.Append('|').Append(e.GetType().Name).Append('|').Append(e.LayerId)
                .Append('|').Append(e.Color.ColorMethod).Append('|').Append(e.ColorIndex).Append('|')
                .Append(e.Color.ColorValue.ToArgb()).Append('|').Append((int)e.LineWeight).Append('|')
                .Append(e.LinetypeId);
            AppendValue(e.LinetypeScale, ref buffer);
            if (_previewBounds.TryGetValue(e, out var bounds))
            {
                AppendValue(bounds.MinPoint, ref buffer); AppendValue(bounds.MaxPoint, ref buffer);
            }
            // The first matching branch wins; Polyline, Line, Arc and Circle come before the Curve
            // fallback because they are Curves too.
            if (e is Polyline p)
            {
                buffer.text.Append(p.Closed);
                for (int i = 0; i < p.NumberOfVertices; i++)
                {
                    AppendValue(p.GetPoint3dAt(i), ref buffer); AppendValue(p.GetBulgeAt(i), ref buffer);
                    AppendValue(p.GetStartWidthAt(i), ref buffer); AppendValue(p.GetEndWidthAt(i), ref buffer);
                }
            }
            else if (e is Line l)
            {
                AppendValue(l.StartPoint, ref buffer); AppendValue(l.EndPoint, ref buffer);
            }
            else if (e is Arc ar)
            {
                AppendValue(ar.Center, ref buffer); AppendValue(ar.Radius, ref buffer);
                AppendValue(ar.StartAngle, ref buffer); AppendValue(ar.EndAngle, ref buffer);
            }
            else if (e is Circle c)
            {
                AppendValue(c.Center, ref buffer); AppendValue(c.Radius, ref buffer);
            }
            else if (e is DBText dt)
            {
                AppendValue(dt.Position, ref buffer); AppendValue(dt.AlignmentPoint, ref buffer);
                AppendValue(dt.Height, ref buffer); AppendValue(dt.Rotation, ref buffer);
                // The length prefix keeps the field boundary unambiguous when the text itself
                // contains '|'.
                buffer.text.Append('|').Append(dt.TextString.Length)
                    .Append(':').Append(dt.TextString).Append('|').Append(dt.TextStyleId);
            }
            else if (e is MText mt)
            {
                AppendValue(mt.Location, ref buffer); AppendValue(mt.TextHeight, ref buffer);
                AppendValue(mt.Width, ref buffer); AppendValue(mt.Rotation, ref buffer);
                buffer.text.Append('|').Append(mt.Contents).Append('|').Append(mt.TextStyleId);
            }
            else if (e is Dimension d)
            {
                // Dimensions without a snapshot, such as MarkPlacement output, contribute only the
                // common properties above.
                if (!_dimensions.TryGetValue(d, out var m)) continue;
                AppendValue(m.Measurement, ref buffer); AppendValue(m.LinearFactor, ref buffer);
                AppendValue(m.ParentFactor, ref buffer); AppendValue(m.TextPosition, ref buffer);
                buffer.text.Append('|').Append(m.Text); AppendValue(m.Style.Dimtxt, ref buffer);
                AppendValue(m.Style.Dimasz, ref buffer); AppendValue(m.Style.Dimgap, ref buffer);
                AppendValue(m.Style.Dimscale, ref buffer); AppendValue((double)m.Style.Dimdec, ref buffer);
                buffer.text.Append('|').Append(m.Style.Dimpost).Append('|').Append(m.Style.Dimtxsty)
                    .Append('|').Append(m.Style.Dimclrd.ColorValue.ToArgb()).Append('|')
                    .Append(m.Style.Dimclre.ColorValue.ToArgb()).Append('|').Append(m.Style.Dimclrt.ColorValue.ToArgb());
            }
            else if (e is MLeader ml)
            {
                if (ml.ContentType == ContentType.MTextContent)
                    using (MText contents = ml.MText) buffer.text.Append('|').Append(contents?.Contents);
                AppendValue(ml.TextHeight, ref buffer); AppendValue(ml.ArrowSize, ref buffer);
            }
            else if (e is Hatch h)
            {
                AppendValue(h.PatternScale, ref buffer); AppendValue(h.PatternAngle, ref buffer);
                buffer.text.Append('|').Append(h.PatternName).Append('|').Append(h.NumberOfLoops);
                for (int i = 0; i < h.NumberOfLoops; i++)
                {
                    HatchLoop loop = h.GetLoopAt(i);
                    // Only polyline loops contribute vertices; other loop types are reflected only
                    // in the loop count.
                    if (loop.IsPolyline)
                        foreach (BulgeVertex v in loop.Polyline)
                        { AppendValue(v.Vertex.X, ref buffer); AppendValue(v.Vertex.Y, ref buffer); AppendValue(v.Bulge, ref buffer); }
                }
            }
            else if (e is Curve cd)
                for (int s = 0; s <= 48; s++)
                    AppendValue(cd.GetPointAtParameter(cd.StartParam + ((cd.EndParam - cd.StartParam) * s / 48.0)), ref buffer);
            else if (e is Solid sd1) for (short n = 0; n < 4; n++) AppendValue(sd1.GetPointAt(n), ref buffer);
        }
        // SHA-256 gives 32 bytes, which become 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(buffer.text.ToString())));
    }

    private static void AppendValue(double value, ref FingerprintBuffer buffer)
        => buffer.text.Append('|').Append(value.ToString(Messages.Hw(), CultureInfo.InvariantCulture));

    private static void AppendValue(Point3d value, ref FingerprintBuffer buffer)
    {
        AppendValue(value.X, ref buffer); AppendValue(value.Y, ref buffer); AppendValue(value.Z, ref buffer);
    }
    [StructLayout(LayoutKind.Auto)]
    private struct FingerprintBuffer { public StringBuilder text; }

    /// <summary>
    /// Returns 2D outlines for at most the first 300 geometry entities; curves are sampled, other
    /// entities become rectangles from their bounds, and entities with neither are skipped.
    /// </summary>
    internal IReadOnlyList<IReadOnlyList<Point2>> GetOutlines()
    {
        List<IReadOnlyList<Point2>> outlines = [];
        foreach (var entity in Entities.Take(GeometryCount).Take(300))
            if (entity is Curve curve)
            {
                // A line needs only its two endpoints; other curves get 49 points, at StartParam
                // plus k/48 of the parameter range for k = 0 to 48.
                int count = curve is Line ? 1 : 48;
                Point2[] points = [.. Enumerable.Range(0, count + 1).Select(i => curve.GetPointAtParameter(curve.StartParam + (curve.EndParam - curve.StartParam) * i / count)).Select(p => new Point2(p.X, p.Y))];
                outlines.Add(points);
            }
            else if (_previewBounds.TryGetValue(entity, out var box))
            {
                double x=box.MinPoint.X, y=box.MinPoint.Y, x1=box.MaxPoint.X, y1=box.MaxPoint.Y;
                // The five corners close the rectangle by repeating the first point.
                outlines.Add(new BarDocumentList<Point2>(new Point2[] { new(x,y),new(x1,y),new(x1,y1),new(x,y1),new(x,y) }));
            }
        return outlines;
    }

    public void Dispose()
    {
        // Disposes the caption and MarkPlacement entities as well, then each snapshot's style
        // record from GetDimstyleData.
        foreach (var entity in Entities) entity.Dispose();
        foreach (var dimensionSnapshot in _dimensions.Values) dimensionSnapshot.Style.Dispose();
    }
}
