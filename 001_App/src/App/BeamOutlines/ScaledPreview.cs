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

internal sealed class ScaledPreview : IDisposable
{
    internal List<Entity> Entities { get; } = [];

    internal int GeometryCount { get; private set; }
    internal Point3d SourceBase { get; private set; }
    internal string Fingerprint { get; private set; } = Messages.CK();
    private double _factor = 1;
    private readonly Dictionary<Dimension, DimensionSnapshot> _dimensions = [];
    private readonly Dictionary<Entity, Extents3d> _previewBounds = [];

    internal static ScaledPreview Create(IReadOnlyList<Entity> t, Transaction u,
        DetailScalePlan v, GalbeTorSettings w, bool x = true)
    {
        var tr = u; v.Validate(); ScaledPreview z = new() { _factor = v.Factor };
        try
        {
            // Empty selections and more than 500 entities are rejected before any entity is
            // created.
            if (t.Count == 0 || t.Count > 500) throw new ArgumentException(Messages.mR());
            Entity[] aa = [.. t.Where(e => BeamOutlineHelper.GetLinkedId(e, tr, Messages.bA()).IsNull)];
            // Base point comes only from unlinked entities, falling back to the whole selection
            // when every entity is linked, so ab is never empty and Min never throws.
            Extents3d[] ab = [.. (aa.Length != 0 ? aa : t.ToArray()).Select(e => e.GeometricExtents)];
            z.SourceBase = new(ab.Min(b => b.MinPoint.X), ab.Min(b => b.MinPoint.Y), 0);
            // Moves the lower-left corner of the unlinked selection to the origin, then scales
            // about it; a point at SourceBase + (100, 50) with factor 0.5 ends at (50, 25).
            Matrix3d ac = Matrix3d.Scaling(v.Factor, Point3d.Origin) * Matrix3d.Displacement(Point3d.Origin - z.SourceBase);
            foreach (var af in aa)
            {
                Matrix3d ag;
                // Blocks carrying a slab boundary are already scaled by their own detail matrix;
                // multiplying by its inverse undoes that so the plan factor is not applied twice.
                if (af is BlockReference bi && SlabRebarPlacement.GetBoundaryPolyline(bi, u) is not null)
                    ag = ac * DetailScaling.GetScaleMatrix(bi, u).Inverse();
                else
                    ag = ac;
                z.AddEntity(af, u, ag, 0, null);
            }
            // Linked blocks are not flattened here; they are rebuilt through MarkPlacement with
            // the same base transform.
            foreach (var al in t.OfType<BlockReference>().Where(e => !BeamOutlineHelper.GetLinkedId(e, tr, Messages.bA()).IsNull))
                z.Entities.AddRange(MarkPlacement.BuildEntitiesForBlock(al, tr, ac, w));
            // GeometryCount is taken before the caption is added, so outlines and other consumers
            // of the first GeometryCount entries exclude the caption.
            z.GeometryCount = z.Entities.Count;
            foreach (var bi in z.Entities) bi.Visible = true;
            if (x)
            {
                double an = DocumentStartup.GetUnitFactor(t[0].Database, w.LengthUnit);
                double ao = w.DrawingPresentation.ModelSize(w.DrawingPresentation.BarMarkHeightPaperMm, false) / an;
                // The caption sits two and a half text heights below the origin, i.e. below the
                // detail's lower-left corner after the shift to SourceBase; with ao = 3 it lands
                // at y = -7.5.
                var ap = new DBText { TextString = v.Caption, Position = new Point3d(0, -ao * 2.5, 0), Height = ao,
                    TextStyleId = TextStyleHelper.GetOrCreateTextStyle(t[0].Database, tr, w.BarMarks.Font), ColorIndex = 7 };
                ap.SetDatabaseDefaults(t[0].Database); ap.ColorIndex = 7; ap.Layer = Messages.GN(); ap.TextStyleId = TextStyleHelper.GetOrCreateTextStyle(t[0].Database, tr, w.BarMarks.Font);
                z.Entities.Add(ap);
            }
            z.Fingerprint = z.ComputeFingerprint(v);
            return z;
        }
        catch { z.Dispose(); throw; }
    }

