using System;
using System.Collections.Generic;
using System.Linq;

namespace GalbeTor.Core.Detailing;

/// <summary>Scale from the reinforced-concrete source plan to a schematic.</summary>
public sealed record DetailScalePlan
{
    /// <summary>The sheet scale requested by the structural plan.</summary>
    public int SheetScale { get; init; } = 100;

    /// <summary>The used detail denominator; only readable submultiples are allowed.</summary>
    public int DetailScale { get; init; } = 50;

    /// <summary>Readable denominators offered for schematic drawings.</summary>
    public static IReadOnlyList<int> Choices { get; } =
        Array.AsReadOnly(new[] { 1, 2, 5, 10, 20, 25, 50, 100, 200, 500, 1000 });

    /// <summary>
    /// The sheet denominator over the detail denominator: 1:100 sheet with 1:50 detail gives 2, so
    /// the detail is drawn twice as large.
    /// </summary>
    public double Factor => (double)SheetScale / DetailScale;
    /// <summary>Multiplier that converts drawing displacement back into true length.</summary>
    public double DimensionFactor => 1 / Factor;
    /// <summary>
    /// A null previous counts as factor 1. From factor 4 to factor 2 gives 0.5.
    /// </summary>
    public double RelativeFactorFrom(DetailScalePlan? previous)
    { Validate(); previous?.Validate(); return Factor / (previous?.Factor ?? 1); }
    public string Caption => "1:" + DetailScale;

    public void Validate()
    {
        // The sheet scale may be any integer from 1 to 1000, but the detail scale must be one of
        // Choices.
        if (SheetScale is < 1 or > 1000 || !Choices.Contains(DetailScale))
            throw new ArgumentException("A escala do esquema de detalhamento não é válida.");
    }

    /// <summary>Projects a point from the selected plan base around an authored source pivot.</summary>
    public GalbeTor.Geometry.Point2 Project(GalbeTor.Geometry.Point2 point, GalbeTor.Geometry.Point2 sourceBase)
    {
        Validate();
        if (new[] { point.X, point.Y, sourceBase.X, sourceBase.Y }.Any(v => !double.IsFinite(v)))
            throw new ArgumentException("Os pontos de detalhamento devem ser finitos.");
        // The result is relative to sourceBase and is not shifted back onto it.
        return new((point.X - sourceBase.X) * Factor, (point.Y - sourceBase.Y) * Factor);
    }

    /// <summary>Converts a length measured on the printed detail into its true length.</summary>
    public double TrueLength(double displayedLength)
    {
        Validate();
        if (!double.IsFinite(displayedLength) || displayedLength < 0)
            throw new ArgumentOutOfRangeException(nameof(displayedLength));
        // Inverse of Factor: 10 mm shown at factor 2 is 5 mm of true length.
        return displayedLength * DimensionFactor;
    }
}

/// <summary>A detail scale with a pivot authored on the source element.</summary>
public sealed record DetailScalePlacement(DetailScalePlan Plan, GalbeTor.Geometry.Point2 Pivot)
{
    public void Validate()
    {
        // Plan is null-checked here because Plan.Validate would otherwise be called on null.
        if (Plan is null || !double.IsFinite(Pivot.X) || !double.IsFinite(Pivot.Y))
            throw new ArgumentException("Pivô e escala do detalhamento devem ser válidos.");
        Plan.Validate();
    }
    public GalbeTor.Geometry.Point2 Project(GalbeTor.Geometry.Point2 source)
    { Validate(); var p = Plan.Project(source, Pivot); return new(p.X + Pivot.X, p.Y + Pivot.Y); }
    public GalbeTor.Geometry.Point2 SourceOffset(GalbeTor.Geometry.Point2 displayedOffset)
    { Validate();
      if (!double.IsFinite(displayedOffset.X) || !double.IsFinite(displayedOffset.Y))
          throw new ArgumentException("O deslocamento de candidatos não é válido.");
      // An offset has no origin, so it is only unscaled and the pivot is not subtracted.
      return new(displayedOffset.X / Plan.Factor, displayedOffset.Y / Plan.Factor); }
}
