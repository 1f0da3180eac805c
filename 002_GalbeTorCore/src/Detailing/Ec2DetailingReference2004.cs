/*
 * Holds the detailing constants as compile-time consts plus a fixed list of display rows, each
 * pairing a rule with a formula string built from those constants and a source label. The
 * hook-tail code reads the tail constants to compute lengths. Most other constants appear here
 * only inside the rendered formula text, so editing a value changes both any calculation that uses
 * it and what the user is shown.
 */
namespace GalbeTor.Core.Detailing;

/// <summary>
/// Every member is const, so callers compile the values into their own code, and a changed value
/// reaches other assemblies only after they are rebuilt.
/// </summary>
public static class Ec2DetailingReference2004
{
    /// <summary>
    /// The catalogue text applies the small factor at or below this diameter and the large one
    /// above it: a 16 mm bar reads 4φ = 64 mm, and a 20 mm bar reads 7φ = 140 mm.
    /// </summary>
    public const double MandrelDiameterThresholdMm = 16.0;
    public const double SmallMandrelFactor = 4.0;
    public const double LargeMandrelFactor = 7.0;
    /// <summary>
    /// Rebar end tails are this factor times the diameter at every accepted hook angle, so a 12 mm
    /// bar needs 60 mm.
    /// </summary>
    public const double BarTailFactor = 5.0;
    /// <summary>
    /// Link tails at 90 degrees take the larger of 10φ and 70 mm, so the fixed minimum governs
    /// below 7 mm: 6 mm gives 70 and 8 mm gives 80.
    /// </summary>
    public const double Link90TailFactor = 10.0;
    public const double Link90TailMinimumMm = 70.0;
    /// <summary>
    /// Link tails at 135 and 180 degrees take the larger of 5φ and 50 mm, and the floor governs up
    /// to 10 mm: 8 mm gives 50 and 12 mm gives 60.
    /// </summary>
    public const double LinkReturnTailFactor = 5.0;
    public const double LinkReturnTailMinimumMm = 50.0;
    /// <summary>
    /// The displayed spacing is max(20, k₁φ, d_g + k₂), so a 25 mm bar with 20 mm aggregate gives
    /// max(20, 25, 25) = 25 mm.
    /// </summary>
    public const double MinimumClearMm = 20.0;
    public const double SpacingK1 = 1.0;
    public const double SpacingK2Mm = 5.0;
    /// <summary>
    /// With f_ck = 30, the displayed formulas give f_ctm ≈ 0.30 × 9.65 ≈ 2.90 and f_ctk,0.05 ≈ 0.70
    /// × 2.90 ≈ 2.03.
    /// </summary>
    public const double FctmCoefficient = 0.30;
    public const double FctkLowerFactor = 0.70;
    public const double PoorBondEta1 = 0.70;
    public const double BondStrengthFactor = 2.25;
    /// <summary>
    /// In the displayed text, bars up to 32 mm use φ directly, while a 40 mm bar gives (132 − 40) /
    /// 100 = 0.92.
    /// </summary>
    public const double BondDiameterThresholdMm = 32.0;
    public const double BondDiameterInterceptMm = 132.0;
    public const double BondDiameterDivisorMm = 100.0;
    /// <summary>
    /// In the displayed basic length, φ = 16, σ_sd = 435 and f_bd = 3.0 give (16/4) × 145 = 580 mm.
    /// </summary>
    public const double BasicLengthDivisor = 4.0;
    /// <summary>
    /// Starting from that 580 mm, tension anchorage is max(174, 160, 100) = 174 mm and compression
    /// anchorage is max(348, 160, 100) = 348 mm.
    /// </summary>
    public const double AnchorTensionFactor = 0.30;
    public const double AnchorCompressionFactor = 0.60;
    public const double AnchorDiameterFactor = 10.0;
    public const double AnchorAbsoluteMm = 100.0;
    /// <summary>
    /// With α₆ = 1.5, the same bar laps at max(0.30 × 1.5 × 580 = 261, 240, 200) = 261 mm.
    /// </summary>
    public const double LapBasicFactor = 0.30;
    public const double LapDiameterFactor = 15.0;
    public const double LapAbsoluteMm = 200.0;
    /// <summary>
    /// α₆ is held between the two bounds below: ρ₁ = 25 gives 1.0, while ρ₁ = 100 gives √4 = 2,
    /// which is held at 1.5.
    /// </summary>
    public const double LapPercentReference = 25.0;
    public const double LapAlpha6Minimum = 1.0;
    public const double LapAlpha6Maximum = 1.5;
    /// <summary>
    /// These three diameters are only listed in the mesh row text, and no formula here combines
    /// them.
    /// </summary>
    public const double MeshSmallDiameterMm = 6.0;
    public const double MeshMediumDiameterMm = 8.5;
    public const double MeshMaximumSecondaryDiameterMm = 12.0;
    /// <summary>
    /// The row prints this value followed by a percent sign, so 100.0 renders as "100%".
    /// </summary>
    public const double AllBarsLappedPercent = 100.0;
    public const double MeshMainLappedPercent = 100.0;
    /// <summary>
    /// The diameter is squared before dividing by the divisor. For example, 12 mm gives 12² / 162 ≈
    /// 0.889.
    /// </summary>
    public const double NominalMassDivisor = 162.0;
    /// <summary>
    /// The cut-length row prints this stock length inside its text rather than computing a usable
    /// length from it.
    /// </summary>
    public const double DefaultStockLengthMm = 12000.0;

