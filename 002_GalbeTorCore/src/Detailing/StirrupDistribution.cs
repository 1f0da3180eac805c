using System.Diagnostics.CodeAnalysis;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>
/// Immutable standard stirrup distribution along a member axis.
/// Lengths and coordinates are millimetres; stations are measured from the start point.
/// </summary>
public sealed record StirrupDistribution
{
    /// <summary>Hard ceiling on produced stations.</summary>
    public const int MaximumCount = 5000;

    /// <summary>The modes as the slab series names them.</summary>
    public const string FixedCountMode = StirrupDistributionModes.Count, ExactIntervalsMode = StirrupDistributionModes.MaximumSpacing,
        EqualRatioMode = StirrupDistributionModes.Custom;

    /// <summary>Optional trapezoidal profile; it cannot be combined with a shared top/bottom override.</summary>
    public TrapezoidalProfile? Taper { get; init; }
    /// <summary>Orients each bar across the member axis.</summary>
    public bool OrientBarsAcrossAxis { get; init; }
    /// <summary>Suppresses the terminal stirrup that would otherwise close the last gap in maximum-spacing mode.</summary>
    public bool FixedPitchEndGap { get; init; }
    /// <summary>Axis start point.</summary>
    public required Point2 StartMm { get; init; }
    /// <summary>Axis end point.</summary>
    public required Point2 EndMm { get; init; }
    /// <summary>Start clear offset; negative and overlength offsets are rejected.</summary>
    public double StartOffsetMm { get; init; }
    /// <summary>End clear offset.</summary>
    public double EndOffsetMm { get; init; }
    /// <summary>Optional beam-specific top coordinate; null keeps the computed steel range.</summary>
    public double? TopExtentMm { get; init; }
    /// <summary>Optional beam-specific bottom coordinate from the same datum; null keeps the computed steel range.</summary>
    public double? BottomExtentMm { get; init; }
    /// <summary>Perpendicular side of the steel relative to the axis: Forward, Reverse or Centered.</summary>
    public string ReferenceSide { get; init; } = PartReferenceSide.Centered;
    /// <summary>Distribution mode: Uniform, MaximumSpacing, Count or Custom.</summary>
    public string Mode { get; init; } = StirrupDistributionModes.Uniform;
    /// <summary>Maximum spacing in Uniform and MaximumSpacing modes.</summary>
    public double MaximumSpacingMm { get; init; } = 150;
    /// <summary>Total equal-station count when Mode is Count.</summary>
    public int Count { get; init; } = 10;
    /// <summary>Independent contiguous zones whose lengths exactly span the usable axis.</summary>
    public IReadOnlyList<StirrupDistributionZone> Zones { get; init; } = Array.Empty<StirrupDistributionZone>();

    /// <summary>Centreline length.</summary>
    public double LengthMm => StartMm.DistanceTo(EndMm);
    /// <summary>Axis length between the start and end offsets.</summary>
    public double UsableLengthMm => LengthMm - StartOffsetMm - EndOffsetMm;

    /// <summary>The plan point x along the axis and y to its left.</summary>
    public Point2 At(double x, double y) => TrapezoidalProfile.At(this, x, y);

