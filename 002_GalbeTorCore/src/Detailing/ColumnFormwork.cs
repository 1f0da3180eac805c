/*
 * Describes a column's formwork as an immutable record. Its defaults give a 300 × 400 mm
 * rectangular column, 3.2 m high with 30 mm cover, and it derives the top level and the projected
 * X extent. Validate enforces the shape rules and ranges; constructing the record checks nothing.
 */
namespace GalbeTor.Core.Detailing;

public sealed record ColumnFormwork
{
    /// <summary>
    /// Alias for the circular shape constant.
    /// </summary>
    public const string Round = ColumnFormworkShapes.Circular;
    public string? ElementId { get; init; }
    public string Mark { get; init; } = "C1";
    public string Shape { get; init; } = ColumnFormworkShapes.Rectangular;
    public double WidthMm { get; init; } = 300;
    public double DepthMm { get; init; } = 400;
    public double HeightMm { get; init; } = 3200;
    public double BaseLevelMm { get; init; }
    public double NominalCoverMm { get; init; } = 30;
    public double RotationDegrees { get; init; }
    public double TopLevelMm => BaseLevelMm + HeightMm;
    /// <summary>
    /// X extent of the rotated section, |cos θ|·width + |sin θ|·depth; circles use the width
    /// unrotated. Example: 300 × 400 gives 400 at 90° and about 495 at 45°.
    /// </summary>
    public double ProjectedWidthMm => Shape == ColumnFormworkShapes.Circular
        ? WidthMm
        : Math.Abs(Math.Cos(RotationDegrees * Math.PI / 180)) * WidthMm
            + Math.Abs(Math.Sin(RotationDegrees * Math.PI / 180)) * DepthMm;

    public void Validate()
    {
        // A null id passes, but any id that is supplied must parse as a GUID.
        if (ElementId is not null && !Guid.TryParse(ElementId, out _))
            throw new ArgumentException("Column ElementId must be a valid name GUID, when supplied.");
        if (string.IsNullOrWhiteSpace(Mark) || Mark.Length > 100)
            throw new ArgumentException("Column mark must be 1-100 visible characters.");
        if (Shape is not (ColumnFormworkShapes.Rectangular or ColumnFormworkShapes.Square or ColumnFormworkShapes.Circular))
            throw new ArgumentException("Column formwork shape is unsupported.");
        // Finiteness is checked first, so the range comparisons below never see NaN or infinity.
        foreach (var value in new[] { WidthMm, DepthMm, HeightMm, BaseLevelMm, NominalCoverMm, RotationDegrees })
            if (!double.IsFinite(value)) throw new ArgumentException("Column geometry values must be finite.");
        if (WidthMm is < 100 or > 10000 || DepthMm is < 100 or > 10000 || HeightMm is < 100 or > 100000)
            throw new ArgumentException("Column geometry must be between 0.1 m and 10.0 m in X/Y, and 0.1–100.0 m high.");
        // Twice the cover must be less than the smaller dimension. Example: a width of 300 allows
        // cover up to just under 150.
        if (NominalCoverMm < 0 || NominalCoverMm * 2 >= Math.Min(WidthMm, DepthMm))
            throw new ArgumentException("Column nominal cover must leave a positive core on both shape axes.");
        if (Shape == ColumnFormworkShapes.Square && Math.Abs(WidthMm - DepthMm) > 1e-6)
            throw new ArgumentException("A square column must have equal X and Y dimensions.");
        if (Shape == ColumnFormworkShapes.Circular && Math.Abs(WidthMm - DepthMm) > 1e-6)
            throw new ArgumentException("A circular column must have equal diameter in X and Y.");
        // Only the top level is bounded; the base level is limited through it together with the
        // height range.
        if (TopLevelMm is < -10000000 or > 10000000)
            throw new ArgumentException("Column top level is outside the supported ±10 km structural range.");
    }
}
