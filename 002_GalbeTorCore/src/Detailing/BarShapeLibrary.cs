/*
 * Builds reinforcing-bar centreline paths from shape recipes and holds a fixed default catalogue
 * of recipes. Kinds lists the recognised shape kinds, Dimensions gives the lengths each kind
 * takes, and Defaults is built once from Kinds plus hooked and arc variants. Create picks a bend
 * radius, lays out the kind's corner points or arc, rounds corners with Fillet, adds hooks, then
 * moves, mirrors and rotates the path into a checked BarCurveDocument.
 */
namespace GalbeTor.Core.Detailing;

using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
public static class BarShapeLibrary{public const string DefaultBendType="B500B";public const string ReferenceUrl="https://www.reinforcing-bar.com/"+"technology/rebar-shapes.html";
/// <summary>
/// Every kind except the xa.akx.En() kind gets one row; each hook angle d adds four hooked rows.
/// With 16 kinds that makes 15 + 12 + 3 = 30 rows.
/// </summary>
static IReadOnlyList<BarShapeRecipe> CreateDefaults(){var rows=Kinds.Where(k=>k!=xa.akx.En()).Select((k,i)=>new BarShapeRecipe{Id=xa.akx.gg()+(i+1).ToString(xa.akx.gH()),Name=k,Kind=k,AngleDegrees=k==xa.akx.BR()?120:45,A=k==xa.akx.BR()?500:1000}).ToList();foreach(int d in new[]{90,135,180}){rows.Add(new(){Name=$"{xa.akx.GR()}{d}{xa.akx.Gr()}",Kind=xa.akx.Bl(),StartHookDegrees=d});rows.Add(new(){Name=$"{xa.akx.GR()}{d}{xa.akx.GS()}",Kind=xa.akx.Bl(),StartHookDegrees=d,FinishHookDegrees=d,MirrorFinishHook=true});rows.Add(new(){Name=$"{xa.akx.Gs()}{d}{xa.akx.Gr()}",Kind=xa.akx.EZ(),FinishHookDegrees=d});rows.Add(new(){Name=$"{xa.akx.GT()}{d}{xa.akx.Gt()}",Kind=xa.akx.bZ(),StartHookDegrees=d,FinishHookDegrees=d,MirrorFinishHook=true});}
foreach(int a in new[]{90,180,270})rows.Add(new(){Name=$"{xa.akx.GU()}{a}{xa.akx.Gu()}",Kind=xa.akx.BR(),A=500,AngleDegrees=a});
// Ids are reassigned in final list order, overwriting the first-pass Ids, so the hooked and arc
// rows get 16 to 30.
for(int i=0;i<rows.Count;i++)rows[i]=rows[i]with{Id=xa.akx.gg()+(i+1).ToString(xa.akx.gH())};return rows.AsReadOnly();}
public static IReadOnlyList<string> Kinds{get;}=Array.AsReadOnly(new[]{xa.akx.Bl(),xa.akx.EZ(),xa.akx.bZ(),xa.akx.Ez(),xa.akx.GX(),xa.akx.GZ(),xa.akx.Gz(),xa.akx.Gx(),xa.akx.GY(),xa.akx.BR(),xa.akx.GW(),xa.akx.Gw(),xa.akx.GV(),xa.akx.Gv(),xa.akx.Gy(),xa.akx.En()});
/// <summary>
/// Must stay below Kinds, because static initialisers run in textual order and CreateDefaults reads
/// Kinds.
/// </summary>
public static IReadOnlyList<BarShapeRecipe> Defaults{get;}=CreateDefaults();
/// <summary>
/// Yields one to four dimension names; the xa.akx.En() kind takes none and an unlisted kind throws
/// ArgumentException.
/// </summary>
public static IReadOnlyList<string> Dimensions(string kind)=>kind switch{_ when kind==xa.akx.GV()||kind==xa.akx.Gv()||kind==xa.akx.Gx()||kind==xa.akx.Gy()||kind==xa.akx.GZ()||kind==xa.akx.Gz()=>new[]{xa.akx.gA(),xa.akx.ga(),xa.akx.gB(),xa.akx.BN()},_ when kind==xa.akx.Bl()||kind==xa.akx.BR()=>new[]{xa.akx.gA()},_ when kind==xa.akx.bZ()||kind==xa.akx.Ez()||kind==xa.akx.GX()||kind==xa.akx.GY()=>new[]{xa.akx.gA(),xa.akx.ga(),xa.akx.gB()},_ when kind==xa.akx.EZ()||kind==xa.akx.GW()=>new[]{xa.akx.gA(),xa.akx.ga()},_ when kind==xa.akx.Gw()=>new[]{xa.akx.gA(),xa.akx.ga(),xa.akx.gB()},_ when kind==xa.akx.En()=>Array.Empty<string>(),_=>throw new ArgumentException(xa.akx.gb())};
/// <summary>Builds an editable bar curve from a shape recipe; the inside bend radius defaults to the mandrel minimum.</summary>
public static BarCurveDocument Create(BarShapeRecipe recipe,double diameter,string mark="1",string steel="B500B",int quantity=1,double rotationDegrees=0,bool mirrored=false){recipe.Validate();if(!double.IsFinite(rotationDegrees)||Math.Abs(rotationDegrees)>36000)throw new ArgumentException(xa.akx.gC());double minimumRadius=RegulationRules.Current.MandrelDiameterMm(diameter)/2,inside=recipe.InsideRadiusMm==0?minimumRadius:recipe.InsideRadiusMm;if(inside<minimumRadius-1e-8)throw new ArgumentException(xa.akx.eT());double centerRadius=inside+diameter/2,A=recipe.A,B=recipe.B,C=recipe.C,D=recipe.D;IReadOnlyList<BarPathSegment> segments;
// Custom paths are used as given. For the xa.akx.GY() kind the top is a half circle of diameter B
// centred at (B/2, A), so B/2 less the bar radius must reach the minimum bend radius.
if(recipe.Kind==xa.akx.En())segments=recipe.CustomPath;else if(recipe.Kind==xa.akx.GY()){double half=B/2;if(half-(diameter/2)<minimumRadius-1e-8)throw new ArgumentException(xa.akx.gc());segments=new[]{Line(new(0,0),new(0,A)),new(){Kind=xa.akx.BR(),StartMm=new(0,A),EndMm=new(B,A),CenterMm=new(half,A),CounterClockwise=false},Line(new(B,A),new(B,A-C))};}
else if(recipe.Kind==xa.akx.BR()){if(A-diameter/2<minimumRadius-1e-8)throw new ArgumentException(xa.akx.gD());double a=recipe.AngleDegrees*Math.PI/180;segments=new[]{new BarPathSegment{Kind=xa.akx.BR(),StartMm=new(0,0),EndMm=new(A*Math.Sin(a),A*(1-Math.Cos(a))),CenterMm=new(0,A),CounterClockwise=true}};}
else{double a=recipe.AngleDegrees*Math.PI/180;if((recipe.Kind==xa.akx.GX()||recipe.Kind==xa.akx.GZ())&&(recipe.AngleDegrees<10||recipe.AngleDegrees>80))throw new ArgumentException(xa.akx.gd());if((recipe.Kind==xa.akx.GW()||recipe.Kind==xa.akx.Gw())&&(recipe.AngleDegrees<10||recipe.AngleDegrees>170))throw new ArgumentException(xa.akx.gE());double s=B/Math.Tan(a);string kind=recipe.Kind;Point2[] p=kind switch{_ when kind==xa.akx.GW()=>[new(0,0),new(A,0),new(A+B*Math.Cos(a),B*Math.Sin(a))],_ when kind==xa.akx.Gw()=>[new(0,0),new(0,B),new(A,B),new(A+C*Math.Cos(a),B-C*Math.Sin(a))],_ when kind==xa.akx.GV()=>[new(0,0),new(A,0),new(A,B),new(A-C,B),new(A-C,B+D)],_ when kind==xa.akx.Gv()=>[new(0,0),new(0,B),new(A,B),new(A,B-C),new(A+D,B-C)],_ when kind==xa.akx.Gy()=>[new(0,0),new(A,0),new(A,B),new(A+C,B),new(A+C,B+D)],_ when kind==xa.akx.Bl()=>[new(0,0),new(A,0)],_ when kind==xa.akx.EZ()=>[new(0,0),new(A,0),new(A,B)],_ when kind==xa.akx.bZ()=>[new(0,0),new(0,B),new(A,B),new(A,B-C)],_ when kind==xa.akx.Ez()=>[new(0,0),new(A,0),new(A,B),new(A+C,B)],_ when kind==xa.akx.GX()=>[new(0,0),new(A,0),new(A+s,B),new(A+s+C,B)],_ when kind==xa.akx.GZ()=>[new(0,0),new(A,0),new(A+s,B),new(A+s+C,B),new(A+2*s+C,0),new(A+2*s+C+D,0)],_ when kind==xa.akx.Gz()&&C>=A=>throw new ArgumentException(xa.akx.ge()),_ when kind==xa.akx.Gz()=>[new(0,0),new(0,-D),new(A,-D),new(A,B-D),new(C,B-D)],_ when kind==xa.akx.Gx()=>[new(0,0),new(A,0),new(A,B),new(A+C,B),new(A+C,0),new(A+C+D,0)],_=>throw new ArgumentException(xa.akx.gb())};segments=Fillet(p,centerRadius);} if(recipe.StartHookDegrees!=0||recipe.FinishHookDegrees!=0)segments=BarEndHookEditor.Build(segments,diameter,recipe.StartHookDegrees,recipe.FinishHookDegrees,recipe.MirrorStartHook,recipe.MirrorFinishHook,xa.akx.aG());
// The first start point becomes the origin and the pivot for mirroring and rotation.
var origin=segments[0].StartMm;double ca=Math.Cos(rotationDegrees*Math.PI/180),sa=Math.Sin(rotationDegrees*Math.PI/180);
// Y is flipped before rotating counter-clockwise.
Point2 Rot(Point2 p){double x=p.X-origin.X,y=(p.Y-origin.Y)*(mirrored?-1:1);return new(x*ca-y*sa,x*sa+y*ca);}
// Mirroring reverses each arc's sense, so CounterClockwise is inverted.
segments=segments.Select(s=>s with{StartMm=Rot(s.StartMm),EndMm=Rot(s.EndMm),CenterMm=s.CenterMm is{}c?Rot(c):null,CounterClockwise=mirrored?!s.CounterClockwise:s.CounterClockwise}).ToArray();
// Any finding from the detailing check rejects the bar instead of returning it.
var document=new BarCurveDocument{NominalCoverMm=RegulationRules.Current.Detailing.MinimumCoverMm,RegulationsRevision=RegulationRules.Current.Fingerprint(),SchemaVersion=2,EntityId=Guid.NewGuid().ToString(xa.akx.BN()),Mark=mark,DiameterMm=diameter,SteelGrade=steel,Quantity=quantity,Segments=segments,StartHookDegrees=recipe.StartHookDegrees,FinishHookDegrees=recipe.FinishHookDegrees,HookDetailingRole=xa.akx.aG(),ShapeRecipeId=recipe.Id,Description=recipe.Name};document.Validate();if(BarBendDetailingCheck2004.Check(document).Count>0)throw new ArgumentException(xa.akx.gF());return document;}
static BarPathSegment Line(Point2 a,Point2 b)=>new(){Kind=xa.akx.BQ(),StartMm=a,EndMm=b};
/// <summary>
/// The signed turn at each interior corner sets its arc; straight-through or reversing corners
/// throw. Both legs are trimmed by r·tan(|turn|/2), so a 90 degree turn with r=30 trims 30 mm each
/// side. The centre lies r to the left of the incoming leg for a positive turn, to the right
/// otherwise.
/// </summary>
static IReadOnlyList<BarPathSegment> Fillet(IReadOnlyList<Point2> p,double radius){int n=p.Count;var start=p.ToArray();var end=p.ToArray();Point2[] center=new Point2[n];bool[] counter=new bool[n];double[] setback=new double[n];for(int i=1;i<n-1;i++){Point2 corner=p[i];double a=p[i-1].DistanceTo(corner),b=corner.DistanceTo(p[i+1]),ux=(corner.X-p[i-1].X)/a,uy=(corner.Y-p[i-1].Y)/a,vx=(p[i+1].X-corner.X)/b,vy=(p[i+1].Y-corner.Y)/b,cross=ux*vy-uy*vx,dot=ux*vx+uy*vy,turn=Math.Atan2(cross,dot);if(!double.IsFinite(turn)||Math.Abs(turn)<1e-8||Math.Abs(turn)>Math.PI-1e-8)throw new ArgumentException(xa.akx.gf());double tangent=radius*Math.Tan(Math.Abs(turn)/2);setback[i]=tangent;start[i]=new(corner.X-ux*tangent,corner.Y-uy*tangent);end[i]=new(corner.X+vx*tangent,corner.Y+vy*tangent);double normalSign=turn>0?1:-1;center[i]=new(start[i].X-uy*radius*normalSign,start[i].Y+ux*radius*normalSign);counter[i]=turn>0;}
// Each leg must exceed the setbacks at both ends plus 0.001 mm. End points keep zero setback, so n
// points give n-1 lines alternating with n-2 arcs.
var result=new List<BarPathSegment>();for(int i=0;i<n-1;i++){if(p[i].DistanceTo(p[i+1])<=setback[i]+setback[i+1]+.001)throw new ArgumentException(xa.akx.gG());result.Add(Line(end[i],start[i+1]));if(i+1<n-1)result.Add(new BarPathSegment{Kind=xa.akx.BR(),IsAutomaticBend=true,StartMm=start[i+1],EndMm=end[i+1],CenterMm=center[i+1],CounterClockwise=counter[i+1]});}return result;}}
