/*
 * Relabels bar marks in a list of retained bar documents and returns a new list rather than
 * editing the input. Each entry point validates the proposed mark and checks marks
 * case-insensitively through Eq. Every rule throws ArgumentException before any bar is changed, so
 * a refused request returns nothing partial. Manage picks create, split, merge or swap from an
 * action string, while Apply is a plain rename.
 */
using GalbeTor.Core.Persistence;

namespace GalbeTor.Core.Detailing;
/// <summary>Fail-closed retained-drawing support for explicit bar position reassignment.</summary>
public static class BarPositionChange {
	/// <summary>
	/// Returns the trimmed mark, so "  B12 " becomes "B12". A mark that is empty after trimming,
	/// longer than 100 characters or holding control characters throws.
	/// </summary>
	public static string Validate(string value) {
		var location = value.Trim();
		if (location.Length < 1 || location.Length > 100 || location.Any(char.IsControl)) throw new ArgumentException(GalbeTorStrings.BarPositionRequired);
		return location;
	}
	public static bool Compatible(BarCurveDocument first, BarCurveDocument second) {
		// Each bar is scheduled on its own, and both sides must yield exactly one entry, so a bar
		// giving no row or several rows never matches. Hooks are compared on top of the schedule
		// check.
		var schedule = BarBendingSchedule.Build([first]);
		var other = BarBendingSchedule.Build([second]);
		return schedule.Count == 1
			&& other.Count == 1
			&& ReinforcementDetailing.Compatible(schedule[0], other[0])
			&& first.StartHookDegrees == second.StartHookDegrees
			&& first.FinishHookDegrees == second.FinishHookDegrees
			&& first.StartHookTailMm == second.StartHookTailMm
			&& first.FinishHookTailMm == second.FinishHookTailMm;
	}
	/// <summary>Changes explicit retained bars atomically to another mark.</summary>
	/// <remarks>Source exclusions apply only to the removed current label; a preexisting proposed label remains a conflict.</remarks>
	public static IReadOnlyList<BarCurveDocument> Manage(IReadOnlyList<BarCurveDocument> bars, string current, string proposed, string action, IReadOnlySet<string>? sourceIds = null) {
		var next = Validate(proposed);
		// When sourceIds is null, this takes every bar with the current mark.
		var retained = bars.Where(b => Eq(b.Mark, current) && (sourceIds is null || sourceIds.Contains(b.EntityId))).ToArray();
		var target = bars.Where(b => Eq(b.Mark, next)).ToArray();
		if (retained.Length == 0) throw new ArgumentException(GalbeTorStrings.SelectedBarPositionNotRetained);
		if (action == GalbeTorStrings.BarPositionCreateAndAssign) {
			// Only a different mark counts as a clash, so a case-only change such as a1 to A1
			// passes. Every bar with the current mark is relabelled, whatever sourceIds holds.
			if (bars.Any(b => Eq(b.Mark, next) && !Eq(b.Mark, current))) throw new ArgumentException(GalbeTorStrings.BarPositionAlreadyExists);
			return [.. bars.Select(b => Eq(b.Mark, current) ? b with { Mark = next } : b)];
		}
		if (Eq(current, next)) throw new ArgumentException(GalbeTorStrings.TargetBarPositionUnchanged);
		if (action == GalbeTorStrings.SplitIntoNewBarPosition && target.Length > 0) throw new ArgumentException(GalbeTorStrings.BarPositionAlreadyExists);
		if (action != GalbeTorStrings.SplitIntoNewBarPosition && target.Length == 0) throw new ArgumentException(GalbeTorStrings.MergeTargetMustExist);
		if (action == GalbeTorStrings.MergeIntoExistingBarPosition) {
			// target[0] is the reference profile, and every selected and existing target bar must
			// match it.
			if (retained.Concat(target).Any(b => !Compatible(target[0], b))) throw new ArgumentException(GalbeTorStrings.MergeCannotCombineProfiles);
			// A selected bar moves only if its bar set mark and description also equal the first
			// target bar's. Any other bar keeps the current mark.
			return [.. bars.Select(b => Eq(b.Mark, current) && (sourceIds is null || sourceIds.Contains(b.EntityId)) && Eq(b.BarSetMark, target[0].BarSetMark) && Eq(b.Description, target[0].Description) ? b with { Mark = next } : b)];
		}
		// A split is refused if sourceIds leaves any current bar unselected. When it passes, all
		// current bars move.
		if (action == GalbeTorStrings.SplitIntoNewBarPosition && bars.Any(b => Eq(b.Mark, current) && !(sourceIds is null || sourceIds.Contains(b.EntityId)))) throw new ArgumentException(GalbeTorStrings.SplitSetMustBeSeparate);
		if (action == GalbeTorStrings.SplitIntoNewBarPosition) return [.. bars.Select(b => Eq(b.Mark, current) ? b with { Mark = next } : b)];
		if (action != GalbeTorStrings.SwapBarPositions) throw new ArgumentException(GalbeTorStrings.UnsupportedBarPositionAction);
		if (target.Any(b => !Compatible(target[0], b))) throw new ArgumentException(GalbeTorStrings.CannotSwapDifferentShapes);
		if (retained.Concat(target).Any(b => b.ReinforcementRole != GalbeTorStrings.SketchRole || b.StirrupShape is not null || b.Distribution is not null || b.BarDistribution?.Taper is not null || b.SlabRebarAreaId is not null || b.SectionReference is not null)) throw new ArgumentException(GalbeTorStrings.OnlySketchBarPositionsMayBeSwapped);
		// Every bar in the result is validated, so an invalid swap throws instead of being
		// returned.
		BarCurveDocument[] changed = bars.Select(b => Eq(b.Mark, current) && (sourceIds is null || sourceIds.Contains(b.EntityId)) ? AdoptShape(b, target[0], next) : b).ToArray();
		foreach (var b in changed) b.Validate();
		return changed;
	}
	/// <summary>Gives a bar the mark, profile and hooks of another bar, keeping its own start point and first-segment direction.</summary>
	private static BarCurveDocument AdoptShape(BarCurveDocument bar, BarCurveDocument shape, string mark) {
		var from = shape.Segments[0];
		var to = bar.Segments[0];
		// This is the rotation taking the shape's first segment onto the bar's, so a shape along
		// +X and a bar along +Y give pi/2.
		var angle = Math.Atan2(to.EndMm.Y - to.StartMm.Y, to.EndMm.X - to.StartMm.X) - Math.Atan2(from.EndMm.Y - from.StartMm.Y, from.EndMm.X - from.StartMm.X);
		var cos = Math.Cos(angle);
		var sin = Math.Sin(angle);
		return bar with {
			Mark = mark,
			DiameterMm = shape.DiameterMm,
			SteelGrade = shape.SteelGrade,
			ShapeRecipeId = shape.ShapeRecipeId,
			StandardProfileId = shape.StandardProfileId,
			StartHookDegrees = shape.StartHookDegrees,
			FinishHookDegrees = shape.FinishHookDegrees,
			StartHookTailMm = shape.StartHookTailMm,
			FinishHookTailMm = shape.FinishHookTailMm,
			HookDetailingRole = shape.HookDetailingRole,
			Segments = shape.Segments.Select(s => s with { StartMm = Map(s.StartMm), EndMm = Map(s.EndMm), CenterMm = s.CenterMm is { } c ? Map(c) : null }).ToArray()
		};
		// Takes a point relative to the shape start, rotates it and places it at the bar start.
		// With angle pi/2 and starts (0,0) and (10,10), the point (100,0) maps to (10,110).
		GalbeTor.Geometry.Point2 Map(GalbeTor.Geometry.Point2 p) => new(
			to.StartMm.X + (p.X - from.StartMm.X) * cos - (p.Y - from.StartMm.Y) * sin,
			to.StartMm.Y + (p.X - from.StartMm.X) * sin + (p.Y - from.StartMm.Y) * cos);
	}
	/// <summary>Applies explicit reassignment of a bar position to a new, unused mark.</summary>
	public static IReadOnlyList<BarCurveDocument> Apply(IReadOnlyList<BarCurveDocument> bars, string current, string proposed) {
		var next = Validate(proposed);
		// Each renamed bar is validated.
		if (!bars.Any(b => Eq(b.Mark, current))) throw new ArgumentException(GalbeTorStrings.SelectedBarPositionUnknown);
		if (bars.Any(b => Eq(b.Mark, next) && !Eq(b.Mark, current))) throw new ArgumentException(GalbeTorStrings.BarPositionAlreadyExists + next + GalbeTorStrings.ChooseCreateOrSwapAction);
		return [.. bars.Select(bar => {
			if (!Eq(bar.Mark, current)) return bar;
			var changed = bar with { Mark = next };
			changed.Validate();
			return changed;
		})];
	}
	internal static bool Eq(string first, string second) => string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
}
