namespace GalbeTor.Core.Detailing;

/// <summary>
/// Tension lap length of bars from the basic anchorage length of the shared EC2/2004 anchorage
/// calculation and the share of bars lapped at one section.
/// </summary>
public static class Ec2LapSplice2004
{
    public sealed record Input(
        double DiameterMm,
        double ConcreteFckMpa,
        double BarStressMpa,
        bool GoodBond,
        double GammaC,
        double AlphaCt,
        double LappedPercent);

    public sealed record Result(double RequiredLengthMm);

    public static Result Calculate(Input input, RegulationDetailingLimits? appliedLimits = null)
    {
        // ρ₁ is a share of the bars, so it must lie above 0 and at most 100 %.
        if (!double.IsFinite(input.LappedPercent) || input.LappedPercent <= 0 || input.LappedPercent > 100)
            throw new ArgumentOutOfRangeException(nameof(input), "Invalid lap input.");

        // When no limits are passed, the default regulation limits are used.
        var appliedRules = appliedLimits ?? new RegulationDetailingLimits();
        // l_b,rqd is the basic length of a bar in tension; the anchorage calculation also checks
        // the other inputs and the limits.
        var lb = Ec2Anchorage2004.Calculate(new Ec2Anchorage2004.Input(
            input.DiameterMm, input.ConcreteFckMpa, input.BarStressMpa, input.GoodBond, true,
            input.GammaC, input.AlphaCt), appliedRules).BasicLengthMm;
        // α₆ = (ρ₁/25)^0.5 within 1.0–1.5: 25 % lapped or less gives 1.0, 100 % gives 1.5.
        var alpha6 = Math.Clamp(
            Math.Sqrt(input.LappedPercent / Ec2DetailingReference2004.LapPercentReference),
            Ec2DetailingReference2004.LapAlpha6Minimum, Ec2DetailingReference2004.LapAlpha6Maximum);
        var lap = alpha6 * lb;
        // l₀,min is the largest of the basic factor times α₆·l_b,rqd, the diameter multiple and the
        // absolute minimum length; a 16 mm bar needs at least max(0.3·α₆·l_b,rqd, 240, 200) mm.
        var minimum = Math.Max(appliedRules.LapMinimumBasicFactor * lap, Math.Max(
            appliedRules.LapMinimumDiameterFactor * input.DiameterMm,
            appliedRules.LapMinimumLengthMm));
        return new Result(Math.Max(lap, minimum));
    }
}
