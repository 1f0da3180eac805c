/*
 * Works out the design bond strength, the basic anchorage length and the governing minimum and
 * required anchorage length of one bar. Calculate checks the input ranges, derives tensile and
 * bond strength from the concrete class, then applies the minimum-length factors from the supplied
 * or default detailing limits.
 */
namespace GalbeTor.Core.Detailing;

/// <summary>
/// Basic anchorage and minimum lap/anchorage length based on the shared
/// EC2/2004 section calculations.
/// </summary>
public static class Ec2Anchorage2004
{
    public sealed record Input(
        double DiameterMm,
        double ConcreteFckMpa,
        double BarStressMpa,
        bool GoodBond,
        bool Tension,
        double GammaC,
        double AlphaCt);

    public sealed record Result(
        double FctdMpa,
        double FbdMpa,
        double BasicLengthMm,
        double MinimumLengthMm,
        double RequiredLengthMm,
        double Eta1,
        double Eta2);

    public static Result Calculate(Input input, RegulationDetailingLimits? appliedLimits = null)
    {
        if (!double.IsFinite(input.DiameterMm) || input.DiameterMm <= 0 || input.DiameterMm > 100 ||
            !double.IsFinite(input.ConcreteFckMpa) || input.ConcreteFckMpa is < 12 or > 50 ||
            !double.IsFinite(input.BarStressMpa) || input.BarStressMpa <= 0 ||
            !double.IsFinite(input.GammaC) || input.GammaC <= 0 ||
            !double.IsFinite(input.AlphaCt) || input.AlphaCt <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(input), "Invalid anchorage input.");
        }

        // Omitted limits fall back to a default instance, and whichever is used is validated
        // before any factor is read.
        var appliedRules = appliedLimits ?? new RegulationDetailingLimits();
        appliedRules.Validate();
        // With fck 25 and alphaCt 1, gammaC 1.5: fctm ≈ 2.565, fctk005 ≈ 1.795, fctd ≈ 1.197, so
        // fbd ≈ 2.693 for good bond; a 16 mm bar at 435 MPa gives lb ≈ 646 mm.
        var fctm = 0.30 * Math.Pow(input.ConcreteFckMpa, 2.0 / 3.0);
        var fctk005 = 0.7 * fctm;
        var fctd = input.AlphaCt * fctk005 / input.GammaC;
        var eta1 = input.GoodBond ? 1.0 : 0.7;
        // Above 32 mm the factor falls linearly, e.g. a 40 mm bar gives 0.92.
        var eta2 = input.DiameterMm <= 32 ? 1.0 : (132 - input.DiameterMm) / 100.0;
        var fbd = 2.25 * eta1 * eta2 * fctd;
        var lb = input.DiameterMm / 4.0 * input.BarStressMpa / fbd;
        var factor = input.Tension ? appliedRules.AnchorageTensionMinimumFactor : appliedRules.AnchorageCompressionMinimumFactor;
        // The minimum is the largest of the factored basic length, a diameter multiple and an
        // absolute length, so the required length is never below lb.
        var minimum = Math.Max(factor * lb, Math.Max(
            appliedRules.AnchorageMinimumDiameterFactor * input.DiameterMm,
            appliedRules.AnchorageMinimumLengthMm));
        return new Result(fctd, fbd, lb, minimum, Math.Max(lb, minimum), eta1, eta2);
    }
}