    sealed record DimensionSnapshot(DimStyleTableRecord Style, double LinearFactor, double ParentFactor,
        double Measurement, string Text, Point3d TextPosition);
    /// <summary>
    /// w is the block nesting depth and parent the block reference that contained t, or null at the
    /// top level.
    /// </summary>
    void AddEntity(Entity t, Transaction u, Matrix3d v, int w, Entity? parent)
    {
        // Nesting deeper than 8 or more than 20000 entities in total aborts the whole preview.
        if (w > 8 || Entities.Count >= 20000) throw new ArgumentException(Messages.mr());
        if (t is BlockReference x)
        {
            if (DetailScaleHelper.HasScaleRecord(x, u)) throw new ArgumentException(Messages.mS());
            // Only uniformly scaled blocks in the XY plane are accepted, so the combined transform
            // stays a similarity and circles stay circles.
            if (Math.Abs(x.ScaleFactors.X - x.ScaleFactors.Y) > 1e-8 || Math.Abs(x.Normal.Z - 1) > 1e-8)
                throw new ArgumentException(Messages.ms());
            foreach (ObjectId id in (BlockTableRecord)u.GetObject(x.BlockTableRecord, OpenMode.ForRead))
                if (u.GetObject(id, OpenMode.ForRead) is Entity e && e is not AttributeDefinition)
                    AddEntity(e, u, v * x.BlockTransform, w + 1, x);
            // Attribute values of the insert are already placed in the insert's own space.
            foreach (ObjectId id in x.AttributeCollection)
                if (u.GetObject(id, OpenMode.ForRead) is AttributeReference ar && !ar.Invisible)
                    AddEntity(ar, u, v, w + 1, x);
            return;
        }

        Entity y;
        if (t is Polyline p)
        {
            if (Math.Abs(p.Elevation) > .001 || Math.Abs(p.Normal.Z - 1) > 1e-8)
                throw new ArgumentException(Messages.mT());
            var q = new Polyline(p.NumberOfVertices) { Closed = p.Closed };
            for (int i = 0; i < p.NumberOfVertices; i++)
                q.AddVertexAt(i, p.GetPoint2dAt(i), p.GetBulgeAt(i), p.GetStartWidthAt(i),
                    p.GetEndWidthAt(i));
            y = q;
        }
        else if (t is Line l)
        {
            if (Math.Abs(l.StartPoint.Z) > .001 || Math.Abs(l.EndPoint.Z) > .001)
                throw new ArgumentException(Messages.mt());
            y = new Line(l.StartPoint, l.EndPoint);
        }
        else if (t is Arc ar)
        {
            if (Math.Abs(ar.Center.Z) > .001 || Math.Abs(ar.Normal.Z - 1) > 1e-8)
                throw new ArgumentException(Messages.mU());
            y = new Arc(ar.Center, ar.Normal, ar.Radius, ar.StartAngle, ar.EndAngle);
        }
        else if (t is Circle ci)
        {
            if (Math.Abs(ci.Center.Z) > .001 || Math.Abs(ci.Normal.Z - 1) > 1e-8)
                throw new ArgumentException(Messages.mu());
            y = new Circle(ci.Center, ci.Normal, ci.Radius);
        }
        else if (t is Dimension || t is DBText || t is MText || t is MLeader || t is Leader or Solid or Hatch or Ellipse or Spline or DBPoint or Polyline2d or Polyline3d)
            y = (Entity)t.Clone();
        else throw new ArgumentException(t.GetType().Name + Messages.mV());
        try
        {
            y.SetDatabaseDefaults(t.Database);
            // Content on the layer named by Messages.GN() inside a block takes the containing
            // block's layer, and ByBlock colour and lineweight take the block's values, as they
            // display in the drawing.
            y.LayerId = parent is not null && t.Layer == Messages.GN() ? parent.LayerId : t.LayerId;
            y.Color = t.Color.ColorMethod == Autodesk.AutoCAD.Colors.ColorMethod.ByBlock && parent is not null ? parent.Color : t.Color;
            y.LineWeight = t.LineWeight == LineWeight.ByBlock && parent is not null ? parent.LineWeight : t.LineWeight;
            y.LinetypeId = t.LinetypeId; y.LinetypeScale = t.LinetypeScale;
            if (y is DBText dt && t is DBText source) dt.TextStyleId = source.TextStyleId;
            if (y is MText mt && t is MText source2) mt.TextStyleId = source2.TextStyleId;
            // Bounds are taken from the source and transformed by v, so they are in detail
            // coordinates even for entities whose own extents change after cloning.
            var bounds = t.GeometricExtents; bounds.TransformBy(v); _previewBounds[y] = bounds;
            // xf is the total scale of v, including nested block scales; with factor 0.5 inside a
            // block scaled 2, xf is 1.
            double xf = v.CoordinateSystem3d.Xaxis.Length;
            if (y is Dimension d && t is Dimension sd)
                _dimensions[d] = new(sd.GetDimstyleData(), sd.Dimlfac / xf,
                    xf / _factor, sd.Measurement, sd.DimensionText, sd.TextPosition.TransformBy(v));
            y.TransformBy(v);
            // Text heights are divided back by the plan factor after the transform, so annotation
            // keeps its source size while geometry shrinks.
            if (y is DBText z) z.Height /= _factor;
            if (y is MText zm) { zm.TextHeight /= _factor; zm.Width /= _factor; }
            if (y is MLeader ml && t is MLeader mlOld)
            {
                ml.MLeaderStyle = mlOld.MLeaderStyle; ml.TextHeight = mlOld.TextHeight * xf / _factor;
                ml.ArrowSize = mlOld.ArrowSize * xf / _factor;
                if (ml.ContentType == ContentType.MTextContent)
                    using (var mcontents = ml.MText) { mcontents.Width /= _factor; ml.MText = mcontents; }
            }
            if (y is Leader ld && t is Leader ldOld)
                ld.Dimscale = ldOld.Dimscale * xf / _factor;
            // Checked after the transform so entities that reach a non-zero Z only through nesting
            // are also rejected.
            if (Math.Abs(bounds.MinPoint.Z) > .001 || Math.Abs(bounds.MaxPoint.Z) > .001) throw new ArgumentException(Messages.mv());
            Entities.Add(y);
        }
        catch { y.Dispose(); throw; }
    }

