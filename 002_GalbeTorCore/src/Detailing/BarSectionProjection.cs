/*
 * Builds a section record from a validated main-reinforcement bar and rejects bars with any other
 * role. RadiusDrawingUnits halves the diameter in drawing units, so 16 mm at a 1 mm unit gives 8.
 */
using GalbeTor.Core.Persistence;

namespace GalbeTor.Core.Detailing;

/// <summary>Drawing-unit rule for a main-steel rebar section.</summary>
public sealed record BarSectionProjection(string SourceEntityId, string Mark, double DiameterMm, double DrawingUnitMm)
{
    public double RadiusDrawingUnits => DiameterMm / (2.0 * DrawingUnitMm);

    public static BarSectionProjection FromBar(BarCurveDocument source)
    {
        source.Validate();
        if (source.ReinforcementRole != BarCurveDocument.ReinforcementRoleMain)
            throw new ArgumentException(DetailingText.ProjectionRole);
        return new BarSectionProjection(source.EntityId, source.Mark, source.DiameterMm, source.DrawingUnitMm);
    }
}
