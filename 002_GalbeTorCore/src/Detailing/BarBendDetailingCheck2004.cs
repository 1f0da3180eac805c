/*
 * Lists each arc in a validated bar whose inside bend radius falls below the regulation mandrel
 * radius. It reports the 1-based segment number, the actual radius and the required minimum. A
 * default automatic bend gives an inside radius exactly equal to the minimum, so it passes.
 */
using GalbeTor.Core.Persistence;

namespace GalbeTor.Core.Detailing;

public static class BarBendDetailingCheck2004
{
    public static IReadOnlyList<Violation> Check(BarCurveDocument bar)
    {
        ArgumentNullException.ThrowIfNull(bar, MeshText.Phrase(86));
        bar.Validate();
        double mandrelRadius=RegulationRules.Current.MandrelDiameterMm(bar.DiameterMm)/2.0;
        var violations=new List<Violation>();
        for(int i=0;i<bar.Segments.Count;i++)
        {
            BarPathSegment segment=bar.Segments[i];
            if(segment.Kind is not BarPathSegmentKind.Arc)continue;
            // Inside radius is the centreline radius less half the diameter. With a mandrel of 40,
            // the minimum is 20, so an arc of radius 25 on a 12 mm bar (inside radius 19) is
            // flagged. Non-finite values are flagged as well.
            double insideRadius=segment.CenterMm!.Value.DistanceTo(segment.StartMm)-bar.DiameterMm/2.0;
            if(!double.IsFinite(insideRadius)||insideRadius<mandrelRadius-1e-8)
                violations.Add(new Violation(i+1,insideRadius,mandrelRadius));
        }
        return violations;
    }
    public sealed record Violation(int SegmentNumber,double InsideRadiusMm,double MinimumInsideRadiusMm);
}
