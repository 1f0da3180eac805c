/*
 * Returns the preview polyline points for a bar shape named by a string, after checking the main
 * length and the diameter. A Straight bar with no end treatments is a two-point line along +X from
 * the origin. A Straight bar with treatments is delegated to BendHookPreviewGeometry. ES3, Top135
 * and IS3 are sampled from a curve document, and every other shape throws. CanCreateInCad is a
 * separate check and does not consult Create.
 */
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

public static class BarShapePreviewGeometry
{
    public static IReadOnlyList<Point2> Create(
        string shape,
        double segmentAMm,
        double segmentBMm,
        double offsetMm,
        double insideRadiusMm,
        double diameterMm,
        string startTreatment,
        string finishTreatment)
    {
        // NaN and infinity are rejected along with zero and negative values. The B length, offset
        // and radius are not checked here.
        if (!double.IsFinite(segmentAMm) || segmentAMm <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(segmentAMm));
        }
        if (!double.IsFinite(diameterMm) || diameterMm <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(diameterMm));
        }
        // This check runs before the switch, so the ES3/Top135/IS3 arm is only reached when both
        // treatments are "None".
        if (shape != "Straight" && (startTreatment != "None" || finishTreatment != "None"))
        {
            throw new NotSupportedException(
                "Straight-bar hook/anchorage handles are supported only for Straight bars in this slice.");
        }
        // The string comparisons are ordinal and case-sensitive, so "straight" falls through to
        // the throwing arm.
        return shape switch
        {
            "Straight" when startTreatment == "None" && finishTreatment == "None" =>
            [new Point2(0, 0), new Point2(segmentAMm, 0)],
            "Straight" => BendHookPreviewGeometry.CreateStraightWithEnds(
                segmentAMm,
                insideRadiusMm,
                diameterMm,
                startTreatment,
                finishTreatment),
            "ES3" or "Top135" or "IS3" => BarCurvePreviewSampler.Sample(BarCurveDocumentFactory.Create(
                "normal",
                diameterMm,
                BarShapeLibrary.DefaultBendType,
                1,
                shape,
                segmentAMm,
                segmentBMm,
                offsetMm,
                insideRadiusMm)),
            _ => throw new NotSupportedException(
                $"{shape} still needs a resolved parameter/segment definition; no approximate geometry is drawn.")
        };
    }

    /// <summary>
    /// This returns true only for the exact combination of Straight, no end treatments and BeamTop
    /// placement.
    /// </summary>
    public static bool CanCreateInCad(
        string shape,
        string startTreatment,
        string finishTreatment,
        string placement) =>
        shape == "Straight" &&
        startTreatment == "None" &&
        finishTreatment == "None" &&
        placement == "BeamTop";
}
