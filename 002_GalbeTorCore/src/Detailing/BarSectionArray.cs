/*
 * Describes a straight row of section symbols by count, centre spacing and angle, plus optional
 * reference-path data that Validate checks only when a reference length is set. FitPath works out
 * count and spacing from a path length and returns a validated instance. CentresMm validates
 * again, then steps each centre out from a given first point along the angle.
 */
using System.Text.Json.Serialization;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>Regular linear arrangement of 1..1000 section symbols.</summary>
public sealed record BarSectionArray
{
    /// <summary>
    /// Leaves the reference fields unset, so only count, spacing and angle are checked; mode
    /// defaults to count mode and the spacing cap to 100 mm.
    /// </summary>
    public BarSectionArray(int Count = 4, double SpacingMm = 100.0, double AngleDegrees = 0.0) { this.Count = Count; this.SpacingMm = SpacingMm; this.AngleDegrees = AngleDegrees; DistributionMode = DetailingText.DistributionCount; MaximumSpacingMm = 100.0; }
    public int Count { get; init; }
    public double SpacingMm { get; init; }
    public double AngleDegrees { get; init; }
    public double? ReferenceLengthMm { get; init; }
    public double StartOffsetMm { get; init; }
    public double EndOffsetMm { get; init; }
    public string DistributionMode { get; init; }
    public double MaximumSpacingMm { get; init; }
    public double? PlacementUnitMm { get; init; }
    /// <summary>
    /// With a reference length, the first centre sits at the start offset; a single symbol is
    /// centred in the available run instead. For example, length 1000 with offsets 100 and 200
    /// gives 100 + 700/2 = 450.
    /// </summary>
    public double FirstOffsetMm => ReferenceLengthMm is { } reference ? StartOffsetMm + (Count == 1 ? (reference - StartOffsetMm - EndOffsetMm) / 2.0 : 0.0) : 0.0;
    /// <summary>
    /// Zero for a single symbol; four symbols at 100 mm span 300 mm.
    /// </summary>
    public double CentreSpanMm => (Count - 1) * SpacingMm;

    public void Validate()
    {
        if (Count is < 1 or > 1000) throw new ArgumentException(DetailingText.ArrayCount);
        if (!double.IsFinite(SpacingMm) || SpacingMm <= 0.0 || SpacingMm > 1_000_000.0) throw new ArgumentException(DetailingText.ArraySpacing);
        if (!double.IsFinite(AngleDegrees)) throw new ArgumentException(DetailingText.ArrayAngle);
        if (ReferenceLengthMm is { } reference)
        {
            if (!double.IsFinite(reference) || reference <= 0.0 || !double.IsFinite(StartOffsetMm) || !double.IsFinite(EndOffsetMm) || StartOffsetMm < 0.0 || EndOffsetMm < 0.0 || StartOffsetMm + EndOffsetMm > reference)
                throw new ArgumentException(DetailingText.ArrayReference);
            // A null placement unit fails here, so arrays with a reference length need a unit of
            // 1, 10 or 1000.
            if (PlacementUnitMm is not (1.0 or 10.0 or 1000.0) || DistributionMode is not (DetailingText.DistributionCount or DetailingText.DistributionSpacing) || !double.IsFinite(MaximumSpacingMm) || MaximumSpacingMm <= 0.0 || MaximumSpacingMm > 1_000_000.0)
                throw new ArgumentException(DetailingText.ArrayPlacement);
            double available = reference - StartOffsetMm - EndOffsetMm;
            // With several symbols, the centre span must fill the available run to within 1e-6 mm
            // or a billionth of the length, whichever is larger.
            if (Count > 1 && (available <= 0.0 || Math.Abs(CentreSpanMm - available) > Math.Max(1e-6, reference * 1e-9))) throw new ArgumentException(DetailingText.ArraySpan);
            if (DistributionMode == DetailingText.DistributionSpacing && Count > 1 && SpacingMm > MaximumSpacingMm + 1e-7) throw new ArgumentException(DetailingText.ArrayThresholdFeasibility);
        }
    }

    /// <summary>Fits an inset path; count mode spans exactly and spacing mode rounds up without exceeding cap.</summary>
    public static BarSectionArray FitPath(double lengthMm, double angleDegrees, string mode, int count, double maximumSpacingMm, double startOffsetMm, double endOffsetMm, double unitMm)
    {
        if (!double.IsFinite(lengthMm) || lengthMm <= 0 || !double.IsFinite(startOffsetMm) || !double.IsFinite(endOffsetMm) || startOffsetMm < 0 || endOffsetMm < 0 || startOffsetMm + endOffsetMm > lengthMm)
            throw new ArgumentException(DetailingText.PathReference);
        if (mode is not (DetailingText.DistributionCount or DetailingText.DistributionSpacing) || !double.IsFinite(maximumSpacingMm) || maximumSpacingMm <= 0 || maximumSpacingMm > 1_000_000)
            throw new ArgumentException(DetailingText.PathPlacement);
        double available = lengthMm - startOffsetMm - endOffsetMm;
        if (mode == DetailingText.DistributionSpacing)
        {
            // Rounding the interval count up keeps spacing at or below the cap: 1000 mm at a 300
            // mm cap gives 4 intervals, 5 symbols and 250 mm spacing. The 999 limit keeps the
            // count within Validate's 1000.
            double intervals = Math.Ceiling(available / maximumSpacingMm);
            if (intervals > 999) throw new ArgumentException(DetailingText.PathThresholdFeasibility);
            count = (int)intervals + 1;
        }
        // A single symbol takes the cap as its spacing, which keeps Validate's positive-spacing
        // rule satisfied. In count mode, a caller count below 1 is rejected by the Validate call
        // below.
        double spacing = count > 1 ? available / (count - 1) : maximumSpacingMm;
        var result = new BarSectionArray(count, spacing, angleDegrees) { ReferenceLengthMm = lengthMm, StartOffsetMm = startOffsetMm, EndOffsetMm = endOffsetMm, PlacementUnitMm = unitMm, DistributionMode = mode, MaximumSpacingMm = maximumSpacingMm };
        result.Validate();
        return result;
    }

    public IReadOnlyList<Point2> CentresMm(Point2 first)
    {
        Validate();
        if (!double.IsFinite(first.X) || !double.IsFinite(first.Y)) throw new ArgumentException(DetailingText.ArrayCentre);
        var angle = (AngleDegrees % 360.0) * Math.PI / 180.0;
        // Centre i lies FirstOffsetMm + i × SpacingMm along the angle. At 0° from (0,0) with 100
        // mm spacing, the x values are 0, 100, 200, 300.
        return Enumerable.Range(0, Count).Select(i => new Point2(first.X + (FirstOffsetMm + i * SpacingMm) * Math.Cos(angle), first.Y + (FirstOffsetMm + i * SpacingMm) * Math.Sin(angle))).ToArray();
    }
}
