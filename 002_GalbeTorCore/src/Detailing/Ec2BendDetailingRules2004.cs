/*
 * Gives the smallest mandrel diameter for bending a bar and checks a given inside radius against
 * it.
 */
namespace GalbeTor.Core.Detailing;

/// <summary>
/// EC2/2004 bending-test mandrel ratios, centralized as engine-independent rules.
/// </summary>
public static class Ec2BendDetailingRules2004
{
    public static double RecommendedMinimumMandrelDiameterMm(double diameterMm)
    {
        if (!double.IsFinite(diameterMm) || diameterMm <= 0 || diameterMm > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(diameterMm));
        }
        return diameterMm * (diameterMm <= 16 ? 4.0 : 7.0);
    }

    public static bool MeetsRecommendedMandrel(double diameterMm, double insideRadiusMm)
    {
        if (!double.IsFinite(insideRadiusMm) || insideRadiusMm <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(insideRadiusMm));
        }
        // The 1e-8 tolerance lets an exact match pass despite rounding; a 20 mm bar needs 140 mm,
        // so a 70 mm radius passes.
        return insideRadiusMm * 2.0 + 1e-8 >= RecommendedMinimumMandrelDiameterMm(diameterMm);
    }
}