    /// <summary>
    /// Returns the axis stations, starting at the start offset.
    /// </summary>
    /// <exception cref="ArgumentException">Any geometry, offset, spacing, count, zone or datum override is invalid.</exception>
    public IReadOnlyList<double> StationsMm()
    {
        // Rejects non-finite coordinates and any axis shorter than 1 mm or longer than 1e7 mm
        // before any station arithmetic divides by LengthMm.
        if (!double.IsFinite(StartMm.X) || !double.IsFinite(StartMm.Y) || !double.IsFinite(EndMm.X)
            || !double.IsFinite(EndMm.Y) || !double.IsFinite(LengthMm) || LengthMm < 1 || LengthMm > 1e7)
        {
            throw new ArgumentException("Stirrup distribution requires one finite 1-10 million mm intersected segment.");
        }

        // Offsets must leave at least 1 mm, so an axis of 1000 with offsets 500 and 499.5 fails at
        // 0.5 mm usable.
        if (!double.IsFinite(StartOffsetMm) || !double.IsFinite(EndOffsetMm)
            || StartOffsetMm < 0 || EndOffsetMm < 0 || UsableLengthMm < 1)
        {
            throw new ArgumentException("Stirrup distribution offsets must leave at least 1 mm of usable axis.");
        }

        double? steelRangeTopMm = TopExtentMm;

        if (steelRangeTopMm.HasValue)
        {
            double top = steelRangeTopMm.GetValueOrDefault();

            if (!double.IsFinite(top) || Math.Abs(top) > 1e7)
            {
                throw new ArgumentException("A beam-specific stirrup height must be finite and at most 10 million mm from the mid-span datum.");
            }
        }

        double? steelRangeBottomMm = BottomExtentMm;

        if (steelRangeBottomMm.HasValue)
        {
            double bottom = steelRangeBottomMm.GetValueOrDefault();

            if (!double.IsFinite(bottom) || Math.Abs(bottom) > 1e7)
            {
                throw new ArgumentException("A beam-specific stirrup bottom must be finite and at most 10 million mm from the mid-span datum.");
            }
        }

        steelRangeTopMm = TopExtentMm;
        steelRangeBottomMm = BottomExtentMm;

        // Only a pair of overrides is compared; a lone top or bottom is checked against the
        // computed steel range later in Lines.
        if (steelRangeTopMm.HasValue && steelRangeBottomMm.HasValue)
        {
            double top = steelRangeTopMm.GetValueOrDefault();
            double bottom = steelRangeBottomMm.GetValueOrDefault();

            if (top - bottom < 1)
            {
                throw new ArgumentException("A beam-specific stirrup span must have an exact positive thickness.");
            }
        }

        Taper?.Validate(LengthMm);
        // A taper varies the depth along the axis, so a single shared top/bottom pair is refused
        // alongside it.
        if (Taper is not null && (TopExtentMm.HasValue || BottomExtentMm.HasValue))
        {
            throw new ArgumentException("A trapezoidal stirrup profile must not be combined with one shared beam bottom/top override.");
        }

        if (ReferenceSide is not (PartReferenceSide.Forward or PartReferenceSide.Reverse or PartReferenceSide.Centered))
        {
            throw new ArgumentException("Stirrup reference side must be Forward, Reverse or Centered.");
        }
        // Zones are checked in every mode because the editor turns non-custom plans into custom
        // ones using this list.
        if (Zones is null || Zones.Count > 100 || Zones.Any(z => z is null)) throw new ArgumentException("Custom stirrup distribution zones must contain at most 100 non-null zones.");

        // The start-offset station is always first; every mode only appends after it, so the
        // result is never empty.
        var stations = new List<double> { StartOffsetMm };
        void AddZone(double origin, double length, double spacing)
        {
            if (!double.IsFinite(length) || length <= 0 || !double.IsFinite(spacing) || spacing <= 0)
            { throw new ArgumentException("Every stirrup distribution zone requires positive finite length and spacing."); }
            // Rounding the interval count up keeps each actual pitch at or below the requested
            // spacing; length 1000 at 150 gives 7 intervals of about 142.86.
            double zoneIntervals = Math.Ceiling(length / spacing);
            // The budget counts stations already added, so several zones together still stay
            // within MaximumCount.
            if (!double.IsFinite(zoneIntervals) || zoneIntervals < 1 || zoneIntervals > MaximumCount - stations.Count)
            { throw new ArgumentException($"Stirrup distribution requires 1-{MaximumCount} stations."); }
            int segments = (int)zoneIntervals;
            // Each station is computed from the zone origin rather than accumulated, so rounding
            // error does not build up and the last one lands exactly on origin plus length.
            for (int index = 1; index <= segments; index++) stations.Add(origin + length * index / segments);
        }
        switch (Mode)
        {
            case StirrupDistributionModes.Uniform:
                AddZone(StartOffsetMm, UsableLengthMm, MaximumSpacingMm);
                break;
            case StirrupDistributionModes.MaximumSpacing:
                if (!double.IsFinite(MaximumSpacingMm) || MaximumSpacingMm <= 0)
                { throw new ArgumentException("Distribution by spacing requires a positive finite maximum spacing."); }
                // Floor keeps the exact pitch; with usable 1000 and spacing 150 this places 6
                // stirrups at 150 to 900 after the start station.
                double regularSpacings = Math.Floor(UsableLengthMm / MaximumSpacingMm);
                if (!double.IsFinite(regularSpacings) || regularSpacings >= MaximumCount)
                { throw new ArgumentException($"Stirrup distribution requires 1-{MaximumCount} stations."); }
                int regularCount = (int)regularSpacings;
                for (int index = 1; index <= regularCount; index++) stations.Add(StartOffsetMm + MaximumSpacingMm * index);
                double end = LengthMm - EndOffsetMm;
                // The 1e-6 tolerance skips a duplicate closing station when the usable length is
                // an exact multiple of the spacing.
                if (!FixedPitchEndGap && end - stations[^1] > 1e-6)
                {
                    if (stations.Count >= MaximumCount)
                    { throw new ArgumentException($"Stirrup distribution requires 1-{MaximumCount} stations."); }
                    stations.Add(end);
                }
                // With a fixed-pitch gap and usable length below one spacing, only the start
                // station would remain, so that is rejected.
                if (FixedPitchEndGap && stations.Count < 2) throw new ArgumentException("A fixed-pitch end gap needs at least one regularly placed stirrup.");
                break;
            case StirrupDistributionModes.Count:
                if (Count < 2 || Count > MaximumCount) throw new ArgumentException($"Count of house stirrups must be 2-{MaximumCount}.");
                // Count includes the start station, so Count 5 over 1000 mm gives pitch 250 and
                // ends exactly at the end offset.
                for (int index = 1; index < Count; index++) stations.Add(StartOffsetMm + UsableLengthMm * index / (Count - 1));
                break;
            case StirrupDistributionModes.Custom:
                if (Zones is null || Zones.Count < 1 || Zones.Count > 100 || Zones.Any(z => z is null))
                { throw new ArgumentException("Custom stirrup distribution must contain at most 100 non-null zones."); }
                if (Zones.Any(z => !double.IsFinite(z.LengthMm) || z.LengthMm <= 0
                    || !double.IsFinite(z.MaximumSpacingMm) || z.MaximumSpacingMm <= 0))
                { throw new ArgumentException("Every stirrup distribution zone requires positive finite length and spacing."); }
                double zoneSum = Zones.Sum(z => z.LengthMm);
                // Zone lengths may differ from the usable length by at most 0.001 mm; the last
                // zone then absorbs the remainder.
                if (!double.IsFinite(zoneSum) || Math.Abs(zoneSum - UsableLengthMm) > 0.001)
                { throw new ArgumentException("Stirrup distribution zones must sum to the usable length."); }
                double current = StartOffsetMm;
                for (int index = 0; index < Zones.Count; index++)
                {
                    var zone = Zones[index];
                    // The last zone is stretched or shrunk to the true end, so the final station
                    // lies exactly at LengthMm minus EndOffsetMm.
                    double length = index == Zones.Count - 1 ? LengthMm - EndOffsetMm - current : zone.LengthMm;
                    AddZone(current, length, zone.MaximumSpacingMm);
                    current += length;
                }
                break;
            default: throw new ArgumentException("Stirrup distribution mode is unsupported.");
        }

        return stations;
    }

