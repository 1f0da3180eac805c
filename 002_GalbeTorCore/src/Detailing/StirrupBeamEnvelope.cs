/*
 * Builds the outline drawn around a stirrup cross-section from a bar curve document. Create
 * validates the model and returns null when the outline is hidden. A circular shape gets a
 * 64-point ring. Other shapes get a box around the segment endpoints and arc extremes, padded by
 * cover, or the beam section's own extents when one is set. All corners pass through Place, so
 * they share the placed stirrup's frame.
 */
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>The rectangular or circular section outline drawn around a stirrup cross-section.</summary>
public sealed record StirrupBeamEnvelope(IReadOnlyList<Point2> Corners, double WidthMm, double HeightMm)
{
    public IReadOnlyList<Point2> Corners { get; init; } = Corners;
    public double WidthMm { get; init; } = WidthMm;
    public double HeightMm { get; init; } = HeightMm;
    public bool IsCircular { get; init; }
    public Point2? PlacementAnchorMm { get; init; }

    public static StirrupBeamEnvelope? Create(BarCurveDocument model)
    {
        model.Validate();
        if (!model.ShowBeamOutline) return null;
        var cover = model.NominalCoverMm!.Value; var offset = new Point2(0,0); var rotation = 0.0;
        var shape = model.StirrupShape;
        if (shape != null && !StirrupShapeFactory.TryPlacement(shape, model.DiameterMm, BarEndHookEditor.Read(model).Body, out offset, out rotation))
            throw new ArgumentException("Stirrup script geometry cannot be transformed.");
        var c = Math.Cos(rotation); var s = Math.Sin(rotation);
        Point2 Place(double x, double y) => new(offset.X + x*c - y*s, offset.Y + x*s + y*c);
        // Passes the negated offset rotated by -rotation, together with -rotation, which is the
        // inverse of Place's rotate-then-translate mapping, so bounds are measured in the
        // stirrup's local frame.
        var shownShape = StirrupShapeFactory.Transform(model.Segments, new Point2(-offset.X*c - offset.Y*s, offset.X*s - offset.Y*c), -rotation);
        if (shape is { Shape: StirrupShapeType.Circular })
        {
            CircularLinkGeometry.ValidateEnvelope(shape, model.DiameterMm, shownShape);
            // Without a beam section the ring is the shape width plus cover on both sides, e.g.
            // width 300 and cover 25 give diameter 350 and radius 175, centred on the shape's
            // middle.
            var diameter = model.BeamSection?.WidthMm ?? shape.WidthMm + 2*cover; var radius = diameter/2; var local = new Point2(shape.WidthMm/2,shape.HeightMm/2);
            var ring = Enumerable.Range(0,64).Select(i => Place(local.X+radius*Math.Cos(i*Math.Tau/64), local.Y+radius*Math.Sin(i*Math.Tau/64))).ToArray();
            // The anchor is the local point one cover outside the shape's lower-left corner.
            return new StirrupBeamEnvelope(ring,diameter,diameter){IsCircular=true,PlacementAnchorMm=Place(-cover,-cover)};
        }
        var points = new List<Point2>();
        foreach (var segment in shownShape)
        {
            points.Add(segment.StartMm); points.Add(segment.EndMm);
            if (segment.Kind == BarPathSegmentKind.Arc)
            {
                var c0 = segment.CenterMm!.Value; var r = c0.DistanceTo(segment.StartMm);
                var a0 = Math.Atan2(segment.StartMm.Y-c0.Y, segment.StartMm.X-c0.X); var a1 = Math.Atan2(segment.EndMm.Y-c0.Y, segment.EndMm.X-c0.X);
                var span = segment.CounterClockwise ? Positive(a1-a0) : Positive(a0-a1);
                // An arc's bounding box can reach past its endpoints, so each axis direction (0,
                // 90, 180, 270 degrees) is added when it lies within the arc's sweep in its own
                // direction.
                foreach (var angle in new[]{0.0,Math.PI/2,Math.PI,3*Math.PI/2})
                {
                    var delta = segment.CounterClockwise ? Positive(angle-a0) : Positive(a0-angle);
                    if (delta <= span + 1e-10) points.Add(new Point2(c0.X+r*Math.Cos(angle), c0.Y+r*Math.Sin(angle)));
                }
            }
        }
        // Half the bar diameter plus cover, e.g. a 10 mm bar with 25 mm cover pads each side by 30
        // mm.
        var pad = model.DiameterMm/2 + cover;
        var minX = points.Min(p => p.X) - pad; var maxX = points.Max(p => p.X) + pad;
        var minY = points.Min(p => p.Y) - pad; var maxY = points.Max(p => p.Y) + pad;
        var b = model.BeamSection;
        if (b != null)
        {
            // A beam section replaces the measured box, with the local origin one cover inside its
            // lower-left corner.
            minX = -cover; minY = -cover; maxX = b.WidthMm - cover; maxY = b.HeightMm - cover;
            var steelPad = model.DiameterMm/2;
            if (points.Any(p => p.X - steelPad < -1e-5 || p.Y - steelPad < -1e-5 || p.X + steelPad > model.StirrupShape!.WidthMm + 1e-5 || p.Y + steelPad > model.StirrupShape.HeightMm + 1e-5))
                throw new ArgumentException("Stirrup script leaves the shown cross-section.");
        }
        return new StirrupBeamEnvelope([Place(minX,minY),Place(maxX,minY),Place(maxX,maxY),Place(minX,maxY)], maxX-minX, maxY-minY);
    }

    /// <summary>
    /// Wraps an angle into [0, Tau), e.g. -PI/2 becomes 3*PI/2, so sweeps compare as positive
    /// amounts.
    /// </summary>
    private static double Positive(double value)
    {
        value %= Math.Tau;
        return value < 0 ? value + Math.Tau : value;
    }
}

/// <summary>Maximum stirrup spacing for a distinct segment of the element length.</summary>
public sealed record StirrupDistributionZone(double LengthMm, double MaximumSpacingMm);
