namespace GalbeTor.Core.Detailing;

/// <summary>
/// Lap lengths of welded mesh sheets (EN 1992-1-1:2004 §8.7.5): main wires lap as bars with all
/// wires lapped at one section, secondary wires by Table 8.4. LapX laps the X wires, which run
/// along the sheet length; LapY laps the Y wires.
/// </summary>
public static class MeshLapRules2004
{
    /// <summary>
    /// BarStressMpa is the design stress of the lapped wires and YieldDesignMpa the steel's
    /// design strength. Layered sheets lie on top of each other instead of being intermeshed;
    /// SecondaryY makes the Y wires secondary reinforcement.
    /// </summary>
    public sealed record Input(
        double ConcreteFckMpa,
        double BarStressMpa,
        double YieldDesignMpa,
        bool GoodBond,
        double GammaC,
        double AlphaCt,
        bool Layered,
        bool SecondaryY);

    public sealed record Result(double LapXmm, double LapYmm);

    public static Result Calculate(WeldedMeshProduct product, Input input, RegulationDetailingLimits? appliedLimits = null)
    {
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(input);
        product.Validate();
        if (!double.IsFinite(input.YieldDesignMpa) || input.YieldDesignMpa <= 0)
            throw new ArgumentOutOfRangeException(nameof(input), "Invalid mesh lap input.");
        // When no limits are passed, the default regulation limits are used.
        var appliedRules = appliedLimits ?? new RegulationDetailingLimits();
        appliedRules.Validate();
        var stress = input.BarStressMpa;
        if (input.Layered)
        {
            // §8.7.5.1(3): layered sheets are lapped where the wire stress is at most 80 % of the
            // design strength, so the lap is computed for at most that stress.
            stress = Math.Min(stress, appliedRules.MeshLayeredStressRatio * input.YieldDesignMpa);
            // §8.7.5.1(5): every main wire of layered sheets may be lapped at one section only up
            // to 1200 mm²/m; above that only 60 % may be, which sheets laid in a grid cannot keep.
            if (product.AreaXPerMetre > appliedRules.MeshLayeredAreaMm2PerM ||
                (!input.SecondaryY && product.AreaYPerMetre > appliedRules.MeshLayeredAreaMm2PerM))
                throw new ArgumentException($"Layered mesh laps all main wires at one section only up to {appliedRules.MeshLayeredAreaMm2PerM} mm²/m.");
        }

        // Laps are rounded up to the mesh rounding step, e.g. 484 mm to 500 mm with 25 mm.
        double Round(double lap) => Math.Ceiling(lap / appliedRules.MeshRoundingMm) * appliedRules.MeshRoundingMm;

        double Main(double diameter) => Round(Ec2LapSplice2004.Calculate(new Ec2LapSplice2004.Input(
            diameter, input.ConcreteFckMpa, stress, input.GoodBond, input.GammaC, input.AlphaCt,
            Ec2DetailingReference2004.MeshMainLappedPercent), appliedRules).RequiredLengthMm);

        // Table 8.4: φ ≤ 6 mm laps 150 mm and one pitch, φ ≤ 8.5 mm 250 mm and two pitches,
        // φ ≤ 12 mm 350 mm and two pitches, counted in the pitch of the wires lying in the lap.
        double Secondary(double diameter, double pitch)
        {
            if (diameter > appliedRules.MeshSecondaryMaximumDiameterMm)
                throw new ArgumentException($"Secondary mesh wires above {appliedRules.MeshSecondaryMaximumDiameterMm} mm cannot be lapped by Table 8.4.");
            var (lap, count) = diameter <= Ec2DetailingReference2004.MeshSmallDiameterMm
                ? (appliedRules.MeshSecondarySmallLapMm, appliedRules.MeshSecondarySmallPitchCount)
                : diameter <= Ec2DetailingReference2004.MeshMediumDiameterMm
                    ? (appliedRules.MeshSecondaryMediumLapMm, appliedRules.MeshSecondaryMediumPitchCount)
                    : (appliedRules.MeshSecondaryLargeLapMm, appliedRules.MeshSecondaryLargePitchCount);
            return Round(Math.Max(lap, count * pitch));
        }

        // The Y lap is a strip along the X wires, so the wires lying in it are SpacingX apart.
        return new Result(
            Main(product.DiameterX),
            input.SecondaryY ? Secondary(product.DiameterY, product.SpacingX) : Main(product.DiameterY));
    }
}
