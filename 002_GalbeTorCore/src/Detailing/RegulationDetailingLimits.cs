/*
 * Holds numeric limits for anchorage, lap splices, lap neighbour spacing, mesh secondary laps, bar
 * clear spacing and spiral links, each with a default that callers can override through init.
 * Nothing in the record runs Validate on construction, so a caller must invoke it before handing
 * the limits on. Validate range-checks every property and throws ArgumentException at the first
 * value out of range. All defaults pass these checks. Many defaults sit exactly on a bound, so
 * they can only be moved in one direction.
 */
using System;
using System.Linq;

namespace GalbeTor.Core.Detailing;

/// <summary>
/// Explicit rule limits passed into the deterministic detailing traceability proof.
///
/// Control numbers are numeric factors only; each value has a default and is
/// checked against its allowed range by <see cref="Validate"/>.
/// </summary>
public sealed record RegulationDetailingLimits
{
    /// <summary>
    /// The anchorage defaults equal the lower bounds in Validate, so an override can only raise
    /// them. For example, 0.2 for the tension factor is rejected.
    /// </summary>
    public double AnchorageTensionMinimumFactor { get; init; } = 0.3;
    public double AnchorageCompressionMinimumFactor { get; init; } = 0.6;
    public double AnchorageMinimumDiameterFactor { get; init; } = 10.0;
    public double AnchorageMinimumLengthMm { get; init; } = 100.0;

    public double LapMinimumBasicFactor { get; init; } = 0.3;
    public double LapMinimumDiameterFactor { get; init; } = 15.0;
    public double LapMinimumLengthMm { get; init; } = 200.0;
    public double DefaultStockLengthMm { get; init; } = 12000.0;

    /// <summary>
    /// The defaults for this group are bounds too, in both directions. 32 mm is the highest allowed
    /// automatic lap diameter, and 50 percent is the highest multilayer share, so these can only be
    /// lowered. The neighbour and stagger values can only be raised.
    /// </summary>
    public double AutomaticLapMaximumDiameterMm { get; init; } = 32.0;
    public double LapNeighbourMinimumClearMm { get; init; } = 20.0;
    public double LapNeighbourDiameterFactor { get; init; } = 2.0;
    public double LapMultilayerMaximumPercent { get; init; } = 50.0;
    public double LapStaggerSeparationFactor { get; init; } = 1.3;

    /// <summary>
    /// Pitch counts are doubles, but Validate also requires them to be whole numbers, so 2.5 fails
    /// even though it lies within 2..20.
    /// </summary>
    public double MeshSecondarySmallPitchCount { get; init; } = 1.0;
    public double MeshSecondaryMediumPitchCount { get; init; } = 2.0;
    public double MeshSecondaryLargePitchCount { get; init; } = 2.0;
    public double MeshSecondaryMaximumDiameterMm { get; init; } = 12.0;
    /// <summary>
    /// This property has no initializer, so it defaults to 0. That is also the lowest value
    /// Validate allows.
    /// </summary>
    public double MinimumCoverMm { get; init; }
    public double MaximumAggregateMm { get; init; } = 20.0;
    public double MinimumClearMm { get; init; } = 20.0;
    public double SpacingK1 { get; init; } = 1.0;
    public double SpacingK2Mm { get; init; } = 5.0;
    public double SpiralMinimumDiameterMm { get; init; } = 6.0;
    public double SpiralMainDiameterFactor { get; init; } = 0.25;
    public double SpiralMaximumPitchMm { get; init; } = 400.0;
    public double SpiralLongitudinalPitchFactor { get; init; } = 20.0;
    /// <summary>
    /// The upper bound in Validate is 0.6, so this default can only be made smaller, down to 0.01.
    /// </summary>
    public double SpiralDenseFactor { get; init; } = 0.6;
    public double SpiralEndRegionFactor { get; init; } = 1.0;
    public double SpiralLapThresholdMm { get; init; } = 14.0;
    /// <summary>
    /// Stored as a double but checked to be a whole number of at least 3.
    /// </summary>
    public double SpiralMinimumLapLevels { get; init; } = 3.0;
    public double MeshSecondarySmallLapMm { get; init; } = 150.0;
    public double MeshSecondaryMediumLapMm { get; init; } = 250.0;
    public double MeshSecondaryLargeLapMm { get; init; } = 350.0;
    /// <summary>
    /// Both mesh layering defaults are the maximums Validate permits, so overrides can only reduce
    /// them.
    /// </summary>
    public double MeshLayeredStressRatio { get; init; } = 0.8;
    public double MeshLayeredAreaMm2PerM { get; init; } = 1200.0;
    public double MeshRoundingMm { get; init; } = 25.0;

