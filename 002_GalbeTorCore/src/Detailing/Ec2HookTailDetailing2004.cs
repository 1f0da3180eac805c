namespace GalbeTor.Core.Detailing;

/// <summary>EN 1992-1-1:2004 + NA:2008 link-bar hook/return tail clauses (Fig 8.5).</summary>
public static class Ec2HookTailDetailing2004
{
    public const string StandardReference = "EN 1992-1-1:2004 §8.5, Figure 8.5";

    /// <summary>
    /// The diameter must be finite and lie in the range (0, 100] mm. Only 90°, 135° and 180° are
    /// accepted.
    /// </summary>
    public static double MinimumLinkHookTailMm(double diameterMm, int hookDegrees)
    {
        if (!double.IsFinite(diameterMm) || diameterMm <= 0 || diameterMm > 100)
            throw new ArgumentOutOfRangeException(nameof(diameterMm));
        // Bends through 90 degrees need a straight end of at least the
        // greater of 10φ and 70 mm.  Bends of 135 degrees or more,
        // including the return of a link bar, need at least the greater
        // of 5φ and 50 mm.
        var match = Catalogue.FirstOrDefault(r => r.DiameterMm == diameterMm);
        // An exact diameter match takes its value from the catalogue. Any other diameter, such as
        // 12.5 mm, falls back to the same formula (90° gives max(125, 70) = 125 mm), so both paths
        // agree.
        return hookDegrees switch
        {
            90 => match?.Tail90Mm ?? Math.Max(Ec2DetailingReference2004.Link90TailFactor * diameterMm, Ec2DetailingReference2004.Link90TailMinimumMm),
            135 => match?.Tail135Mm ?? Math.Max(Ec2DetailingReference2004.LinkReturnTailFactor * diameterMm, Ec2DetailingReference2004.LinkReturnTailMinimumMm),
            180 => match?.Tail180Mm ?? Math.Max(Ec2DetailingReference2004.LinkReturnTailFactor * diameterMm, Ec2DetailingReference2004.LinkReturnTailMinimumMm),
            _ => throw new ArgumentOutOfRangeException(nameof(hookDegrees)),
        };
    }

    /// <summary>
    /// Standard diameters, each with its tails precomputed from the same constants.
    /// Array.AsReadOnly stops callers from replacing rows.
    /// </summary>
    public static IReadOnlyList<LinkHookTailRow> Catalogue { get; } =
        Array.AsReadOnly(new[] { 6, 8, 10, 12, 14, 16, 18, 20, 22, 25, 28, 32, 36, 40, 50 }
            .Select(d => new LinkHookTailRow(
                d,
                Math.Max(Ec2DetailingReference2004.Link90TailFactor * d, Ec2DetailingReference2004.Link90TailMinimumMm),
                Math.Max(Ec2DetailingReference2004.LinkReturnTailFactor * d, Ec2DetailingReference2004.LinkReturnTailMinimumMm),
                Math.Max(Ec2DetailingReference2004.LinkReturnTailFactor * d, Ec2DetailingReference2004.LinkReturnTailMinimumMm)))
            .ToArray());
}

/// <summary>Printed minimum end tail for one link diameter and hook angle.</summary>
public sealed record LinkHookTailRow(
    double DiameterMm,
    double Tail90Mm,
    double Tail135Mm,
    double Tail180Mm);
