/*
 * Plans straight slab bars in up to two directions. For each enabled direction, the boundary is
 * rotated so that the bars run along local X. It is then inset by the cover, half the bar diameter
 * and the contour tolerance, and swept by evenly spaced lines of constant Y. Each line's crossings
 * with the inset rings are paired into inside spans, and each span becomes a member rotated back
 * to slab coordinates. A document with a source placement skips the sweep entirely.
 */
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>
/// Path falls back to one straight segment when no source segments exist. ShapeKey joins the
/// optional mark, the direction and the length rounded to 3 decimals, formatted with the invariant
/// culture.
/// </summary>
public sealed record SlabRebarMember(string Slot, int Direction, int Station, Point2 StartMm, Point2 EndMm, double DiameterMm, double LevelMm)
{ public IReadOnlyList<BarPathSegment>? SourceSegments { get; init; } public double? SourceLengthMm { get; init; } public string? SourceMark { get; init; } public IReadOnlyList<BarPathSegment> Path => SourceSegments ?? [new BarPathSegment{Kind=BarPathKinds.Straight,StartMm=StartMm,EndMm=EndMm}]; public double LengthMm => SourceLengthMm ?? StartMm.DistanceTo(EndMm); public string ShapeKey => (SourceMark == null ? "" : SourceMark + ":") + Direction + ":" + Math.Round(LengthMm, 3).ToString(System.Globalization.CultureInfo.InvariantCulture); }
/// <summary>
/// Mass per member is its length in metres times the regulation's per-metre mass for its diameter.
/// </summary>
public sealed record SlabRebarLayout(IReadOnlyList<SlabRebarMember> Members, double Spacing1Mm, double Spacing2Mm)
{ public double TotalLengthMm => Members.Sum(b => b.LengthMm); public double MassKg => Members.Sum(b => b.LengthMm / 1000 * RegulationRules.Current.MassKgPerM(b.DiameterMm)); }
/// <summary>Plans straight rebar meshes in two directions, clipped to the slab boundary and its holes after insetting by the cover.</summary>
public static class SlabRebarPlanner
{
    /// <summary>
    /// The cap applies both to the line count of one direction and to the running member total
    /// across both directions.
    /// </summary>
    public const int MaximumMembers = 5000;
    public static SlabRebarLayout Plan(SlabRebarDocument model)
    {
        // Validate the document before any planning arithmetic runs.
        model.Validate();
        // A source placement takes over planning entirely.
        if (model.SourcePlacement is not null) return SlabBarSourcePlacement.Plan(model);
        var members = new List<SlabRebarMember>(); var spacing = new double[2];
        for (int dr = 1; dr <= 2; dr++)
        {
            var direction = dr == 1 ? model.Direction1 : model.Direction2; if (!direction.Enabled) continue;
            Point2 ToLocal(Point2 p){var rotated=MeshAreaPlanner.Rotate(p,-direction.AngleDegrees);return new Point2(Math.Round(rotated.X,3),Math.Round(rotated.Y,3));}
            var region = MeshAreaPlanner.InsetRegion(new MeshBoundary{Outer=model.Boundary.Outer.Select(ToLocal).ToArray(),Holes=model.Boundary.Holes.Select(r=>r.Select(ToLocal).ToArray()).ToArray()}, model.CoverMm + direction.DiameterMm/2 + model.ContourToleranceMm);
            double min=region.SelectMany(r=>r).Min(p=>p.Y), max=region.SelectMany(r=>r).Max(p=>p.Y); if (max-min<1e-3) throw new ArgumentException("The slab boundary is too small for the selected cover and bar diameter.");
            // For example, a 1000 mm inset height with 300 mm maximum spacing gives count =
            // ceil(3.33) = 4. The actual spacing is then 250 mm, and the loop below draws 5 lines
            // (i = 0..4).
            int count=Math.Max(1,(int)Math.Ceiling((max-min)/direction.MaximumSpacingMm)); if (count>MaximumMembers) throw new ArgumentException("Too many rebars would be generated. Please increase the spacing.");
            spacing[dr-1]=(max-min)/count; SlabBarClearance.ValidateRegulatedPitch(spacing[dr-1], direction.DiameterMm);
            Point2 Back(double x,double y)=>MeshAreaPlanner.Rotate(new Point2(x,y),direction.AngleDegrees);
            for (int i=0;i<=count;i++)
            {
                // Lines at exactly min or max would only touch vertices, so crossings are sampled
                // just inside the range. The member itself still uses the true y.
                double y=min+(max-min)*i/count, sample=Math.Clamp(y,min+1e-6,max-1e-6); var xs=new List<double>();
                // The half-open test counts a vertex shared by two edges once, and it never
                // matches horizontal edges, so the division cannot be by zero.
                foreach (var ring in region) for(int j=0;j<ring.Length;j++){var a=ring[j];var b=ring[(j+1)%ring.Length]; if((a.Y<=sample&&b.Y>sample)||(b.Y<=sample&&a.Y>sample))xs.Add(a.X+(sample-a.Y)*(b.X-a.X)/(b.Y-a.Y));}
                // Sorted crossings alternate entering and leaving the region, so each consecutive
                // pair is one inside span.
                xs.Sort(); if (xs.Count%2!=0) throw new ArgumentException("The slab outline leaves an impossible rebar intercept. Please review its coordinates.");
                // Spans shorter than 1 mm are dropped rather than turned into bars.
                for(int j=0;j<xs.Count/2;j++){double start=xs[j*2],end=xs[j*2+1]; if(end-start<1){continue;}
                    // A continuous bar may not exceed the available stock length.
                    if(end-start>Math.Min(model.MaximumStockLengthMm,RegulationRules.Current.StockLengthMm(model.SteelGrade,direction.DiameterMm))+0.01) throw new ArgumentException($"Direction {dr} would need a {(end-start)/1000:0.##} m continuous rebar, which exceeds the selected steel length.");
                    members.Add(new SlabRebarMember($"R{dr}-{i}-{j}",dr,i,Back(start,y),Back(end,y),direction.DiameterMm,model.LevelMm(dr)));
                    if (members.Count > MaximumMembers) throw new ArgumentException("Too many rebars would be generated. Please increase the spacing.");
                }
            }
        }
        if(members.Count==0) throw new ArgumentException("No full 100 mm stock rebar segment fits within the boundary and selected cover.");
        return new SlabRebarLayout(members,spacing[0],spacing[1]);
    }
}
public sealed record SlabRebarAreaTag(int Direction, Point2 Anchor, Point2 Position, string Header, string Text);