    /// <summary>Returns a copy whose reference side faces the supplied finite point.</summary>
    public StirrupDistribution WithInteriorPoint(Point2 point)
    {
        // Validates the whole plan first so LengthMm is known to be at least 1 before it is used
        // as a divisor.
        _ = StationsMm();
        if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
        { throw new ArgumentException("The reviewed structure interior must be finite."); }
        // Signed perpendicular distance from the axis: positive on the left of start-to-end, which
        // maps to Forward.
        double sign = ((EndMm.X - StartMm.X) * (point.Y - StartMm.Y)
            - (EndMm.Y - StartMm.Y) * (point.X - StartMm.X)) / LengthMm;
        // Points within 1e-6 mm of the axis line give no side, so they are refused.
        if (!double.IsFinite(sign) || Math.Abs(sign) < 1e-6)
        { throw new ArgumentException("The reviewed structure interior is coincident with the member axis."); }
        return this with { ReferenceSide = sign > 0 ? PartReferenceSide.Forward : PartReferenceSide.Reverse };
    }

    /// <summary>Returns the perpendicular range of the member steel relative to the axis.</summary>
    public (double MinimumMm, double MaximumMm) SteelRange(
        double heightMm,
        double coverMm = 0)
    {
        if (!double.IsFinite(heightMm) || heightMm <= 0 || heightMm > 1000000
            || !double.IsFinite(coverMm) || coverMm < 0 || coverMm > 500)
        {
            throw new ArgumentException("Steel height must be 0-1000000 mm and cover 0-500 mm.");
        }

        // Forward and Reverse start past the cover on their side; Centered ignores cover and
        // straddles the axis.
        return ReferenceSide switch
        {
            PartReferenceSide.Forward => (coverMm, coverMm + heightMm),
            PartReferenceSide.Reverse => (-coverMm - heightMm, -coverMm),
            PartReferenceSide.Centered => (-heightMm / 2, heightMm / 2),
            _ => throw new ArgumentException("Stirrup reference side must be Forward, Reverse or Centered.")
        };
    }

