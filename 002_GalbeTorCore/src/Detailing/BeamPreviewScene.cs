/*
 * Builds a wireframe preview of a reinforced beam and positions the labels for its cross-section
 * drawing. Build gathers the longitudinal bars, using the stock-cut parts when cut optimisation
 * succeeds, adds stirrup links thinned to a cap, and adds the concrete ends and edges. Camera
 * turns a named view into a yaw and pitch, and Rotate applies them to scene points. Create stacks
 * one leader knee per bar slot to the right of the outline, then places the stirrup, dimension and
 * title anchors beside and below it.
 */
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

public enum BeamViewDirection { Front, Back, Top, Bottom, Left, Right, Isometric }
public sealed record BeamPreviewScene(IReadOnlyList<BeamScenePath> Steel, IReadOnlyList<IReadOnlyList<BeamScenePoint>> Concrete, int TotalLinks, int ShownLinks, string Note) {
    public static BeamPreviewScene Build(BeamDetailingPlan beam, int maximumLinks = 1600) {
        if (maximumLinks < 1) throw new ArgumentOutOfRangeException(nameof(maximumLinks));
        beam.Validate();
        // If stock optimisation rejects the beam, the preview still renders from the uncut sources
        // and records why in Note.
        BeamStockResult? stock=null; var note=string.Empty; try { stock=BeamStockDetailing.Build(beam,1d); } catch (ArgumentException) { note+="Stock cuts could not be optimised; true positions are shown."; }
        // Fallback parts use each source's own slot as parent and span lanes 0 to Quantity minus
        // one, so every bar appears once.
        var parts=stock?.Parts ?? beam.BuildSources(1d).Select(s=>new BeamStockPart(s,s.Slot,0,s.Document.Quantity,-1)).ToArray();
        var steel=new List<BeamScenePath>(); foreach (var part in parts.Where(p=>p.Source.Document.ReinforcementRole==ReinforcementRoles.LongitudinalBar)) {
            // Scene points are ordered along the beam, across the section, then vertical, so each
            // lane reuses one sampled curve with its own lateral offset.
            var row=beam.Bars.First(b=>b.Id==part.ParentSlot); var curve=BarCurvePreviewSampler.Sample(part.Source.Document,16); for (int lane=part.FirstLane;lane<part.FirstLane+part.LaneCount;lane++) steel.Add(new(row.Id,part.Source.Document.Mark,row.DiameterMm,false,curve.Select(p=>new BeamScenePoint(p.X,beam.BarX(row,lane),p.Y)).ToArray()));
        }
        // Links are thinned evenly by index: 4000 links with a cap of 1600 give an interval of
        // ceil(2.5) = 3, so 1334 are shown; zero links give an interval of 1.
        var stirrups=beam.BuildSources(1d).Where(s=>s.Document.ReinforcementRole==ReinforcementRoles.Stirrup).ToArray(); int total=stirrups.Sum(s=>s.StationsMm.Count), shown=0,index=0,interval=Math.Max(1,(int)Math.Ceiling(total/(double)maximumLinks));
        foreach(var bar in stirrups){var local=BarCurvePreviewSampler.Sample(bar.Document,12);foreach(var x in bar.StationsMm){if(index++%interval!=0)continue;steel.Add(new(bar.Slot,bar.Document.Mark,bar.Document.DiameterMm,true,local.Select(p=>new BeamScenePoint(x,p.X,p.Y)).ToArray()));shown++;}}
        // Repeating the first vertex closes the outline drawn at both beam ends.
        var outline=beam.SectionOutline(); var concrete=new List<IReadOnlyList<BeamScenePoint>>{outline.Append(outline[0]).Select(p=>new BeamScenePoint(0,p.X,p.Y)).ToArray(),outline.Append(outline[0]).Select(p=>new BeamScenePoint(beam.LengthMm,p.X,p.Y)).ToArray()};
        // Each outline vertex also gets one straight edge running the full beam length.
        foreach(var p in outline)concrete.Add(new[]{new BeamScenePoint(0,p.X,p.Y),new BeamScenePoint(beam.LengthMm,p.X,p.Y)});
        return new BeamPreviewScene(steel,concrete,total,shown,note);
    }
    public static (double Yaw,double Pitch) Camera(BeamViewDirection direction)=>direction switch{BeamViewDirection.Front=>(0,0),BeamViewDirection.Back=>(Math.PI,0),BeamViewDirection.Top=>(0,-Math.PI/2),BeamViewDirection.Bottom=>(0,Math.PI/2),BeamViewDirection.Left=>(Math.PI/2,0),BeamViewDirection.Right=>(-Math.PI/2,0),BeamViewDirection.Isometric=>(-.42,.38),_=>throw new ArgumentOutOfRangeException(nameof(direction))};
    /// <summary>
    /// Yaw turns the plan coordinates, then pitch mixes depth with height; at zero pitch, screen Y
    /// is minus the height.
    /// </summary>
    public static BeamScenePoint Rotate(BeamScenePoint point,double yaw,double pitch){var x=Math.Cos(yaw)*point.X-Math.Sin(yaw)*point.Y;var depth=Math.Sin(yaw)*point.X+Math.Cos(yaw)*point.Y;return new BeamScenePoint(x,Math.Sin(pitch)*depth-Math.Cos(pitch)*point.Z,Math.Cos(pitch)*depth+Math.Sin(pitch)*point.Z);}
}
public sealed record BeamSectionAnnotationRow(string Slot,Point2 Knee,IReadOnlyList<Point2> Centres);
public sealed record BeamSectionAnnotationLayout(IReadOnlyList<BeamSectionAnnotationRow> Rows,Point2 StirrupKnee,Point2 WidthDimension,Point2 HeightDimension,Point2 Title){
    public static BeamSectionAnnotationLayout Create(IReadOnlyList<Point2> outline,double heightMm,IEnumerable<BeamSectionPoint> points,double markTextMm,double dimensionTextMm){
        if(outline.Count<3||!double.IsFinite(heightMm)||heightMm<=0||!double.IsFinite(markTextMm)||markTextMm<=0||!double.IsFinite(dimensionTextMm)||dimensionTextMm<=0)throw new ArgumentException("Annotation geometry and text metrics must be finite and positive.");
        // Knees sit two text heights right of the section, and rows must be at least 2.2 text
        // heights apart.
        double minX=outline.Min(p=>p.X),maxX=outline.Max(p=>p.X),offset=maxX+2*markTextMm,pitch=2.2*markTextMm,previous=double.PositiveInfinity;var rows=new List<BeamSectionAnnotationRow>();
        // Slots go from highest to lowest mean height, and each knee is pushed down if needed:
        // with 10 mm text, means of 300 and 290 give knees at 300 and 278.
        foreach(var group in points.GroupBy(p=>p.Slot).OrderByDescending(g=>g.Average(p=>p.Centre.Y)).ThenBy(g=>g.Key,StringComparer.Ordinal)){var y=Math.Min(group.Average(p=>p.Centre.Y),previous-pitch);rows.Add(new(group.Key,new(offset,y),group.Select(p=>p.Centre).ToArray()));previous=y;}
        // The stirrup label goes one spacing below the last row, or at mid-height when there are
        // no rows.
        double heightTextY=rows.Count==0?heightMm/2:previous-pitch,titleY=-2.5*dimensionTextMm;
        return new(rows,new(offset,heightTextY),new((minX+maxX)/2,titleY),new(minX-2.5*dimensionTextMm,heightMm/2),new(minX,titleY-2*dimensionTextMm));
    }
}
