using System.Text.Json;
using System.Text.Json.Serialization;
using GalbeTor.Core.Detailing;

namespace GalbeTor.Core.Persistence;

/// <summary>Bare width/height pair for one pillar profile.</summary>
public sealed record BeamSectionParameters
{
    public double WidthMm { get; init; }
    public double HeightMm { get; init; }
    public BeamSectionParameters(double WidthMm, double HeightMm) { this.WidthMm = WidthMm; this.HeightMm = HeightMm; }

    public void Deconstruct(out double WidthMm, out double HeightMm) { WidthMm = this.WidthMm; HeightMm = this.HeightMm; }

    /// <summary>Replaces the user-regulations default steel-cage rectangle with this profile's own dimensions.</summary>
    public StirrupShapeParameters SteelShape(StirrupShapeParameters template, double coverMm)
    {
        // Each side must exceed twice the cover, so the inner cage stays positive; for example,
        // 300 wide with 40 cover is valid, but 80 with 40 cover is not.
        if (!double.IsFinite(WidthMm) || !double.IsFinite(HeightMm) || WidthMm <= 0 || HeightMm <= 0
            || WidthMm > 1_000_000 || HeightMm > 1_000_000
            || !double.IsFinite(coverMm) || coverMm < 0 || coverMm > 500
            || WidthMm <= 2 * coverMm || HeightMm <= 2 * coverMm)
            throw new ArgumentException("Building profile geometry is invalid.");
        if (template.Shape == "beam-closed") throw new ArgumentException("Building profile regulations require a pillar steel shape.");
        // Circular and spirally coiled shapes need a square section, within 1e-6 mm, so that both
        // inner dimensions are equal.
        if (template.Shape is "Circular" or "SpirallyCoiledBar" && Math.Abs(WidthMm - HeightMm) > 1e-6)
            throw new ArgumentException("Circular pillar profiles require equal width and height.");
        // Cover is taken off both faces; a 300 by 500 section with 25 cover gives a 250 by 450
        // cage, and all other template fields are kept.
        return template with { WidthMm = WidthMm - 2 * coverMm, HeightMm = HeightMm - 2 * coverMm };
    }
}

public sealed record SavedRegulationProfile(string Id, ReinforcementRegulations Rules);

public sealed record RegulationProfileLibraryData(string? ActiveId, SavedRegulationProfile[] Profiles);