    /// <summary>Returns the covered perpendicular interval, optionally overridden by this beam's own range.</summary>
    public (double MinimumMm, double MaximumMm) BeamRange(double heightMm, double coverMm = 0)
    {
        var steel = SteelRange(heightMm, coverMm);
        // Overrides replace the steel edges, and cover is then added outward on both sides.
        return (
            (BottomExtentMm ?? steel.MinimumMm) - coverMm,
            (TopExtentMm ?? steel.MaximumMm) + coverMm);
    }

    /// <summary>Returns one stirrup line per station, from the top to the bottom of the steel range.</summary>
    public IReadOnlyList<(Point2 Top, Point2 Bottom)> Lines(double heightMm, double coverMm = 0)
    {
        var steel = SteelRange(heightMm, coverMm);
        // Item1 is the bottom and Item2 the top; each override replaces its own edge on its own.
        var range = (BottomExtentMm ?? steel.MinimumMm, TopExtentMm ?? steel.MaximumMm);
        // Checked here as well because a single override can invert the range against the computed
        // other edge.
        if (range.Item2 - range.Item1 < 1) throw new ArgumentException("A beam-specific stirrup span must have an exact positive thickness.");
        var stations = StationsMm();
        // Unit axis direction; the perpendicular (-dy, dx) points to the left, matching the
        // Forward sign in WithInteriorPoint.
        double dx = (EndMm.X - StartMm.X) / LengthMm;
        double dy = (EndMm.Y - StartMm.Y) / LengthMm;
        // Each tuple holds the point at the top of the range first and the bottom second.
        return stations.Select(s =>
            (new Point2(
                StartMm.X + dx * s - dy * range.Item2,
                StartMm.Y + dy * s + dx * range.Item2),
                new Point2(
                    StartMm.X + dx * s - dy * range.Item1,
                    StartMm.Y + dy * s + dx * range.Item1))).ToArray();
    }
}