    /// <summary>
    /// Call after the dimension is in a database with an open transaction; it gives the dimension a
    /// new anonymous block and reapplies the captured style before regenerating.
    /// </summary>
    internal void PrepareForSave(Entity t)
    {
        if (t is Dimension d && _dimensions.TryGetValue(d, out var snapshot))
        {
            Transaction tr = d.Database.TransactionManager.TopTransaction ?? throw new InvalidOperationException(Messages.mW());
            var table = (BlockTable)tr.GetObject(d.Database.BlockTableId, OpenMode.ForWrite);
            using var record = new BlockTableRecord { Name = Messages.mw() };
            table.Add(record); tr.AddNewlyCreatedDBObject(record, true);
            d.DimBlockId = record.ObjectId; d.SetDimstyleData(snapshot.Style);
            // A style Dimscale of 0 is treated as 1 before applying the block scale.
            d.Dimscale = (snapshot.Style.Dimscale == 0 ? 1 : snapshot.Style.Dimscale) * snapshot.ParentFactor;
            // Angular dimensions keep their Dimlfac since it does not apply to angles.
            if (d is not LineAngularDimension2 and not Point3AngularDimension)
                d.Dimlfac = snapshot.LinearFactor;
            d.RecomputeDimensionBlock(true);
        }

        // Associativity and annotation links point at source objects, so they are cut before the
        // copy is saved.
        if (t is Hatch h && h.Associative) h.Associative = false;
        if (t is Leader ld && !ld.Annotation.IsNull) ld.Annotation = ObjectId.Null;
    }

    /// <summary>
    /// The fingerprint covers the plan scales and each entity's display properties and geometry;
    /// any change gives a different SHA-256 hex string.
    /// </summary>
    string ComputeFingerprint(DetailScalePlan t)
    {
        FingerprintBuffer buffer;
        buffer.text = new StringBuilder(Messages.mX());
        buffer.text.Append(t.SheetScale).Append('|').Append(t.DetailScale);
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
                // The text length is written before the text so a '|' inside the string cannot
                // make two different entities read the same.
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
                // Dimensions without a snapshot add nothing past the common properties.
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
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(buffer.text.ToString())));
    }

    /// <summary>
    /// Invariant culture keeps the decimal separator the same on every machine, so the fingerprint
    /// does not change with locale.
    /// </summary>
    private static void AppendValue(double t, ref FingerprintBuffer u)
        => u.text.Append('|').Append(t.ToString(Messages.Hw(), CultureInfo.InvariantCulture));

    private static void AppendValue(Point3d t, ref FingerprintBuffer u)
    {
        AppendValue(t.X, ref u); AppendValue(t.Y, ref u); AppendValue(t.Z, ref u);
    }
    [StructLayout(LayoutKind.Auto)]
    private struct FingerprintBuffer { public StringBuilder text; }

    internal IReadOnlyList<IReadOnlyList<Point2>> GetOutlines()
    {
        List<IReadOnlyList<Point2>> t = [];
        // At most 300 entities are outlined, taken from the geometry part only.
        foreach (var v in Entities.Take(GeometryCount).Take(300))
            if (v is Curve curve)
            {
                // A line needs only its two end points; other curves get 48 segments.
                int count = curve is Line ? 1 : 48;
                Point2[] w = [.. Enumerable.Range(0, count + 1).Select(i => curve.GetPointAtParameter(curve.StartParam + (curve.EndParam - curve.StartParam) * i / count)).Select(p => new Point2(p.X, p.Y))];
                t.Add(w);
            }
            else if (_previewBounds.TryGetValue(v, out var box))
            {
                double x=box.MinPoint.X, y=box.MinPoint.Y, x1=box.MaxPoint.X, y1=box.MaxPoint.Y;
                t.Add(new BarDocumentList<Point2>(new Point2[] { new(x,y),new(x1,y),new(x1,y1),new(x,y1),new(x,y) }));
            }
        return t;
    }

    public void Dispose()
    {
        foreach (var entity in Entities) entity.Dispose();
        // The snapshot style records are owned here and disposed with the entities.
        foreach (var dimensionSnapshot in _dimensions.Values) dimensionSnapshot.Style.Dispose();
    }
}
