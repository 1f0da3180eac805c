/*
 * Holds default concrete bond parameters. Validate throws ArgumentException when any value falls
 * outside its accepted set or range.
 */
namespace GalbeTor.Core.Detailing;

public sealed record RegulationBondDefaults(double ConcreteFckMpa = 25, bool GoodBond = true, double GammaC = 1.5, double AlphaCt = 1, double StressRatio = 1)
{
    public void Validate()
    {
        // Concrete strength must equal one of the listed classes exactly, so 27 fails. NaN or
        // infinite factors fail too, and GoodBond is never checked.
        if (!new[]{12d,16d,20d,25d,30d,35d,40d,45d,50d}.Contains(ConcreteFckMpa)
            || !double.IsFinite(GammaC) || GammaC is < 1 or > 3
            || !double.IsFinite(AlphaCt) || AlphaCt is < 0.1 or > 1
            || !double.IsFinite(StressRatio) || StressRatio is < 0.01 or > 1)
            throw new ArgumentException("Bond defaults are outside the EC2 parameter limits.");
    }
}
