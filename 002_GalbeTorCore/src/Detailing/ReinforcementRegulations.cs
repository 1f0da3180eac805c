/*
 * Holds a versioned, JSON-serializable set of reinforcement detailing parameters whose defaults
 * come from the Ec2 rule classes. It answers per-diameter and per-grade lookups, falling back to
 * code minimums or defaults when a diameter or stock entry is not listed. Validate rejects any
 * version but the current one, so settings stored as version 1 must pass through
 * UpgradeStoredVersion first. Fingerprint hashes a canonical ordering of the settings so that
 * equivalent sets hash alike.
 */
namespace GalbeTor.Core.Detailing;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public sealed record ReinforcementRegulations
{
    public const int CurrentVersion = 2;
    public int Version { get; init; } = CurrentVersion;
    /// <summary>Formats of the numbers that identify placements.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public EngineeringNumberFormat EngineeringIdentity { get; } = new("R");

    public ReinforcementRegulations UpgradeStoredVersion()
    {
        // Only version 1 is promoted; any other version comes back unchanged, for Validate to
        // reject if it is not CurrentVersion.
        return Version == 1 ? this with { Version = CurrentVersion } : this;
    }

    public string Name { get; init; } = "EC2/EC8 — valeurs standard vérifiées";
    public IReadOnlyList<RegulationDiameter> Diameters { get; init; } =
        Ec2HookTailDetailing2004.Catalogue.Select(r => new RegulationDiameter(r.DiameterMm, r.DiameterMm * r.DiameterMm / 162.0, Ec2BendDetailingRules2004.RecommendedMinimumMandrelDiameterMm(r.DiameterMm), 5 * r.DiameterMm, 5 * r.DiameterMm, 5 * r.DiameterMm, r.Tail90Mm, r.Tail135Mm, r.Tail180Mm)).ToArray();
    public IReadOnlyList<RegulationSteel> Steels { get; init; } = AreaCatalog.SupportedSteelGrades.Select(grade => new RegulationSteel(grade, 500, 1.15)).ToArray();
    public RegulationBondDefaults Anchoring { get; init; } = new(25, true, 1.5, 1, 1);
    public RegulationBondDefaults Laps { get; init; } = new(25, true, 1.5, 1, 1);
    public RegulationDetailingLimits Detailing { get; init; } = new();
    public double LappedPercent { get; init; } = 100;
    public IReadOnlyList<RegulationStock> Cutting { get; init; } = System.Array.Empty<RegulationStock>();
    public string Fingerprint()
    {
        // Diameters, steels and cutting entries are sorted so list order cannot change the hash.
        // Cutting entries equal to the default stock length are dropped, so writing out the
        // default hashes the same as leaving it out.
        var canonical = new { Version, Name, Diameters = Diameters.OrderBy(r => r.DiameterMm), Steels = Steels.OrderBy(r => r.Grade), Anchoring, Laps, LappedPercent, Detailing, Cutting = Cutting.Where(r => r.MaximumLengthMm != Detailing.DefaultStockLengthMm).OrderBy(r => r.Grade).ThenBy(r => r.DiameterMm) };
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(canonical))));
    }
    /// <summary>
    /// The 1e-8 tolerance absorbs floating-point noise; null for an unlisted diameter makes the
    /// lookups below fall back.
    /// </summary>
    public RegulationDiameter? Diameter(double d) => Diameters.FirstOrDefault(r => Math.Abs(r.DiameterMm - d) < 1e-8);
    public double MandrelDiameterMm(double d) => Diameter(d)?.MandrelDiameterMm ?? Ec2BendDetailingRules2004.RecommendedMinimumMandrelDiameterMm(d);
    public double HookTailMm(double d, int angle, string role)
    {
        var floor = Ec2EndHookRules2004.MinimumTailMm(d, angle, role);
        var measured = Diameter(d);
        // Unlisted diameters, angles other than 90, 135 and 180, and unknown roles all give the
        // code floor. Listed values are returned unclamped, since Validate holds them at or above
        // the floor.
        return measured is null ? floor : role == "bar" ? angle switch { 90 => measured.Bar90Mm, 135 => measured.Bar135Mm, 180 => measured.Bar180Mm, _ => floor } : role == xa.akx.ag() ? angle switch { 90 => measured.Link90Mm, 135 => measured.Link135Mm, 180 => measured.Link180Mm, _ => floor } : floor;
    }
    public double MassKgPerM(double d) => Diameter(d)?.MassKgPerM ?? (d * d) / 162.0;
    /// <summary>
    /// An absent grade throws ArgumentException; duplicate grades would make SingleOrDefault throw,
    /// which Validate's grade check excludes.
    /// </summary>
    public RegulationSteel Steel(string grade) => Steels.SingleOrDefault(s => s.Grade == grade) ?? throw new ArgumentException(xa.akx.Rf() + grade + xa.akx.RG());
    /// <summary>
    /// Yield over partial factor, scaled by the given ratio: 500 / 1.15 × 1 ≈ 434.8 MPa.
    /// </summary>
    public double DesignStressMpa(string grade, RegulationBondDefaults input) => Steel(grade).YieldMpa / Steel(grade).GammaS * input.StressRatio;
    /// <summary>
    /// The grade must match exactly and the diameter within 1e-8; otherwise the detailing default
    /// length applies.
    /// </summary>
    public double StockLengthMm(string grade, double d) => Cutting.FirstOrDefault(s => s.Grade == grade && Math.Abs(s.DiameterMm - d) < 1e-8)?.MaximumLengthMm ?? Detailing.DefaultStockLengthMm;
    public MeshLapRules2004.Input MeshInput(string grade) => new(Laps.ConcreteFckMpa, DesignStressMpa(grade, Laps), Steel(grade).YieldMpa / Steel(grade).GammaS, Laps.GoodBond, Laps.GammaC, Laps.AlphaCt, false, false);

    public void Validate()
    {
        if (Version != CurrentVersion) throw new ArgumentException(xa.akx.Rg());
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 100) throw new ArgumentException(xa.akx.RH());
        // The uniqueness check compares exact diameters, not the 1e-8 lookup tolerance.
        if (Diameters == null || Diameters.Count is < 1 or > 100 || Diameters.Any(r => r is null) || Diameters.Select(r => r.DiameterMm).Distinct().Count() != Diameters.Count) throw new ArgumentException(xa.akx.Rh());
        foreach (var diameter in Diameters)
        {
            var ec2Mandrel = Ec2BendDetailingRules2004.RecommendedMinimumMandrelDiameterMm(diameter.DiameterMm);
            if (!double.IsFinite(diameter.MassKgPerM) || diameter.MassKgPerM <= 0 || diameter.MassKgPerM > 100 || !double.IsFinite(diameter.MandrelDiameterMm) || diameter.MandrelDiameterMm < ec2Mandrel || diameter.MandrelDiameterMm > 10000) throw new ArgumentException($"{xa.akx.FU()}{diameter.DiameterMm}{xa.akx.RI()}{ec2Mandrel}{xa.akx.HO()}");
            foreach (var role in new[] { xa.akx.aG(), xa.akx.ag() })
            foreach (var angle in new[] { 90, 135, 180 })
            {
                // Reading through HookTailMm checks the values callers actually get, so a stored
                // tail below the floor fails here.
                var value = HookTailMm(diameter.DiameterMm, angle, role);
                var floor = Ec2EndHookRules2004.MinimumTailMm(diameter.DiameterMm, angle, role);
                if (!double.IsFinite(value) || value < floor || value > 10000) throw new ArgumentException($"{xa.akx.FU()}{diameter.DiameterMm}{xa.akx.kg()}{role}{xa.akx.kg()}{angle}{xa.akx.Ri()}{floor}{xa.akx.HO()}");
            }
        }
        // The grades, once sorted, must equal the supported list item by item.
        if (Steels == null || Steels.Count != 3 || Steels.Any(s => s is null) || !Steels.Select(s => s.Grade).Order().SequenceEqual(AreaCatalog.SupportedSteelGrades)) throw new ArgumentException(xa.akx.RJ());
        foreach (var steel in Steels) if (steel.YieldMpa != 500 || !double.IsFinite(steel.GammaS) || steel.GammaS < 1 || steel.GammaS > 3) throw new ArgumentException(xa.akx.Rj());
        if (Anchoring == null || Laps == null) throw new ArgumentException(xa.akx.RK());
        Anchoring.Validate();
        Laps.Validate();
        if (Detailing == null) throw new ArgumentException(xa.akx.Rk());
        Detailing.Validate();
        if (!double.IsFinite(LappedPercent) || LappedPercent is < 1 or > 100) throw new ArgumentException(xa.akx.RL());
        if (Cutting == null || Cutting.Count > 300 || Cutting.Any(s => s is null) || Cutting.Select(s => (s.Grade, s.DiameterMm)).Distinct().Count() != Cutting.Count) throw new ArgumentException(xa.akx.Rl());
        // Steel throws for an unknown grade. Each stock diameter must also be listed in Diameters,
        // with a length from 500 to 100000 mm.
        foreach (var stock in Cutting) { Steel(stock.Grade); if (Diameter(stock.DiameterMm) is null || !double.IsFinite(stock.MaximumLengthMm) || stock.MaximumLengthMm is < 500 or > 100000) throw new ArgumentException(xa.akx.RM()); }
    }
}