    /// <summary>
    /// Validates the explicit numeric boundaries for controlled proof input.
    /// </summary>
    public void Validate()
    {
        // Bounds are inclusive, so a value equal to low or high passes. The message states the
        // allowed range using the property name passed in.
        void Range(double value, double low, double high, string name)
        {
            // The IsFinite test is needed because a NaN compares false against both bounds and
            // would otherwise slip through. Positive and negative infinity are rejected here as
            // well.
            if (!double.IsFinite(value) || value < low || value > high)
                throw new ArgumentException($"{name} must be finite and within {low}..{high}.");
        }

        // Checks run in this fixed order and stop at the first failure, so a caller sees only one
        // error at a time.
        Range(AnchorageTensionMinimumFactor, 0.3, 10, nameof(AnchorageTensionMinimumFactor));
        Range(AnchorageCompressionMinimumFactor, 0.6, 10, nameof(AnchorageCompressionMinimumFactor));
        Range(AnchorageMinimumDiameterFactor, 10, 1000, nameof(AnchorageMinimumDiameterFactor));
        Range(AnchorageMinimumLengthMm, 100, 100000, nameof(AnchorageMinimumLengthMm));
        Range(LapMinimumBasicFactor, 0.3, 10, nameof(LapMinimumBasicFactor));
        Range(LapMinimumDiameterFactor, 15, 1000, nameof(LapMinimumDiameterFactor));
        Range(LapMinimumLengthMm, 200, 100000, nameof(LapMinimumLengthMm));
        Range(DefaultStockLengthMm, 500, 100000, nameof(DefaultStockLengthMm));
        Range(AutomaticLapMaximumDiameterMm, 4, 32, nameof(AutomaticLapMaximumDiameterMm));
        Range(LapStaggerSeparationFactor, 1.3, 5, nameof(LapStaggerSeparationFactor));
        Range(LapNeighbourMinimumClearMm, 20, 10000, nameof(LapNeighbourMinimumClearMm));
        Range(LapNeighbourDiameterFactor, 2, 100, nameof(LapNeighbourDiameterFactor));
        Range(LapMultilayerMaximumPercent, 1, 50, nameof(LapMultilayerMaximumPercent));
        Range(MeshSecondarySmallPitchCount, 1, 20, nameof(MeshSecondarySmallPitchCount));
        Range(MeshSecondaryMediumPitchCount, 2, 20, nameof(MeshSecondaryMediumPitchCount));
        Range(MeshSecondaryLargePitchCount, 2, 20, nameof(MeshSecondaryLargePitchCount));
        Range(MeshSecondaryMaximumDiameterMm, 1, 12, nameof(MeshSecondaryMaximumDiameterMm));
        // Runs after the three range checks, so an out-of-range count reports the range message
        // first. A value passes only if truncating it changes nothing: for 3.0 Math.Truncate gives
        // 3.0, but for 2.5 it gives 2.
        if (new[] {
                MeshSecondarySmallPitchCount,
                MeshSecondaryMediumPitchCount,
                MeshSecondaryLargePitchCount
            }.Any(n => n != Math.Truncate(n)))
            throw new ArgumentException("Mesh secondary pitch counts must be whole numbers.");
        Range(MaximumAggregateMm, 0, 100, nameof(MaximumAggregateMm));
        Range(MinimumCoverMm, 0, 500, nameof(MinimumCoverMm));
        Range(MinimumClearMm, 20, 500, nameof(MinimumClearMm));
        Range(SpacingK1, 1, 10, nameof(SpacingK1));
        Range(SpacingK2Mm, 5, 100, nameof(SpacingK2Mm));
        Range(SpiralMinimumDiameterMm, 6, 50, nameof(SpiralMinimumDiameterMm));
        Range(SpiralMainDiameterFactor, 0.25, 1, nameof(SpiralMainDiameterFactor));
        Range(SpiralMaximumPitchMm, 1, 400, nameof(SpiralMaximumPitchMm));
        Range(SpiralLongitudinalPitchFactor, 1, 20, nameof(SpiralLongitudinalPitchFactor));
        Range(SpiralDenseFactor, 0.01, 0.6, nameof(SpiralDenseFactor));
        Range(SpiralEndRegionFactor, 1, 5, nameof(SpiralEndRegionFactor));
        Range(SpiralLapThresholdMm, 0, 14, nameof(SpiralLapThresholdMm));
        Range(SpiralMinimumLapLevels, 3, 20, nameof(SpiralMinimumLapLevels));
        // Same whole-number test as for the pitch counts, applied after the range check.
        if (SpiralMinimumLapLevels != Math.Truncate(SpiralMinimumLapLevels))
            throw new ArgumentException("Spiral mandatory lap levels must be a whole number.");
        // Each lap length is checked only against its own range. The lower bounds 150, 250 and 350
        // equal the defaults, so these laps can only be lengthened.
        Range(MeshSecondarySmallLapMm, 150, 10000, nameof(MeshSecondarySmallLapMm));
        Range(MeshSecondaryMediumLapMm, 250, 10000, nameof(MeshSecondaryMediumLapMm));
        Range(MeshSecondaryLargeLapMm, 350, 10000, nameof(MeshSecondaryLargeLapMm));
        Range(MeshLayeredStressRatio, 0.01, 0.8, nameof(MeshLayeredStressRatio));
        Range(MeshLayeredAreaMm2PerM, 1, 1200, nameof(MeshLayeredAreaMm2PerM));
        Range(MeshRoundingMm, 1, 1000, nameof(MeshRoundingMm));
    }
}
