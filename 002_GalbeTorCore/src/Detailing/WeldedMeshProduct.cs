/*
 * Holds one mesh sheet's nominal data and derives its family, steel area per metre, sheet area and
 * grid edge offsets. Validate checks the stored values against fixed bounds.
 */
using System;
using System.Linq;

namespace GalbeTor.Core.Detailing;

/// <summary>Panel nominal. Every length property is millimetres.</summary>
public sealed record WeldedMeshProduct
{
    public string Id { get; init; } = "";
    public string Designation { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    public string Country { get; init; } = "";
    public string SteelGrade { get; init; } = "";
    public double DiameterX { get; init; }
    public double DiameterY { get; init; }
    public double SpacingX { get; init; }
    public double SpacingY { get; init; }
    public double LengthMm { get; init; }
    public double WidthMm { get; init; }
    public double? SheetMassKg { get; init; }
    public string SourceId { get; init; } = "";
    public string SourceUrl { get; init; } = "";
    public string SourceEdition { get; init; } = "";
    public string Status { get; init; } = ValidationStates.Unverified;
    /// <summary>
    /// A Q or R prefix in any case picks the family; anything else, including an empty designation,
    /// is Custom.
    /// </summary>
    public string Family => Designation.StartsWith("Q", StringComparison.OrdinalIgnoreCase)
        ? "Q"
        : Designation.StartsWith("R", StringComparison.OrdinalIgnoreCase) ? "R" : "Custom";
    /// <summary>
    /// One wire's cross-section times wires per metre gives mm² per metre: diameter 8 at spacing
    /// 150 gives 50.27 × 1000/150 ≈ 335.1.
    /// </summary>
    public double AreaXPerMetre => Math.PI * DiameterX * DiameterX / 4.0 * 1000.0 / SpacingX;
    public double AreaYPerMetre => Math.PI * DiameterY * DiameterY / 4.0 * 1000.0 / SpacingY;
    public double SheetAreaM2 => LengthMm * WidthMm / 1_000_000.0;
    /// <summary>
    /// Length is paired with SpacingY and width with SpacingX.
    /// </summary>
    public double WireOffsetX => WireOffset(LengthMm, SpacingY);
    public double WireOffsetY => WireOffset(WidthMm, SpacingX);

    /// <summary>
    /// Uses the largest whole number of pitches strictly shorter than the extent and centres them:
    /// extent 6000 at pitch 150 gives 39 × 150 = 5850, so 75 at each edge.
    /// </summary>
    private static double WireOffset(double extent, double pitch) =>
        (extent - (Math.Ceiling(extent / pitch) - 1) * pitch) / 2.0;

    public override string ToString() =>
        $"{Designation}, {LengthMm / 1000.0:0.##} × {WidthMm / 1000.0:0.##} m, {SteelGrade}";

    public void Validate()
    {
        // Rejects blank or overlong text, non-finite or non-positive sizes, diameters outside
        // 1–32, sides over 20 000, spacings below their diameter or wider than the side they span,
        // a non-positive mass, and unknown status, all with one ArgumentException.
        if (new[] { Id, Designation, Manufacturer, Country, SteelGrade, SourceId, SourceUrl, SourceEdition }.Any(v => string.IsNullOrWhiteSpace(v) || v.Length > 4096) ||
            new[] { DiameterX, DiameterY, SpacingX, SpacingY, LengthMm, WidthMm }.Any(v => !double.IsFinite(v) || v <= 0) ||
            DiameterX < 1 || DiameterY < 1 || SpacingX < 1 || SpacingY < 1 ||
            DiameterX > 32 || DiameterY > 32 || LengthMm > 20_000 || WidthMm > 20_000 ||
            SpacingX > WidthMm || SpacingY > LengthMm || SpacingX < DiameterX || SpacingY < DiameterY ||
            (SheetMassKg is { } mass && (!double.IsFinite(mass) || mass <= 0)) ||
            Status is not (ValidationStates.Unverified or ValidationStates.Verified))
            throw new ArgumentException("Mesh product validation failed.");
    }
}
