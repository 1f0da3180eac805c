/*
 * Clips the two diagonals of an opening's bounding box to the inside of the opening. The contour
 * is first rotated so that its first edge lies along the x axis. Each diagonal is cut at its
 * crossings with the contour edges. Only the pieces that lie inside are kept, and they are rotated
 * back to the original frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeTor.Geometry;
namespace GalbeTor.Core.Detailing;
/// <summary>
/// Each diagonal is split at every edge crossing with t strictly inside (0,1) and u within 1e-9 of
/// the edge span. Each piece's midpoint is tested with an even-odd ray cast. Pieces of 1e-3 or less
/// are dropped, which also removes the zero-length pieces left by duplicate marks where a diagonal
/// passes through a vertex.
/// </summary>
public static class SlabOpeningGeometry{ public static IReadOnlyList<MeshWire> Diagonals(Point2[] contour){ MeshAreaPlanner.ValidateOpening(contour); double angle=Math.Atan2(contour[1].Y-contour[0].Y,contour[1].X-contour[0].X)*180.0/Math.PI; var ring=contour.Select(p=>MeshAreaPlanner.Rotate(p,-angle)).ToArray(); double xMin=ring.Min(p=>p.X),xMax=ring.Max(p=>p.X),yMin=ring.Min(p=>p.Y),yMax=ring.Max(p=>p.Y); var result=new List<MeshWire>(); void S(Point2 start,Point2 end){ double dx=end.X-start.X,dy=end.Y-start.Y; var marks=new List<double>{0,1}; for(int i=0;i<ring.Length;i++){ var a=ring[i];var b=ring[(i+1)%ring.Length]; double ex=b.X-a.X,ey=b.Y-a.Y,den=dx*ey-dy*ex; if(Math.Abs(den)<1e-12)continue; double t=((a.X-start.X)*ey-(a.Y-start.Y)*ex)/den,u=((a.X-start.X)*dy-(a.Y-start.Y)*dx)/den; if(t>0&&t<1&&u>=-1e-9&&u<=1+1e-9)marks.Add(t); } marks.Sort(); Point2 At(double t)=>new(start.X+dx*t,start.Y+dy*t); for(int k=0;k<marks.Count-1;k++){ var m=At((marks[k]+marks[k+1])/2.0); bool inside=false; for(int i=0,j=ring.Length-1;i<ring.Length;j=i++)if(ring[i].Y>m.Y!=ring[j].Y>m.Y&&m.X<(ring[j].X-ring[i].X)*(m.Y-ring[i].Y)/(ring[j].Y-ring[i].Y)+ring[i].X)inside=!inside; if(inside&&!(At(marks[k]).DistanceTo(At(marks[k+1]))<=1e-3))result.Add(new(MeshAreaPlanner.Rotate(At(marks[k]),angle),MeshAreaPlanner.Rotate(At(marks[k+1]),angle))); } } S(new(xMin,yMin),new(xMax,yMax));S(new(xMin,yMax),new(xMax,yMin)); return result;}}
