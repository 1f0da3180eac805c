using System;
using System.Collections.Generic;

using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>
/// Measures normalized first-party bar curves.  Arc signs come from the persisted CCW flag, so both
/// major and minor arcs cannot be confused by an acute/reflex turn heuristic that fails at exactly 180°.
/// </summary>
public static class BarPathMeasurements
{
    /// <summary>Total collinear line and finite exact-arc swept centreline length, in millimetres.</summary>
    public static double CenterlineLengthMm(BarCurveDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        document.Validate();
        double total = 0;
        foreach (var segment in document.Segments)
        {
            if (segment.Kind == "line") total += segment.StartMm.DistanceTo(segment.EndMm);
            else
            {
                var center = segment.CenterMm!.Value;
                var start = System.Math.Atan2(segment.StartMm.Y - center.Y, segment.StartMm.X - center.X);
                var delta = System.Math.Atan2(segment.EndMm.Y - center.Y, segment.EndMm.X - center.X) - start;
                // The persisted CCW flag fixes the sweep sign, so equal start and end points give
                // a full turn and exact half circles are measured without ambiguity.
                if (segment.CounterClockwise) while (delta <= 0) delta += System.Math.Tau;
                else while (delta >= 0) delta -= System.Math.Tau;
                // Arc length is radius × |sweep|, with the radius taken from the start point.
                total += center.DistanceTo(segment.StartMm) * System.Math.Abs(delta);
            }
        }
        if (!double.IsFinite(total)) throw new ArgumentException("Bar centreline length is non-finite");
        return total;
    }

    /// <summary>Total feature polyline length, in millimetres; every persisted vertex is part of the path.</summary>
    public static double PolylineLengthMm(IReadOnlyList<Point2> vertices)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        // Two vertices are the fewest that make a segment; more than 10001 are rejected.
        if (vertices.Count < 2 || vertices.Count > 10001) throw new ArgumentException("A visible bar centreline requires 2–10001 vertices");
        double total = 0;
        for (int i = 1; i < vertices.Count; i++)
        {
            var a = vertices[i - 1];
            var b = vertices[i];
            // Consecutive vertices closer than 0.001 mm count as duplicates and fail instead of
            // being skipped.
            if (!double.IsFinite(a.X) || !double.IsFinite(a.Y) || !double.IsFinite(b.X) || !double.IsFinite(b.Y) ||
                a.DistanceTo(b) < 0.001)
                throw new ArgumentException("Bar centreline vertices must be finite and distinct");
            total += a.DistanceTo(b);
        }
        // Finite segments can still add up past double range, so the total is checked again.
        if (!double.IsFinite(total)) throw new ArgumentException("Bar centreline length is non-finite");
        return total;
    }
}
