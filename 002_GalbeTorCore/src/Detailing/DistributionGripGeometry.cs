/*
 * Computes a distribution's editing grips, turns a grip drag into a new distribution, wraps a plan
 * into a copied bar document and checks rebuilt segments against expected ones. Points and Stretch
 * share the frame from Axes: u runs from StartMm to EndMm and v is its left-hand normal, with
 * heights measured along v. Without a taper the band lies between the heights from Bounds; with
 * one, the four profile heights define it. Stretch returns new records through with-expressions
 * rather than changing the plan it is given.
 */
using System.Collections.Generic;
using System.Linq;
using GalbeTor.Geometry;
using GalbeTor.Core.Persistence;
using System;

namespace GalbeTor.Core.Detailing;
/// <summary>
/// Lays out a 3x3 grid at start, middle and end by bottom, middle and top. For hybrid zones it then
/// adds a ZoneBoundary grip on the bottom edge after each zone but the last, counting from
/// StartOffsetMm. The taper branch casts the grid index to the kind, so the first nine kinds must
/// follow this order. Taper boundary heights are linear: bottoms 0 and 100, L 1000 and x 250 give
/// 25. Without a taper, start (0,0), end (1000,0) and bounds -50 and 250 put Move at (500,100).
/// </summary>
public static class DistributionGripGeometry { public static IReadOnlyList<(DistributionGripKind Kind, Point2 Point)> Points(StirrupDistribution plan,double defaultBottom,double defaultTop){var (u,v)=Axes(plan);TrapezoidalProfile? p=plan.Taper;if(p is not null){double L=plan.LengthMm;var points=new[]{(0.0,p.FirstBottomMm),(L/2,(p.FirstBottomMm+p.LastBottomMm)/2),(L,p.LastBottomMm),(0.0,(p.FirstBottomMm+p.FirstTopMm)/2),(L/2,(p.FirstBottomMm+p.LastBottomMm+p.FirstTopMm+p.LastTopMm)/4),(L,(p.LastBottomMm+p.LastTopMm)/2),(0.0,p.FirstTopMm),(L/2,(p.FirstTopMm+p.LastTopMm)/2),(L,p.LastTopMm)}.Select((p2,i)=>((DistributionGripKind)i,TrapezoidalProfile.At(plan,p2.Item1,p2.Item2))).ToList();if(plan.Mode==DistributionMode.HybridZones){double x=plan.StartOffsetMm;foreach(var z in plan.Zones.Take(plan.Zones.Count-1)){x+=z.LengthMm;var q=p.FirstBottomMm+(p.LastBottomMm-p.FirstBottomMm)*x/L;points.Add((DistributionGripKind.ZoneBoundary,TrapezoidalProfile.At(plan,x,q)));}}return points;}var (b,t)=Bounds(plan,defaultBottom,defaultTop);double mx=plan.LengthMm/2,my=(b+t)/2;Point2 Point(double x,double y)=>new(plan.StartMm.X+u.X*x+v.X*y,plan.StartMm.Y+u.Y*x+v.Y*y);var rectangle=new List<(DistributionGripKind,Point2)>{(DistributionGripKind.BottomLeft,Point(0,b)),(DistributionGripKind.Bottom,Point(mx,b)),(DistributionGripKind.BottomRight,Point(plan.LengthMm,b)),(DistributionGripKind.Left,Point(0,my)),(DistributionGripKind.Move,Point(mx,my)),(DistributionGripKind.Right,Point(plan.LengthMm,my)),(DistributionGripKind.TopLeft,Point(0,t)),(DistributionGripKind.Top,Point(mx,t)),(DistributionGripKind.TopRight,Point(plan.LengthMm,t))};if(plan.Mode==DistributionMode.HybridZones){double x=plan.StartOffsetMm;for(int i=0;i<plan.Zones.Count-1;i++){x+=plan.Zones[i].LengthMm;rectangle.Add((DistributionGripKind.ZoneBoundary,Point(x,b)));}}return rectangle;}
/// <summary>
/// Projects the drag onto u and v as du and dv. A boundary grip picks zone (int)grip - 9 and shifts
/// du from the next zone into it, keeping their total: 300 and 400 with du 50 become 350 and 350,
/// and either side under 1 throws. Move shifts both ends by the whole drag. Left grips move the
/// start and right grips the end along u by du. Top or bottom grips add dv, and with a taper a
/// corner changes only its own end's heights. Hybrid zones are then rescaled by the usable-length
/// ratio, so usable 900 to 1200 turns 300 and 600 into 400 and 800.
/// </summary>
public static StirrupDistribution Stretch(StirrupDistribution plan,DistributionGripKind grip,Point2 displacement,double defaultBottom,double defaultTop){plan.StationsMm();var(u,v)=Axes(plan);double du=displacement.X*u.X+displacement.Y*u.Y,dv=displacement.X*v.X+displacement.Y*v.Y;var(b0,t0)=Bounds(plan,defaultBottom,defaultTop);double b=b0,t=t0;if(grip>=DistributionGripKind.ZoneBoundary){int i=(int)grip-9;if(plan.Mode!=DistributionMode.HybridZones||i>=plan.Zones.Count-1)throw new ArgumentException(DetailingMessages.BoundaryGripOnlyForInteriorHybridZones);var z=plan.Zones.ToArray();double a=z[i].LengthMm+du,c=z[i+1].LengthMm-du;if(a<1||c<1)throw new ArgumentException(DetailingMessages.ZoneBoundaryLeavesNoPositiveLength);z[i]=z[i]with{LengthMm=a};z[i+1]=z[i+1]with{LengthMm=c};var q=plan with{Zones=z};q.StationsMm();return q;}if(grip==DistributionGripKind.Move)return plan with{StartMm=new(plan.StartMm.X+displacement.X,plan.StartMm.Y+displacement.Y),EndMm=new(plan.EndMm.X+displacement.X,plan.EndMm.Y+displacement.Y)};bool left=grip is DistributionGripKind.BottomLeft or DistributionGripKind.Left or DistributionGripKind.TopLeft,right=grip is DistributionGripKind.BottomRight or DistributionGripKind.Right or DistributionGripKind.TopRight,top=grip is DistributionGripKind.TopLeft or DistributionGripKind.Top or DistributionGripKind.TopRight,bottom=grip is DistributionGripKind.BottomLeft or DistributionGripKind.Bottom or DistributionGripKind.BottomRight;if(plan.LengthMm+(right?du:0)-(left?du:0)-plan.StartOffsetMm-plan.EndOffsetMm<1)throw new ArgumentException(DetailingMessages.HorizontalStretchLeavesNoPositiveLength);if(plan.Taper is null&&top)t+=dv;if(plan.Taper is null&&bottom)b+=dv;if(plan.Taper is null&&t-b<1)throw new ArgumentException(DetailingMessages.LinearBoundsMustPreservePositiveHeight);var start=!left?plan.StartMm:new Point2(plan.StartMm.X+u.X*du,plan.StartMm.Y+u.Y*du);var end=!right?plan.EndMm:new Point2(plan.EndMm.X+u.X*du,plan.EndMm.Y+u.Y*du);var d=plan with{StartMm=start,EndMm=end,TopExtentMm=plan.Taper is null&&top?t:plan.TopExtentMm,BottomExtentMm=plan.Taper is null&&bottom?b:plan.BottomExtentMm,Taper=plan.Taper is null?null:plan.Taper with{FirstTopMm=plan.Taper.FirstTopMm+(top&&!right?dv:0),LastTopMm=plan.Taper.LastTopMm+(top&&!left?dv:0),FirstBottomMm=plan.Taper.FirstBottomMm+(bottom&&!right?dv:0),LastBottomMm=plan.Taper.LastBottomMm+(bottom&&!left?dv:0)}};if(d.Mode==DistributionMode.HybridZones){double oldUsable=plan.UsableLengthMm,nextUsable=d.UsableLengthMm;var zones=plan.Zones.Select(z=>z with{LengthMm=z.LengthMm*nextUsable/oldUsable}).ToArray();d=d with{Zones=zones};}d.StationsMm();return d;}
/// <summary>
/// Axes rejects a non-finite or sub-millimetre length and divides the start-to-end vector by
/// LengthMm, so start (0,0) and end (0,200) give u (0,1) and v (-1,0). Bounds prefers the plan's
/// extents over the caller's defaults and requires both to be finite with top at least 1 above
/// bottom.
/// </summary>
static (Point2 X,Point2 Y)Axes(StirrupDistribution plan){if(!double.IsFinite(plan.LengthMm)||plan.LengthMm<1)throw new ArgumentException(DetailingMessages.StirrupSetLengthMustBeAtLeastOneMillimetre);double dx=(plan.EndMm.X-plan.StartMm.X)/plan.LengthMm,dy=(plan.EndMm.Y-plan.StartMm.Y)/plan.LengthMm;return(new(dx,dy),new(-dy,dx));} static(double,double)Bounds(StirrupDistribution plan,double bottom,double top){double b=plan.BottomExtentMm??bottom,t=plan.TopExtentMm??top;if(!double.IsFinite(b)||!double.IsFinite(t)||t-b<1)throw new ArgumentException(DetailingMessages.StirrupBoundsMustBeFiniteAndPositive);return(b,t);}}
public static class DistributionInstance {
 /// <summary>
 /// Copies the source under a fresh GUID, clearing both distribution links and the section data,
 /// then attaches the plan; Quantity is the number of stations the plan yields.
 /// </summary>
 public static BarCurveDocument Create(BarCurveDocument source,StirrupDistribution plan){var document=source with{EntityId=System.Guid.NewGuid().ToString(DetailingMessages.G),Distribution=null,BarDistribution=null,SectionReference=null,SectionBars=[]} with{
  // The stirrup role takes the plan as Distribution and any other role as BarDistribution, so
  // exactly one of the two is set.
  Distribution=source.ReinforcementRole==DetailingMessages.Stirrup?plan:null,BarDistribution=source.ReinforcementRole==DetailingMessages.Stirrup?null:plan,Quantity=plan.StationsMm().Count};document.Validate();return document;}
 /// <summary>
 /// Takes the current content from the source but keeps the instance's id, distributions, quantity
 /// and section data.
 /// </summary>
 public static BarCurveDocument Refresh(BarCurveDocument source,BarCurveDocument instance){var document=source with{EntityId=instance.EntityId,Distribution=instance.Distribution,BarDistribution=instance.BarDistribution,Quantity=instance.Quantity,SectionReference=instance.SectionReference,SectionBars=instance.SectionBars};document.Validate();return document;}
}
/// <summary>
/// A count mismatch fails first; after that each rebuilt segment must have finite endpoints within
/// 0.01 of the expected ones, in order, or the error names it by its 1-based index.
/// </summary>
public static class DistributionLineIntegrity { public static void Validate(System.Collections.Generic.IReadOnlyList<(GalbeTor.Geometry.Point2 A,GalbeTor.Geometry.Point2 B)> expected,System.Collections.Generic.IReadOnlyList<(GalbeTor.Geometry.Point2 A,GalbeTor.Geometry.Point2 B)> actual) { if(expected.Count!=actual.Count) throw new System.InvalidOperationException(DetailingMessages.DistributionSegmentCountChanged); for(int i=0;i<expected.Count;i++) if(actual[i].A.DistanceTo(expected[i].A)>.01||actual[i].B.DistanceTo(expected[i].B)>.01||!double.IsFinite(actual[i].A.X)||!double.IsFinite(actual[i].A.Y)||!double.IsFinite(actual[i].B.X)||!double.IsFinite(actual[i].B.Y)) throw new System.InvalidOperationException(
 string.Concat(DetailingMessages.Distribution,(i+1).ToString(),DetailingMessages.GeometryWasNotReconstructedOnTheSameRigidSchedule));}}
