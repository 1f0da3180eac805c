using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>
/// Bodies of generated closed links from their <see cref="StirrupShapeParameters"/>, and the
/// placement of a stored body. A body lies in the link's own frame, where the steel fills the box
/// from (0, 0) to (WidthMm, HeightMm), so its centreline runs half a bar diameter inside that box.
/// The hooks are added by <see cref="BarEndHookEditor.Build"/>.
/// </summary>
public static class StirrupShapeFactory
{
    public const string Rectangular = StirrupShapeKinds.Rectangular;
    public const string Circular = StirrupShapeKinds.CircularHoop;

    /// <summary>
    /// A rectangular body runs counter-clockwise from the top of the left leg round the section to
    /// the top-left corner, which it leaves open: the two hooks close it, each wrapping that corner
    /// on the corner bend's own arc. A 300 × 500 link of 10 mm bars bent on a 40 mm mandrel has its
    /// centreline 5 mm inside the box and corner arcs of 25 mm about (30, 30), (270, 30), (270, 470)
    /// and the closing corner (30, 470).
    /// </summary>
    public static IReadOnlyList<BarPathSegment> Body(StirrupShapeParameters shape, double diameterMm)
    {
        ArgumentNullException.ThrowIfNull(shape);
        // The corners are bent on the hook mandrel, so the corner arcs and the hooks share a radius.
        return Body(shape, diameterMm, RegulationRules.Current.MandrelDiameterMm(diameterMm) / 2 + diameterMm / 2);
    }

    /// <summary>Rotates a path by <paramref name="rotation"/> radians about the origin, then moves it by <paramref name="by"/>.</summary>
    public static IReadOnlyList<BarPathSegment> Transform(IReadOnlyList<BarPathSegment> path, Point2 by, double rotation)
    {
        ArgumentNullException.ThrowIfNull(path);
        var c = Math.Cos(rotation);
        var s = Math.Sin(rotation);
        Point2 Map(Point2 p) => new(by.X + p.X * c - p.Y * s, by.Y + p.X * s + p.Y * c);
        // A rotation keeps every arc's sense.
        return path.Select(segment => segment with
        {
            StartMm = Map(segment.StartMm),
            EndMm = Map(segment.EndMm),
            CenterMm = segment.CenterMm is { } centre ? Map(centre) : null,
        }).ToArray();
    }

    /// <summary>
    /// The hook sides that open both hooks into the core. An unmirrored finish hook opens to the left of the
    /// travel and a start hook, built on the reversed first leg, to its right; a body runs
    /// counter-clockwise unless exactly one mirror reverses it.
    /// </summary>
    public static (bool MirrorStart, bool MirrorEnd) DefaultMirrors(StirrupShapeParameters shape)
    {
        ArgumentNullException.ThrowIfNull(shape);
        var counterClockwise = shape.MirrorHorizontally == shape.MirrorVertically;
        return (counterClockwise, !counterClockwise);
    }

    /// <summary>
    /// Checks a hooked link path: its hooks must open into the core, and its steel must stay within
    /// the link's box, or within its circle for a circular link.
    /// </summary>
    public static void ValidateHookEnvelope(StirrupShapeParameters shape, double diameterMm, IReadOnlyList<BarPathSegment> path,
        bool mirrorStart, bool mirrorEnd)
    {
        ArgumentNullException.ThrowIfNull(shape);
        ArgumentNullException.ThrowIfNull(path);
        shape.Validate();
        if (shape.Shape == Circular)
        {
            CircularLinkGeometry.ValidateEnvelope(shape, diameterMm, path);
            return;
        }
        var low = diameterMm / 2;
        foreach (var segment in path)
        {
            var points = new List<Point2> { segment.StartMm, segment.EndMm };
            if (segment.Kind == BarPathSegment.KindArc)
            {
                var centre = segment.CenterMm!.Value;
                var radius = centre.DistanceTo(segment.StartMm);
                var from = Math.Atan2(segment.StartMm.Y - centre.Y, segment.StartMm.X - centre.X);
                var to = Math.Atan2(segment.EndMm.Y - centre.Y, segment.EndMm.X - centre.X);
                var sweep = segment.CounterClockwise ? Positive(to - from) : Positive(from - to);
                // An arc reaches its extreme x and y at the axis angles its sweep passes.
                foreach (var angle in new[] { 0, Math.PI / 2, Math.PI, 3 * Math.PI / 2 })
                    if ((segment.CounterClockwise ? Positive(angle - from) : Positive(from - angle)) <= sweep + 1e-10)
                        points.Add(new Point2(centre.X + radius * Math.Cos(angle), centre.Y + radius * Math.Sin(angle)));
            }
            if (points.Any(p => p.X < low - 1e-5 || p.Y < low - 1e-5 || p.X > shape.WidthMm - low + 1e-5 || p.Y > shape.HeightMm - low + 1e-5))
                throw new ArgumentException("The link hooks leave the link's envelope.");
        }
    }

