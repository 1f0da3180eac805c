/*
 * Replaces the corners between consecutive straight bar segments with tangent arcs whose
 * centreline radius is the regulation minimum or a larger supplied value. Apply first strips any
 * existing automatic arcs with Unround, which restores sharp corners. It then trims each pair of
 * straights back from its corner and inserts the arc between them. Finally it rejects any straight
 * that the trims have used up or reversed.
 */
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

public static class BarAutomaticBends
{
    public static IReadOnlyList<BarPathSegment> Apply(IReadOnlyList<BarPathSegment> path, double diameterMm, double? centrelineRadiusMm = null)
    {
        // Half of mandrel diameter plus bar diameter is the centreline radius, so the inside face
        // sits exactly at the mandrel radius; mandrel 40 and diameter 12 give 26.
        double radius=(RegulationRules.Current.MandrelDiameterMm(diameterMm)+diameterMm)/2.0;
        if(centrelineRadiusMm is { } supplied)
        {
            // A supplied radius may only enlarge the bend, with a 1e-6 tolerance, and is capped at
            // 100000.
            if(!double.IsFinite(supplied)||supplied<radius-1e-6||supplied>100000)
                throw new ArgumentException(MeshText.Phrase(596));
            radius=supplied;
        }
        foreach(BarPathSegment segment in path)segment.Validate();
        if(path.Zip(path.Skip(1)).Any(pair=>pair.First.EndMm.DistanceTo(pair.Second.StartMm)>1e-5))
            throw new ArgumentException(MeshText.Phrase(595));
        // The path is returned unchanged only if no two adjacent straights turn and every
        // automatic arc already has this radius; otherwise the bends are rebuilt.
        if(!path.Zip(path.Skip(1)).Any(pair=>pair.First.Kind==BarPathSegmentKind.Straight
            &&pair.Second.Kind==BarPathSegmentKind.Straight
            &&double.Abs(double.Atan2((pair.First.EndMm.X-pair.First.StartMm.X)*(pair.Second.EndMm.Y-pair.Second.StartMm.Y)-(pair.First.EndMm.Y-pair.First.StartMm.Y)*(pair.Second.EndMm.X-pair.Second.StartMm.X),(pair.First.EndMm.X-pair.First.StartMm.X)*(pair.Second.EndMm.X-pair.Second.StartMm.X)+(pair.First.EndMm.Y-pair.First.StartMm.Y)*(pair.Second.EndMm.Y-pair.Second.StartMm.Y)))>1e-8)&&
            path.Where(s=>s.IsAutomaticBend&&s.Kind==BarPathSegmentKind.Arc).All(s=>double.Abs(s.CenterMm!.Value.DistanceTo(s.StartMm)-radius)<1e-8))return path;
        List<BarPathSegment> result=Unround(path).ToList();
        BarPathSegment[] trimmed=result.ToArray();var inserted=new Dictionary<int,BarPathSegment>();
        // Each straight can be trimmed twice, at its end by pair (i-1, i) and at its start by pair
        // (i, i+1), so trims are written into the trimmed copy.
        for(int i=1;i<result.Count;i++)
        {
            BarPathSegment first=result[i-1],second=result[i];
            first.Validate();second.Validate();
            if(first.EndMm.DistanceTo(second.StartMm)>1e-5)throw new ArgumentException(MeshText.Phrase(595));
            if(first.Kind!=BarPathSegmentKind.Straight||second.Kind!=BarPathSegmentKind.Straight)continue;
            double firstLength=first.StartMm.DistanceTo(first.EndMm),secondLength=second.StartMm.DistanceTo(second.EndMm);
            double firstX=(first.EndMm.X-first.StartMm.X)/firstLength,firstY=(first.EndMm.Y-first.StartMm.Y)/firstLength;
            double secondX=(second.EndMm.X-second.StartMm.X)/secondLength,secondY=(second.EndMm.Y-second.StartMm.Y)/secondLength;
            // Signed turn angle from cross and dot of the unit directions: positive is
            // counter-clockwise, and near-zero means collinear with nothing to insert.
            double signed=double.Atan2(firstX*secondY-firstY*secondX,firstX*secondX+firstY*secondY);
            if(double.Abs(signed)<1e-8)continue;
            // A turn of almost 180 degrees would need an unbounded trim, since tan approaches
            // infinity.
            if(double.Abs(signed)>Math.PI-1e-6)throw new ArgumentException(MeshText.Phrase(597));
            // The tangent points lie radius·tan(θ/2) from the corner; a 90° turn with radius 26
            // trims 26 mm from each straight.
            double trim=radius*double.Tan(double.Abs(signed)*0.5);
            double sign=signed>0?1:-1;
            Point2 apex=first.EndMm,start=new(apex.X-firstX*trim,apex.Y-firstY*trim),end=new(apex.X+secondX*trim,apex.Y+secondY*trim);
            trimmed[i-1]=trimmed[i-1] with { EndMm=start };trimmed[i]=trimmed[i] with { StartMm=end };
            // The centre is offset from the first tangent point along the left normal (-y, x) for
            // a left turn and the right normal for a right turn. The key i places the arc before
            // segment i.
            inserted[i]=new BarPathSegment{Kind=BarPathSegmentKind.Arc,IsAutomaticBend=true,StartMm=start,EndMm=end,CenterMm=new(start.X-firstY*radius*sign,start.Y+firstX*radius*sign),CounterClockwise=signed>0};
        }
        var validated=new List<BarPathSegment>();
        for(int i=0;i<trimmed.Length;i++)
        {
            // A non-positive projection of the trimmed straight onto its original direction means
            // the trims met or crossed, so the bar is too short for this bend radius.
            if(result[i].Kind==BarPathSegmentKind.Straight&&
                (trimmed[i].EndMm.X-trimmed[i].StartMm.X)*(result[i].EndMm.X-result[i].StartMm.X)+(trimmed[i].EndMm.Y-trimmed[i].StartMm.Y)*(result[i].EndMm.Y-result[i].StartMm.Y)<=1e-3*result[i].StartMm.DistanceTo(result[i].EndMm))
                throw new ArgumentException(MeshText.Phrase(598)+(i+1)+MeshText.Phrase(599)+diameterMm.ToString(MeshText.Narrow)+MeshText.Phrase(600));
            if(inserted.TryGetValue(i,out BarPathSegment? bend))validated.Add(bend);
            trimmed[i].Validate();validated.Add(trimmed[i]);
        }
        return validated;
    }
    public static IReadOnlyList<BarPathSegment> Unround(IReadOnlyList<BarPathSegment> path)
    {
        List<BarPathSegment> result=path.ToList();
        // Walking backwards lets RemoveAt(i) run without shifting the indices that are still to be
        // visited. Arcs at the first or last position have no straight on both sides and are left
        // as they are.
        for(int i=result.Count-2;i>=1;i--)
        {
            if(!(result[i].IsAutomaticBend&&result[i].Kind==BarPathSegmentKind.Arc&&
                result[i-1].Kind==BarPathSegmentKind.Straight&&result[i+1].Kind==BarPathSegmentKind.Straight))continue;
            BarPathSegment first=result[i-1],second=result[i+1];
            double firstX=first.EndMm.X-first.StartMm.X,firstY=first.EndMm.Y-first.StartMm.Y,secondX=second.EndMm.X-second.StartMm.X,secondY=second.EndMm.Y-second.StartMm.Y;
            double determinant=firstX*secondY-firstY*secondX;
            if(double.Abs(determinant)<1e-12)throw new ArgumentException(MeshText.Phrase(601));
            // Solves first.Start + t·firstDir = a point on the second line by Cramer's rule, which
            // gives the original sharp corner.
            double parameter=((second.StartMm.X-first.StartMm.X)*secondY-(second.StartMm.Y-first.StartMm.Y)*secondX)/determinant;
            Point2 corner=new(first.StartMm.X+parameter*firstX,first.StartMm.Y+parameter*firstY);
            result[i-1]=first with { EndMm=corner };result[i+1]=second with { StartMm=corner };result.RemoveAt(i);
        }
        return result;
    }
}
