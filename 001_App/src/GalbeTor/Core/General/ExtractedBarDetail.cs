using App.BeamOutlines;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;

namespace GalbeTor.Core.General;

/// <summary>The shape, cut length and side dimensions of a bar drawn as an extracted detail.</summary>
internal sealed record ExtractedBarDetail(BarCurveDocument Shape, double LengthMm, IReadOnlyList<BarBendingDimension> Dimensions)
{
    internal static ExtractedBarDetail Create(BarCurveDocument source, ExtractedBarOptions options) =>
        new(source, BarPathMeasurements.CenterlineLengthMm(source), BarBendingDimensions.Extract(source));
}
