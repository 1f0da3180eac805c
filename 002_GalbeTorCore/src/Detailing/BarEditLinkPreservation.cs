/*
 * Copies an edited bar onto the identity and distribution links of the bar it replaces, then
 * validates the result.
 */
using GalbeTor.Core.Persistence;
namespace GalbeTor.Core.Detailing;
/// <summary>Preserves generated-rebar identity across an ordinary property edit.</summary>
public static class BarEditLinkPreservation
{
    public static BarCurveDocument Apply(BarCurveDocument original, BarCurveDocument edited)
    {
        // A bar tied to a distribution or a slab area may not change its reinforcement role.
        if ((original.Distribution is not null || original.BarDistribution is not null || original.SlabRebarAreaId is not null) && original.ReinforcementRole != edited.ReinforcementRole)
            throw new ArgumentException(GalbeTor.Core.GalbeTorText.Get("bar.edit.free.member"));
        // Quantity follows the station count of the kept distribution and falls back to the edited
        // value only for a free bar.
        var result = edited with { EntityId = original.EntityId, SchemaVersion = original.SchemaVersion, ShapeRecipeId = edited.ShapeRecipeId ?? original.ShapeRecipeId,
            Distribution = original.Distribution, BarDistribution = original.BarDistribution, SlabRebarAreaId = original.SlabRebarAreaId, Quantity = original.Distribution?.StationsMm().Count ?? original.BarDistribution?.StationsMm().Count ?? edited.Quantity
        };
        result.Validate();
        return result;
    }
}
