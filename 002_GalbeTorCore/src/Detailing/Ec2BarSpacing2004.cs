namespace GalbeTor.Core.Detailing;

/// <summary>
/// Minimum clear distance between parallel bars and between bars in laps,
/// using the shared EC2/2004 SectionAnalysis rule.
/// </summary>
public static class Ec2BarSpacing2004
{
    public static double MinimumClearMm(double diameterMm, double maximumAggregateMm, double k1 = 1.0, double k2Mm = 5.0)
    {
        if (!double.IsFinite(diameterMm) || diameterMm <= 0 || diameterMm > 100 ||
            !double.IsFinite(maximumAggregateMm) || maximumAggregateMm < 0 || maximumAggregateMm > 100 ||
            !double.IsFinite(k1) || k1 <= 0 || k1 > 10 ||
            !double.IsFinite(k2Mm) || k2Mm < 0 || k2Mm > 100)
        {
            throw new ArgumentException("Invalid bar spacing input.");
        }

        // Clear spacing is at least 20 mm, k1·φ and dg + k2; a 25 mm bar with 16 mm aggregate
        // needs max(20, 25, 21) = 25 mm.
        return Math.Max(20, Math.Max(k1 * diameterMm, maximumAggregateMm + k2Mm));
    }
}
