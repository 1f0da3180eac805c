/*
 * Decides whether an arc in a bar path is a bend the model inserted between two straight legs
 * rather than a drawn arc.
 */
using GalbeTor.Core.Persistence;

namespace GalbeTor.Core.Detailing;
public static class BarPreviewBends {
	/// <summary>Identifies bends generated automatically in the model, as opposed to drawn arcs.</summary>
	public static bool IsAutomatic(IReadOnlyList<BarPathSegment> body, int index, BarCurveDocument source) {
		var arc = body[index];
		if (arc.Kind != GalbeTorStrings.ArcKind) return false;
		if (arc.IsAutomaticBend) return true;
		// Only a bar without a recipe id falls back to matching its description against recipe
		// names.
		var recipe = BarShapeLibrary.Defaults.FirstOrDefault(r => r.Id == source.ShapeRecipeId) ?? (source.ShapeRecipeId is null ? BarShapeLibrary.Defaults.FirstOrDefault(r => r.Name == source.Description) : null);
		// The end-index checks come first, so the neighbour lookups stay in range.
		if (recipe is null || recipe.Kind == GalbeTorStrings.ArcKind || recipe.Kind == GalbeTorStrings.CurvedRecipeKind || index == 0 || index == body.Count - 1
			|| body[index - 1].Kind != GalbeTorStrings.LineKind || body[index + 1].Kind != GalbeTorStrings.LineKind) return false;
		var radius = arc.CenterMm!.Value.DistanceTo(arc.StartMm);
		// The expected bend radius is the mandrel radius plus half the bar diameter.
		var expected = (Ec2BendDetailingRules2004.RecommendedMinimumMandrelDiameterMm(source.DiameterMm) + source.DiameterMm) / 2;
		if (Math.Abs(radius - expected) > 1e-5 || body[index - 1].EndMm.DistanceTo(arc.StartMm) >= 1e-5 || body[index + 1].StartMm.DistanceTo(arc.EndMm) >= 1e-5) return false;
		return Tangent(body[index - 1].StartMm, arc.StartMm) && Tangent(body[index + 1].EndMm, arc.EndMm);
		bool Tangent(GalbeTor.Geometry.Point2 far, GalbeTor.Geometry.Point2 joint) {
			var c = arc.CenterMm!.Value;
			var x = joint.X - far.X;
			var y = joint.Y - far.Y;
			// The leg must be perpendicular to the radius at the joint, with a tolerance scaled by
			// leg length times radius.
			return Math.Abs(x * (joint.X - c.X) + y * (joint.Y - c.Y)) <= 1e-6 * Math.Max(1, Math.Sqrt(x * x + y * y) * radius);
		}
	}
}