    /// <summary>
    /// Finds the rotation (radians) and the move that place the generated body of
    /// <paramref name="shape"/> onto <paramref name="body"/>, as <see cref="Transform"/> applies
    /// them; false when the body is not such a placed generated body.
    /// </summary>
    public static bool TryPlacement(StirrupShapeParameters shape, double diameterMm, IReadOnlyList<BarPathSegment> body,
        out Point2 origin, out double rotation)
    {
        origin = default;
        rotation = 0;
        if (shape is null || body is null || body.Count == 0) return false;
        // The corner radius is read from the body's first arc, so a link bent on another mandrel
        // is still recognised.
        var arc = body.FirstOrDefault(s => s.Kind == BarPathSegment.KindArc && s.CenterMm is not null);
        if (arc is null) return false;
        IReadOnlyList<BarPathSegment> reference;
        try { reference = Body(shape, diameterMm, arc.CenterMm!.Value.DistanceTo(arc.StartMm)); }
        catch (ArgumentException) { return false; }
        if (reference.Count != body.Count) return false;
        // The turn is the angle between the first segments' chords; the move then brings the first
        // start points together.
        static double Heading(BarPathSegment s) => Math.Atan2(s.EndMm.Y - s.StartMm.Y, s.EndMm.X - s.StartMm.X);
        var turn = Heading(body[0]) - Heading(reference[0]);
        turn = Math.Atan2(Math.Sin(turn), Math.Cos(turn));
        var cos = Math.Cos(turn);
        var sin = Math.Sin(turn);
        var first = reference[0].StartMm;
        var by = new Point2(body[0].StartMm.X - (first.X * cos - first.Y * sin), body[0].StartMm.Y - (first.X * sin + first.Y * cos));
        var placed = Transform(reference, by, turn);
        const double tolerance = 1e-4;
        for (var i = 0; i < placed.Count; i++)
        {
            var (a, b) = (placed[i], body[i]);
            if (a.Kind != b.Kind || a.StartMm.DistanceTo(b.StartMm) > tolerance || a.EndMm.DistanceTo(b.EndMm) > tolerance) return false;
            if (a.Kind == BarPathSegment.KindArc && (a.CounterClockwise != b.CounterClockwise || b.CenterMm is not { } centre || a.CenterMm!.Value.DistanceTo(centre) > tolerance)) return false;
        }
        origin = by;
        rotation = turn;
        return true;
    }

    static IReadOnlyList<BarPathSegment> Body(StirrupShapeParameters shape, double d, double radius)
    {
        shape.Validate();
        if (!double.IsFinite(d) || d <= 0 || d > 100 || !double.IsFinite(radius) || radius < d / 2)
            throw new ArgumentOutOfRangeException(nameof(d), "The link bar diameter or bend radius is invalid.");
        double w = shape.WidthMm, h = shape.HeightMm, c = d / 2;
        var body = new List<BarPathSegment>();
        if (shape.Shape == Rectangular)
        {
            // Every leg keeps a positive straight length between its corner bends.
            if (w - d - 2 * radius <= 0 || h - d - 2 * radius <= 0)
                throw new ArgumentException("The link is too small for its bar diameter and corner bends.");
            double left = c, bottom = c, right = w - c, top = h - c;
            body.Add(Line(new(left, top - radius), new(left, bottom + radius)));
            body.Add(Arc(new(left, bottom + radius), new(left + radius, bottom), new(left + radius, bottom + radius), true));
            body.Add(Line(new(left + radius, bottom), new(right - radius, bottom)));
            body.Add(Arc(new(right - radius, bottom), new(right, bottom + radius), new(right - radius, bottom + radius), true));
            body.Add(Line(new(right, bottom + radius), new(right, top - radius)));
            body.Add(Arc(new(right, top - radius), new(right - radius, top), new(right - radius, top - radius), true));
            body.Add(Line(new(right - radius, top), new(left + radius, top)));
        }
        else if (shape.Shape == Circular)
        {
            // The circle runs counter-clockwise round the centre, its ends overlapping by
            // CircularOverlapDegrees about the closure, which sits at the top turned by
            // ClosureRotationDegrees. The turn is split into equal arcs of at most 180°: the
            // default 60° overlap gives three arcs of 140° from 60° to 480°.
            var centre = new Point2(w / 2, h / 2);
            var ring = (w - d) / 2;
            var sweep = 360 + shape.CircularOverlapDegrees;
            var start = 90 + shape.ClosureRotationDegrees - shape.CircularOverlapDegrees / 2;
            var count = (int)Math.Ceiling(sweep / 180);
            Point2 At(double degrees) => new(centre.X + ring * Math.Cos(degrees * Math.PI / 180), centre.Y + ring * Math.Sin(degrees * Math.PI / 180));
            for (var i = 0; i < count; i++)
                body.Add(Arc(At(start + sweep * i / count), At(start + sweep * (i + 1) / count), centre, true));
        }
        else throw new ArgumentException("Only rectangular and circular links have a generated body.");
        // A mirror reflects the body within its box and so reverses every arc's sense.
        Point2 Mirror(Point2 p) => new(shape.MirrorHorizontally ? w - p.X : p.X, shape.MirrorVertically ? h - p.Y : p.Y);
        var reverse = shape.MirrorHorizontally != shape.MirrorVertically;
        return body.Select(segment => segment with
        {
            StartMm = Mirror(segment.StartMm),
            EndMm = Mirror(segment.EndMm),
            CenterMm = segment.CenterMm is { } m ? Mirror(m) : null,
            CounterClockwise = reverse && segment.Kind == BarPathSegment.KindArc ? !segment.CounterClockwise : segment.CounterClockwise,
        }).ToArray();
    }

    static BarPathSegment Line(Point2 start, Point2 end) => new() { Kind = BarPathSegment.KindLine, StartMm = start, EndMm = end };

    static BarPathSegment Arc(Point2 start, Point2 end, Point2 centre, bool counterClockwise) =>
        new() { Kind = BarPathSegment.KindArc, StartMm = start, EndMm = end, CenterMm = centre, CounterClockwise = counterClockwise };

    /// <summary>Wraps an angle into [0, 2π).</summary>
    static double Positive(double angle)
    {
        angle %= 2 * Math.PI;
        return angle < 0 ? angle + 2 * Math.PI : angle;
    }
}
