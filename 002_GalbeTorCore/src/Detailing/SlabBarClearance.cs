/*
 * Checks the spacing of slab bars. A plain check compares the pitch against the bar diameter. A
 * regulated check adds the minimum clear spacing from the current rules. The source check measures
 * each gap between consecutive layout stations across the main bar and applies the regulated check
 * to each gap.
 */
namespace GalbeTor.Core.Detailing;

using GalbeTor.Core.Persistence;

public static class SlabBarClearance
{
    public static void ValidatePitch(double pitchMm,double diameterMm)
    { if(!double.IsFinite(pitchMm) || pitchMm < diameterMm - 1e-6) throw new System.ArgumentException($"pitch {pitchMm:0.#} mm below bar diameter {diameterMm:0.#} mm"); }
    /// <summary>Validates the pitch against the bar diameter plus the minimum clear spacing
    /// taken from the current regulation rules.</summary>
    public static void ValidateRegulatedPitch(double pitchMm,double diameterMm)
    {
        ValidatePitch(pitchMm,diameterMm);
        var minimum=diameterMm+RegulationAuthority.MinimumClearMm(diameterMm,RegulationRules.Current.Detailing.MaximumAggregateMm,1,5);
        // The 1e-7 tolerance lets a pitch that equals the minimum pass despite rounding.
        if(pitchMm+1e-7 < minimum) throw new System.ArgumentException($"pitch {pitchMm:0.#} mm below clear spacing {minimum:0.#} mm (bar diameter + 1 mm + 4/3 aggregate + 5 mm)");
    }
    public static void ValidateSource(SlabRebarDocument model)
    {
        var source=model.SourcePlacement;
        // In template mode the bar takes the segments of member 0.
        var bar=source.PlacementMode=="template"?source.Template with {Segments=source.Member(0)}:source.Template;
        // The main segment is the longest segment of kind "line" in the body read by
        // BarEndHookEditor.
        var main=BarEndHookEditor.Read(bar).Body.Where(s=>s.Kind=="line").OrderByDescending(s=>s.StartMm.DistanceTo(s.EndMm)).FirstOrDefault() ?? throw new System.ArgumentException("slab bar has no main straight segment");
        var vecX=main.EndMm.X-main.StartMm.X; var vecY=main.EndMm.Y-main.StartMm.Y;
        var layout=source.Layout; var dirX=(layout.EndMm.X-layout.StartMm.X)/layout.LengthMm; var dirY=(layout.EndMm.Y-layout.StartMm.Y)/layout.LengthMm;
        // The cross product divided by the bar length is the sine of the angle between the bar and
        // the layout. For a bar at 30 degrees to the layout, stations 200 mm apart give a 100 mm
        // pitch.
        var perpendicular=System.Math.Abs(vecX*dirY-vecY*dirX)/System.Math.Sqrt(vecX*vecX+vecY*vecY);
        var stations=layout.StationsMm();
        // For n stations the zip yields n-1 gaps, and each gap is checked against the template
        // diameter.
        foreach(var gap in stations.Zip(stations.Skip(1),(a,b)=>(b-a)*perpendicular)) ValidateRegulatedPitch(gap,source.Template.DiameterMm);
    }
}
