/*
 * Holds a bar shape as a kind, four lengths, an angle, an inside radius and optional end hooks,
 * with a segment path only for the custom kind. Validate applies its rules in order and throws on
 * the first one broken. The kind must appear in BarShapeLibrary.Kinds.
 */
using System.Text.Json.Serialization;
using GalbeTor.Core.Persistence;

namespace GalbeTor.Core.Detailing;

/// <summary>Validated user-specialisable curve recipe. Formula limits are millimetres and angles are degrees.</summary>
public sealed record BarShapeRecipe
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Kind { get; init; } = DetailingText.ShapeLine;
    public double A { get; init; } = 1000.0;
    public double B { get; init; } = 400.0;
    public double C { get; init; } = 400.0;
    public double D { get; init; } = 400.0;
    public double AngleDegrees { get; init; } = 45.0;
    public double InsideRadiusMm { get; init; }
    public int StartHookDegrees { get; init; }
    public int FinishHookDegrees { get; init; }
    public bool MirrorStartHook { get; init; }
    public bool MirrorFinishHook { get; init; }
    public IReadOnlyList<BarPathSegment>? CustomPath { get; init; }

    public void Validate()
    {
        // A to D must each lie in (0, 100000] mm, the angle strictly between 0 and 360 degrees,
        // and the radius within [0, 10000] mm. Id and name must be non-blank and at most 128 and
        // 100 characters long.
        if (string.IsNullOrWhiteSpace(Id) || Id.Length > 128 || string.IsNullOrWhiteSpace(Name) || Name.Length > 100 || (new[] { A, B, C, D }.Any(v => !double.IsFinite(v) || v <= 0 || v > 100_000) || !double.IsFinite(AngleDegrees) || AngleDegrees <= 0 || AngleDegrees >= 360 || !double.IsFinite(InsideRadiusMm) || InsideRadiusMm < 0 || InsideRadiusMm > 10_000))
            throw new ArgumentException(DetailingText.ShapeParameters);
        if (StartHookDegrees is not (0 or 90 or 135 or 180) || FinishHookDegrees is not (0 or 90 or 135 or 180)) throw new ArgumentException(DetailingText.ShapeHooks);
        if (Kind == DetailingText.ShapeCustom && (StartHookDegrees != 0 || FinishHookDegrees != 0)) throw new ArgumentException(DetailingText.ShapeHooksLine);
        if (!BarShapeLibrary.Kinds.Contains(Kind)) throw new ArgumentException(DetailingText.ShapeKind);
        if (Kind == DetailingText.ShapeCustom && (CustomPath is null || CustomPath.Count is < 1 or > 1000)) throw new ArgumentException(DetailingText.ShapeCustomPath);
        // Each segment validates itself and must start within 1e-6 mm of the previous segment's
        // end, so the path forms one unbroken chain.
        if (Kind == DetailingText.ShapeCustom) for (int i = 0; i < CustomPath!.Count; i++) { CustomPath[i].Validate(); if (i > 0 && CustomPath[i - 1].EndMm.DistanceTo(CustomPath[i].StartMm) > 1e-6) throw new ArgumentException(DetailingText.ShapeCustomContinuity); }
        // Other kinds must leave CustomPath null; an empty list still counts as set.
        if (Kind != DetailingText.ShapeCustom && CustomPath is not null) throw new ArgumentException(DetailingText.ShapeCustomScope);
    }
}
