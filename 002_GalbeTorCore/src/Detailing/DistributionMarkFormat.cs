/*
 * Holds the display options for a distribution mark and rejects values outside their limits.
 */
using System;
using System.Linq;

namespace GalbeTor.Core.Detailing;

public sealed record DistributionMarkFormat
{
    public string QuantitySuffix { get; init; } = DetailingMessages.Empty;

    public bool ShowSpacing { get; init; } = true;
    public bool ShowSpacingUnit { get; init; }
    public double TextGapFactor { get; init; } = .6;

    public void Validate()
    {
        // The suffix must be non-null, at most 12 characters long and free of control characters.
        if (QuantitySuffix is null || QuantitySuffix.Length > 12 || QuantitySuffix.Any(char.IsControl))
            throw new ArgumentException(DetailingMessages.QuantitySuffixMustBeControlFreeAndAtMostTwelveCharacters);
        // Both ends of 0.1 to 5 are allowed; NaN and infinities are rejected.
        if (!double.IsFinite(TextGapFactor) || TextGapFactor is < .1 or > 5)
            throw new ArgumentException(DetailingMessages.TextGapFactorMustBeFiniteAndBetweenPointOneAndFive);
    }
}
