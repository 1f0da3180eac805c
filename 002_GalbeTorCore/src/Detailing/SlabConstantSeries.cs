/*
 * Builds a slab rebar document from a bar template, laid out linearly between two points at no
 * more than 150 mm spacing. The source placement is validated first and the boundary is derived
 * from it, then the finished document is validated once both reinforcement directions are set.
 */
namespace GalbeTor.Core.Detailing;

public static class SlabConstantSeries
{
    public static SlabRebarDocument Create(Persistence.BarCurveDocument template,
        Geometry.Point2 start, Geometry.Point2 end, double drawingUnitMm)
    {
        var src = new SlabBarSourcePlacement
        {
            Template = template,
            PlacementMode = SlabBarSourcePlacementMode.Linear,
            VerticalBendPlane = false,
            Layout = new StirrupDistribution
            {
                StartMm = start,
                EndMm = end,
                MaximumSpacingMm = 150
            }
        };
        // The placement is checked before AxisFrame derives the document boundary from it.
        src.Validate();
        var result = new SlabRebarDocument
        {
            Version = 2,
            Name = "платное распределение",
            DrawingUnitMm = drawingUnitMm,
            ElementId = template.ElementId,
            SteelGrade = template.SteelGrade,
            SourcePlacement = src,
            Boundary = SlabBarSourcePlacement.AxisFrame(src)
        };
        // Only the first direction is enabled, and it takes its diameter from the template.
        result.Direction1 = new SlabRebarDirection { Enabled = true, DiameterMm = template.DiameterMm };
        result.Direction2 = new SlabRebarDirection { Enabled = false };
        // This runs after both directions are assigned, because the object initializer above
        // leaves them unset.
        result.Validate();
        return result;
    }
}