    /// <summary>
    /// The list is built once when the type is initialized, so each interpolated constant is
    /// formatted then with the current culture: 0.30 shows as 0.3, and a comma-decimal culture
    /// shows 0,3. Rows keep their listed order, which does not group categories together. Arguments
    /// are positional Category, Rule, Expression, Source, and all are strings, so a swapped pair
    /// still compiles.
    /// </summary>
    public static IReadOnlyList<RegulationReferenceEntry> Catalogue { get; } =
    [
        new(
            "Bar spacing",
            "Minimum clear distance",
            $"max({MinimumClearMm} mm, k₁ × φ, d_g + k₂), k₁ = {SpacingK1}, k₂ = {SpacingK2Mm} mm",
            "EN 1992-1-1:2004 §8.2(2)"),
        new(
            "Transverse steel",
            "Mandrel diameter factor",
            $"{SmallMandrelFactor}φ for φ ≤ {MandrelDiameterThresholdMm} mm; {LargeMandrelFactor}φ for larger φ",
            "EN 1992-1-1:2004 §8.3(3)"),
        new(
            "Standard hook tail",
            "Main bar",
            $"{BarTailFactor}φ straight tail beyond the bend",
            "EN 1992-1-1:2004 §8.4.1, Figure 8.1"),
        new(
            "Standard hook tail",
            "90° link bar",
            $"max({Link90TailFactor}φ, {Link90TailMinimumMm} mm)",
            "EN 1992-1-1:2004 §8.5, Figure 8.5"),
        new(
            "Standard hook tail",
            "135° or 180° link bar",
            $"max({LinkReturnTailFactor}φ, {LinkReturnTailMinimumMm} mm)",
            "EN 1992-1-1:2004 §8.5, Figure 8.5"),
        new(
            "Concrete tensile strength",
            "Mean axial tensile strength",
            $"f_ctm = {FctmCoefficient} × f_ck^(2/3)",
            "EN 1992-1-1:2004 Table 3.1, f_ctm"),
        new(
            "Concrete tensile strength",
            "Characteristic tensile strength",
            $"f_ctk,0.05 = {FctkLowerFactor} × f_ctm",
            "EN 1992-1-1:2004 Table 3.1, f_ctk,0.05"),
        new(
            "Bond and anchorage",
            "Bond condition",
            "good bond for bars near the bottom of the pour; poor bond otherwise",
            "EN 1992-1-1:2004 §8.4.2(2), Figure 8.2"),
        new(
            "Bond and anchorage",
            "Poor bond",
            $"f_bd = {BondStrengthFactor} × {PoorBondEta1} × f_ctd",
            "EN 1992-1-1:2004 §8.4.2(2), Eq. 8.2"),
        new(
            "Bond and anchorage",
            "Axial diameter",
            $"φs = φ for φ ≤ {BondDiameterThresholdMm} mm; φs = ({BondDiameterInterceptMm} - φ) / {BondDiameterDivisorMm}",
            "EN 1992-1-1:2004 §8.4.2(2), Eq. 8.2"),
        new(
            "Bond and anchorage",
            "Good bond",
            $"f_bd = {BondStrengthFactor} × η₁ × η₂ × f_ctd, f_ctd = α_ct × f_ctk,0.05/γ_C",
            "EN 1992-1-1:2004 §8.4.2(2), Eq. 8.2"),
        new(
            "Bond and anchorage",
            "Favourable bond condition",
            $"l_b,rqd = (φ / {BasicLengthDivisor}) × (σ_sd / f_bd)",
            "EN 1992-1-1:2004 §8.4.3(2), Eq. 8.3"),
        new(
            "Bond and anchorage",
            "Tension anchorage",
            $"max({AnchorTensionFactor} × l_b,rqd, {AnchorDiameterFactor}φ, {AnchorAbsoluteMm} mm)",
            "EN 1992-1-1:2004 §8.4.4(1)"),
        new(
            "Bond and anchorage",
            "Compression anchorage",
            $"max({AnchorCompressionFactor} × l_b,rqd, {AnchorDiameterFactor}φ, {AnchorAbsoluteMm} mm)",
            "EN 1992-1-1:2004 §8.4.4(1)"),
        new(
            "Tension lap length",
            "Lap factor α₆",
            $"α₆ = (ρ₁ / {LapPercentReference})^0.5, {LapAlpha6Minimum} ≤ α₆ ≤ {LapAlpha6Maximum}",
            "EN 1992-1-1:2004 §8.7.3(1), Table 8.3"),
        new(
            "Tension lap length",
            "Single lap",
            $"max({LapBasicFactor} × α₆ × l_b,rqd, {LapDiameterFactor}φ, {LapAbsoluteMm} mm)",
            "EN 1992-1-1:2004 §8.7.3(2), Table 8.2"),
        new(
            "Lap arrangement",
            "Clear distance between lapped bars",
            "not more than 4φ or 50 mm, otherwise the lap length is increased by the excess",
            "EN 1992-1-1:2004 §8.7.2(3)"),
        new(
            "Tension lap length",
            "Lapped bar percentage",
            "ρ₁ counts the bars lapped within 0.65 l₀ of the lap centre",
            "EN 1992-1-1:2004 §8.7.3(1), Figure 8.8"),
        new(
            "Tension lap length",
            "Transverse reinforcement",
            "total transverse area not less than the area of one lapped bar",
            "EN 1992-1-1:2004 §8.7.4.1(3)"),
        new(
            "Lap arrangement",
            "Adjacent laps",
            "longitudinal distance at least 0.3 l₀; clear distance at least 2φ and 20 mm",
            "EN 1992-1-1:2004 §8.7.2(3), Figure 8.7"),
        new(
            "Tension lap length",
            "Transverse bars at lap ends",
            "placed at the outer sections of the lap within l₀/3",
            "EN 1992-1-1:2004 §8.7.4.1(3), Figure 8.9"),
        new(
            "Welded bed mat reinforcement",
            "Crossing bars",
            $"crossing bar φ {MeshSmallDiameterMm} mm, {MeshMediumDiameterMm} mm, {MeshMaximumSecondaryDiameterMm} mm",
            "BS 4483:2005 amended 2008; CIB 31502 §4.4.2.2"),
        new(
            "Welded bed mat reinforcement",
            "Stagger and minimum overlap",
            "maximum 300 mm centre-to-centre stagger and 25 mm minimum overlap enter CIB Method V.S1 or V.L2",
            "BS 4483:2005 amended 2008; CIB 31502 §4.4.2.4-4.4.2.6"),
        new(
            "Welded bed mat reinforcement",
            "Lapped face bars",
            $"{MeshMainLappedPercent}% of main bars lapped at one section",
            "BS 4483:2005 amended 2008; CIB 31502 §4.4.2.3"),
        new(
            "Lap arrangement",
            "Bars in one layer",
            $"{AllBarsLappedPercent}% of tension bars may be lapped at one section where all bars are in one layer",
            "EN 1992-1-1:2004 §8.7.2(4)"),
        new(
            "Lap arrangement",
            "Compression bars",
            "all compression bars may be lapped at one section",
            "EN 1992-1-1:2004 §8.7.4.2"),
        new(
            "Lap arrangement",
            "Lap location",
            "laps placed away from zones of high moment or force and arranged symmetrically",
            "EN 1992-1-1:2004 §8.7.2(1)"),
        new(
            "Reinforcement mass",
            "Unit mass",
            $"nominal mass kg/m = (nominal diameter mm)² / {NominalMassDivisor}",
            "BS 4449:2005 amended 2009, Annex C"),
        new(
            "Cut length",
            "Usable lot length",
            $"{DefaultStockLengthMm} mm maximum lot length minus (sum of internal hook increases + tail remnant)",
            "GalbeTor formula-driven bar optimiser"),
    ];
}

/// <summary>One regulation fact with the exact formula and source displayed to the user.</summary>
public sealed record RegulationReferenceEntry(
    string Category,
    string Rule,
    string Expression,
    string Source);
