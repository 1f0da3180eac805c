/*
 * Computes guide points for longitudinal bars set inside a stirrup's cross-section, returned in
 * the stirrup document's coordinates. Points validates the stirrup and the requested rows and
 * hands circular hoops to CircularLinkGeometry. For the other shapes it lays rows along the four
 * faces in the stirrup's local frame, then maps each point into the document with the stamped
 * placement offset and rotation. Each point is checked against the opening, the corner fillets,
 * the stirrup segments via Distance, and earlier points; exact duplicates from shared corners are
 * dropped.
 */
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>Concentric guide points for a stirrup in its cross-section.</summary>
public sealed record StirrupSectionGuides
{
    /// <summary>
    /// Centreline distance between a point and a stirrup segment, which may be a line or an arc.
    /// </summary>
    internal static double Distance(Point2 p, BarPathSegment segment)
    {
        // Wraps any angle into [0, 2π); e.g. -π/2 becomes 3π/2, so sweeps and offsets are measured
        // one way round from the start angle.
        static double Positive(double v) => (v % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
        var start = segment.StartMm;
        var end = segment.EndMm;
        if (segment.Kind == BarPathSegmentKindValues.Line)
        {
            var dx = end.X - start.X;
            var dy = end.Y - start.Y;
            // Projection parameter of p onto the line, clamped to 0..1 so points past either end
            // measure to that endpoint.
            var u = Math.Clamp(((p.X - start.X) * dx + (p.Y - start.Y) * dy) / (dx * dx + dy * dy), 0, 1);
            return p.DistanceTo(new Point2(start.X + u * dx, start.Y + u * dy));
        }
        var centre = segment.CenterMm!.Value;
        var startAngle = Math.Atan2(start.Y - centre.Y, start.X - centre.X);
        var endAngle = Math.Atan2(end.Y - centre.Y, end.X - centre.X);
        var angle = Math.Atan2(p.Y - centre.Y, p.X - centre.X);
        // Sweep runs from start to end in the segment's direction; e.g. from 0 to π/2 it is π/2
        // counter-clockwise but 3π/2 clockwise.
        var sweep = segment.CounterClockwise ? Positive(endAngle - startAngle) : Positive(startAngle - endAngle);
        var offset = segment.CounterClockwise ? Positive(angle - startAngle) : Positive(startAngle - angle);
        // Within the sweep the distance is radial (distance to centre minus the start point's
        // radius); outside it is the nearer endpoint.
        return offset <= sweep + 1e-9 ? Math.Abs(centre.DistanceTo(p) - centre.DistanceTo(start)) : Math.Min(p.DistanceTo(start), p.DistanceTo(end));
    }

    /// <summary>
    /// Every side defaults to one row of three points.
    /// </summary>
    public StirrupSectionGuides()
    {
        Top = new(1, 3);
        Bottom = new(1, 3);
        Left = new(1, 3);
        Right = new(1, 3);
    }

    public SectionGuideSide Top { get; init; }
    public SectionGuideSide Bottom { get; init; }
    public SectionGuideSide Left { get; init; }
    public SectionGuideSide Right { get; init; }
    public double RowSpacingMm { get; init; } = 50;
    public double ExtraClearanceMm { get; init; }
    public double MaximumAggregateMm { get; init; } = 20;
    public double SpacingK1 { get; init; } = 1;
    public double SpacingK2Mm { get; init; } = 5;
    /// <summary>
    /// Counts points per side separately, although Points later drops duplicates at shared corners.
    /// </summary>
    public int RequestedCount => new[] { Top, Bottom, Left, Right }.Sum(s => s.Rows * s.Points);

    /// <summary>Returns the requested concentric points in their stirrup's own coordinates.</summary>
    public IReadOnlyList<Point2> Points(BarCurveDocument stirrup, double barDiameterMm)
    {
        stirrup.Validate();
        if (stirrup.ReinforcementRole != BarCurveDocument.TransverseRole || stirrup.StirrupShape?.Shape is not (StirrupShapeKinds.Rectangular or StirrupShapeKinds.LateralCore or StirrupShapeKinds.CircularHoop))
            throw new ArgumentException("Concentric bars require a beam U, lateral-core or circular hoop stirrup.");
        if (!double.IsFinite(barDiameterMm) || barDiameterMm is <= 0 or > 100 || !double.IsFinite(RowSpacingMm) || RowSpacingMm is <= 0 or > 1_000_000 || !double.IsFinite(ExtraClearanceMm) || ExtraClearanceMm is < 0 or > 10_000)
            throw new ArgumentException("Bar diameter and row geometry must be finite, positive and controlled.");
        // The minimum clear gap comes from the bar size, aggregate size and the two spacing
        // factors; adding one bar diameter gives the minimum centre-to-centre spacing.
        var clearMinimum = RegulationAuthority.MinimumClearMm(barDiameterMm, MaximumAggregateMm, SpacingK1, SpacingK2Mm);
        var centreMinimum = barDiameterMm + clearMinimum;
        foreach (var side in new[] { Top, Bottom, Left, Right })
            if (side is null || side.Rows is < 0 or > 8 || side.Points is < 1 or > 40) throw new ArgumentException("Each side must request 0–8 rows and 1–40 points.");
        // Row spacing is only checked when some side asks for more than one row.
        if (new[] { Top, Bottom, Left, Right }.Any(s => s.Rows > 1) && RowSpacingMm < centreMinimum - 1e-6)
            throw new ArgumentException($"Rows must be at least {centreMinimum:0.###} mm apart after clear spacing {clearMinimum:0.###} mm is left.");
        if (stirrup.StirrupShape.Shape == StirrupShapeKinds.CircularHoop)
        {
            // Only Top may request rows for a hoop; its rows and points go to
            // CircularLinkGeometry.
            if (Bottom.Rows != 0 || Left.Rows != 0 || Right.Rows != 0)
                throw new ArgumentException("A circular hoop has one concentric core line: only the top side can define it.");
            return CircularLinkGeometry.GuidePoints(stirrup, barDiameterMm, Top.Rows, Top.Points, RowSpacingMm, ExtraClearanceMm, clearMinimum);
        }
        // Points per side are at least 1, so a zero count means every side asked for zero rows.
        if (RequestedCount == 0) throw new ArgumentException("Request at least one concentric bar point.");
        var edited = BarEndHookEditor.Read(stirrup);
        // The stamped offset and rotation are needed to map local face coordinates back into the
        // document.
        if (!StirrupShapeFactory.TryPlacement(stirrup.StirrupShape, stirrup.DiameterMm, edited.Body, out var offset, out var rotation)) throw new ArgumentException("The stirrup is not a stamped generated shape.");
        // A bar of diameter d is represented by its centreline, therefore its outside face is a
        // further d/2 from that concentric point. Allow the user's extra clearance on every face.
        var rho = (stirrup.DiameterMm + barDiameterMm) / 2 + ExtraClearanceMm;
        // Smallest allowed bar-centre coordinate from the local edges; e.g. an 8 mm stirrup and 16
        // mm bar with no extra clearance give rho 12 and inset 16.
        var inset = stirrup.DiameterMm / 2 + rho;
        var w = stirrup.StirrupShape.WidthMm; var h = stirrup.StirrupShape.HeightMm;
        // Both opposite faces need room, so with inset 16 width and height must exceed 32.
        if (2 * inset >= Math.Min(w, h)) throw new ArgumentException("The requested bar row cannot fit within the stirrup opening.");
        // The first arc's radius is used for every corner; First throws if the body has no arc.
        var radius = edited.Body.Where(s=>s.Kind==BarPathSegmentKindValues.Arc).Select(s=>s.CenterMm!.Value.DistanceTo(s.StartMm)).First();
        // Local coordinate of the corner arc centres, used by the clamps in Add.
        var tangent = radius + stirrup.DiameterMm / 2;
        // A bar pushed diagonally into a bend sits (radius − rho)/√2 in from the arc centre per
        // axis; e.g. radius 32, rho 12, stirrup 8 give 36 − 20/√2 ≈ 21.86, above the inset 16.
        var cornerInset = Math.Max(inset, tangent - Math.Max(0, radius - rho) / Math.Sqrt(2));
        var result = new List<Point2>();
        var c = Math.Cos(rotation); var sn = Math.Sin(rotation);
        // Rotates a local point by the stamped rotation, then adds the offset.
        Point2 ToDocument(Point2 p) => new(offset.X + p.X * c - p.Y * sn, offset.Y + p.X * sn + p.Y * c);
        void Add(Point2 p, string sideName, int row, int index)
        {
            var label = $"{sideName} row {row + 1} point {index + 1}";
            if (p.X < inset - 1e-7 || p.X > w - inset + 1e-7 || p.Y < inset - 1e-7 || p.Y > h - inset + 1e-7) throw new ArgumentException(label + " would overlap or be inside the rectangular corner fillets.");
            var cornerX = Math.Clamp(p.X, tangent, w - tangent);
            var cornerY = Math.Clamp(p.Y, tangent, h - tangent);
            // Clamping finds the nearest arc centre; in a corner square the point must lie within
            // radius of it, while points on straight stretches give zero distance and pass.
            if (Math.Pow(p.X - cornerX, 2) + Math.Pow(p.Y - cornerY, 2) > radius * radius + 1e-7) throw new ArgumentException(label + " would overlap or fall inside a standard stirrup corner.");
            var document = ToDocument(p);
            // A point already made by another side, such as a shared corner, is skipped rather
            // than rejected.
            if (result.Any(q => q.DistanceTo(document) <= 1e-5)) return;
            // Checked in document coordinates against the stored segments, hooks included.
            if (stirrup.Segments.Any(s => Distance(document, s) < rho - 1e-6)) throw new ArgumentException(label + " would overlap a stirrup leg/return.");
            // Any two kept points must be at least one bar diameter plus the clear minimum apart.
            if (result.Any(q => q.DistanceTo(document) < centreMinimum - 1e-6)) throw new ArgumentException($"{label} leaves less than the permitted IS 456 clear space of {clearMinimum:0.###} mm.");
            result.Add(document);
        }
        void Row(SectionGuideSide side, bool horizontal, bool positive, string name)
        {
            var length = horizontal ? w : h;
            var start = cornerInset; var end = length - start;
            if (side.Rows == 0) return;
            if (start > end) throw new ArgumentException(name + " rows would extend beyond the face after the cover-based corner inset.");
            // e.g. a 300 mm face with start 21.86 leaves 256.28 mm, so four points are 85.43 mm
            // apart.
            if (side.Points > 1 && (end - start) / (side.Points - 1) < centreMinimum - 1e-6) throw new ArgumentException(name + " points would overlap or leave less than " + clearMinimum.ToString("0.###") + " mm clear.");
            for (var row = 0; row < side.Rows; row++) for (var i = 0; i < side.Points; i++)
            {
                // A single point is centred on the face; otherwise points run evenly from start to
                // end inclusive.
                var along = side.Points == 1 ? length / 2 : start + (end - start) * i / (side.Points - 1);
                // Rows step inward from the face by RowSpacingMm, starting at the corner inset.
                var across = cornerInset + row * RowSpacingMm;
                // Top and Right measure from the far edge, h or w, so their rows step back toward
                // zero.
                if (positive) across = (horizontal ? h : w) - across;
                Add(horizontal ? new(along, across) : new(across, along), name, row, i);
            }
        }
        // This call order sets the order of the returned points: top, bottom, left, right.
        Row(Top, true, true, "topRow"); Row(Bottom, true, false, "bottomRow"); Row(Left, false, false, "leftRow"); Row(Right, false, true, "rightRow");
        if (result.Count == 0) throw new ArgumentException("No requested concentric point is geometrically valid.");
        return result;
    }
}
