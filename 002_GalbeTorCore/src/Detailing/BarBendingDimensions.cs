using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>A committed centreline segment's bending reference: its label, kind, endpoints, length (arc length for a rounded bend), and—for a rounded bend—its centreline radius and positive sweep.</summary>
public sealed record BarBendingDimension(string Label, string Kind, Point2 StartMm, Point2 EndMm, double LengthMm, double? RadiusMm = null, double? SweepDegrees = null);

/// <summary>Extracts the non-persisted bending references of a committed centreline: one immutable record per segment, labelled A, B, …, AA, …, with radius/sweep populated only for a rounded bend.</summary>
public static class BarBendingDimensions
{
    public static IReadOnlyList<BarBendingDimension> Extract(BarCurveDocument document)
    {
        System.ArgumentNullException.ThrowIfNull(document, Resources.Messages.ValueMissing);
        // Validation comes first so every arc reached below has a centre, which the null-forgiving
        // access relies on.
        document.Validate();
        var result = new List<BarBendingDimension>(document.Segments.Count);
        for (int index = 0; index < document.Segments.Count; index++)
        {
            var segment = document.Segments[index];
            double length;
            double? radius = null;
            double? sweep = null;
            if (segment.Kind == BarSegmentKind.Line) length = segment.StartMm.DistanceTo(segment.EndMm);
            else
            {
                var center = segment.CenterMm!.Value;
                radius = center.DistanceTo(segment.StartMm);
                double startAngle = Math.Atan2(segment.StartMm.Y - center.Y, segment.StartMm.X - center.X);
                double rawSweep = Math.Atan2(segment.EndMm.Y - center.Y, segment.EndMm.X - center.X) - startAngle;
                // Normalize the signed angular travel into one positive revolution matching the stored counter-clockwise flag.
                while (segment.CounterClockwise ? rawSweep <= 0 : rawSweep >= 0)
                    rawSweep += segment.CounterClockwise ? 2 * Math.PI : -2 * Math.PI;
                sweep = Math.Abs(rawSweep) * 180 / Math.PI;
                // Arc length is radius times sweep in radians, e.g. radius 40 mm over a quarter
                // turn gives about 62.8 mm.
                length = radius.Value * Math.Abs(rawSweep);
            }
            result.Add(new BarBendingDimension(Label(index), segment.Kind, segment.StartMm, segment.EndMm, length, radius, sweep));
        }
        return result;
    }

    static string Label(int index)
    {
        string value = string.Empty;
        // Bijective base-26 without a zero digit: index 0 gives A, 25 gives Z, 26 gives AA, 701
        // gives ZZ, 702 gives AAA.
        for (int number = index + 1; number > 0; number = (number - 1) / 26)
        {
            char c = (char)('A' + (number - 1) % 26);
            value = c + value;
        }
        return value;
    }
}
