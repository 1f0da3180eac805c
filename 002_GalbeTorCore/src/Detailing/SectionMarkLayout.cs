/*
 * Lays out a bar mark for bars seen in cross-section. The centres are kept as given, and the
 * annotation is anchored at their centroid. It passes the bar count, knee and text direction to
 * BarMarkLayout.Create.
 */
namespace GalbeTor.Core.Detailing;

using GalbeTor.Geometry;

public sealed record SectionMarkLayout(System.Collections.Generic.IReadOnlyList<Point2> Centres, BarMarkLayout Annotation)
{
    public static SectionMarkLayout Create(string mark,double diameterMm,System.Collections.Generic.IEnumerable<Point2> centresMm,Point2 kneeMm,BarMarkStyle style,Point2? textDirectionMm=null)
    {
        // Taking at most 10001 centres rejects longer input without reading it fully; each centre
        // must have finite coordinates.
        var centres=centresMm.Take(10001).ToArray(); if(centres.Length is 0 or >10000 || centres.Any(static p=>!double.IsFinite(p.X) || !double.IsFinite(p.Y))) throw new System.ArgumentException("section mark needs 1..10000 finite centres");
        // The section already shows the bars; the annotation adds the bar mark only, without ticks.
        var centroid=new Point2(centres.Average(static p=>p.X),centres.Average(static p=>p.Y));
        // The with expression sets TickLengthFactor to zero on a copy, so the caller's style keeps
        // its own value.
        return new(System.Array.AsReadOnly(centres),BarMarkLayout.Create(mark,diameterMm,centres.Length,centroid,kneeMm,style with {TickLengthFactor=0},textDirectionMm));
    }
}
