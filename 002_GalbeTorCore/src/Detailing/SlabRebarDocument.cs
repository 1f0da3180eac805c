/*
 * Holds the settings for one layer of slab reinforcement with two bar directions. Validate rejects
 * out-of-range or inconsistent values with an ArgumentException. LevelMm gives each direction's
 * bar centre-line height measured from the slab's bottom face.
 */
using System;
using System.Linq;
namespace GalbeTor.Core.Detailing;
/// <summary>
/// The angle defaults to 0, so together with Direction2's 90 the default directions are
/// perpendicular.
/// </summary>
public sealed record SlabRebarDirection { public bool Enabled { get; init; } = true; public double DiameterMm { get; init; } = 12.0; public double MaximumSpacingMm { get; init; } = 150.0; public double AngleDegrees { get; init; } }
public sealed record SlabRebarDocument {
    public int Version { get; init; } = 1;
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public string Name { get; init; } = "Slab Reinforcement";
    public string? ElementId { get; init; }
    public string SteelGrade { get; init; } = "Fe 500";
    public string Location { get; init; } = "Bottom";
    /// <summary>
    /// In LevelMm this direction gets a layer offset of 0, unless SourcePlacement is set.
    /// </summary>
    public int ClosestDirection { get; init; } = 1;
    public double ThicknessMm { get; init; } = 200.0;
    public double CoverMm { get; init; } = 30.0;
    public double MaximumStockLengthMm { get; init; } = 12000.0;
    public double DrawingUnitMm { get; init; } = 10.0;
    public double ContourToleranceMm { get; init; }
    public MeshBoundary Boundary { get; init; } = new();
    public SlabBarSourcePlacement? SourcePlacement { get; init; }
    public SlabRebarDirection Direction1 { get; set; } = new();
    /// <summary>
    /// The 90° default keeps the two enabled defaults from failing the parallel-direction check in
    /// Validate.
    /// </summary>
    public SlabRebarDirection Direction2 { get; set; } = new() { AngleDegrees = 90 };
    public void Validate(){
        RegulationAuthority.RequireCover(CoverMm);
        // Version 2 additionally requires SourcePlacement, which is checked further down.
        if(Version is not (1 or 2) || !Guid.TryParse(Id,out _) || string.IsNullOrWhiteSpace(Name) || Name.Length>100 || Name.Any(char.IsControl))throw new ArgumentException("Invalid slab rebar identity.AştÂˇeşó");
        if(ElementId is not null && !Guid.TryParse(ElementId,out _))throw new ArgumentException("Invalid linked slab element.AştÂˇeşóAłł");
        if(SteelGrade!="Fe 250" && SteelGrade!="Fe 500" && SteelGrade!="Fe 550" || Location!="Bottom" && Location!="Top" || ClosestDirection is not (1 or 2))throw new ArgumentException("Invalid slab rebar grade, location or closest direction.");
        // DrawingUnitMm must be exactly 1, 10 or 1000; the tolerance, thickness, cover and stock
        // length must be finite and within their ranges.
        if(!double.IsFinite(ContourToleranceMm) || ContourToleranceMm<0 || ContourToleranceMm>1 || DrawingUnitMm is not (1 or 10 or 1000) || !double.IsFinite(ThicknessMm) || ThicknessMm<50 || ThicknessMm>5000 || !double.IsFinite(CoverMm) || CoverMm<0 || CoverMm>500 || !double.IsFinite(MaximumStockLengthMm) || MaximumStockLengthMm<500 || MaximumStockLengthMm>24000)throw new ArgumentException("Invalid slab rebar settings.AştÂˇeşóA˛");
        // At least one direction must be enabled.
        if(Boundary is null || Boundary.Outer is null || Boundary.Holes is null || Boundary.Holes.Any(r=>r is null)||Direction1 is null||Direction2 is null||(!Direction1.Enabled&&!Direction2.Enabled))throw new ArgumentException("At least one slab direction and valid meshing boundary required.AştÂˇeşóA˘");
        foreach(var d in new[]{Direction1,Direction2}){if(!double.IsFinite(d.DiameterMm)||d.DiameterMm<4||d.DiameterMm>50||!double.IsFinite(d.MaximumSpacingMm)||d.MaximumSpacingMm<20||d.MaximumSpacingMm>2000||!double.IsFinite(d.AngleDegrees)||Math.Abs(d.AngleDegrees)>36000)throw new ArgumentException("Invalid slab direction.AştÂˇeşóA´");}
        if(Version==2 && SourcePlacement is null)throw new ArgumentException("Source-placed slab withholds.AştÂˇeşóA¨");
        // The placement's own direction must be enabled and the other one disabled, with a
        // matching diameter and grade. For example, 2×30 cover + 12 offset + 12 diameter = 84 fits
        // a 200 mm slab.
        if(SourcePlacement is {} p){p.Validate();var a=p.Direction==1?Direction1:Direction2;var b=p.Direction==1?Direction2:Direction1;if(!a.Enabled||b.Enabled||a.DiameterMm!=p.Template.DiameterMm||SteelGrade!=p.Template.SteelGrade)throw new ArgumentException("Source-placed slab mirrors must equal one enabled input direction and grade.AştÂˇeşóA≠");if(2*CoverMm+p.LayerOffsetMm+p.Template.DiameterMm>ThicknessMm)throw new ArgumentException("Bottom cover allowance must remain in source-placed slab.AştÂˇeşóAÆ");}
        // With the defaults, 2×30 + 12 + 12 = 84 ≤ 200. If both directions are enabled, angles
        // differing by 0° or 180° (where the sine is about 0) are rejected.
        double occupied=(Direction1.Enabled?Direction1.DiameterMm:0)+(Direction2.Enabled?Direction2.DiameterMm:0); if(2*CoverMm+occupied>ThicknessMm)throw new ArgumentException("Both input direction diameters must fit at cover.AştÂˇeşóAØ");if(Direction1.Enabled&&Direction2.Enabled&&Math.Abs(Math.Sin((Direction1.AngleDegrees-Direction2.AngleDegrees)*Math.PI/180.0))<1e-6)throw new ArgumentException("Intersecting slab bars cannot share one centre-line level.AştÂˇAo˛Ą˛aAŇPlace slab directions onto parallel lanes.AŰ");}
    /// <summary>
    /// With the defaults, direction 1 (closest) sits at 30+6 = 36 and direction 2 at 30+6+12 = 48.
    /// For Top these become 164 and 152, measured from the bottom.
    /// </summary>
    public double LevelMm(int direction){var sd=direction==1?Direction1:Direction2;var other=direction==1?Direction2:Direction1;double layer=SourcePlacement?.LayerOffsetMm??(direction==ClosestDirection?0:(other.Enabled?other.DiameterMm:0));double a=CoverMm+sd.DiameterMm/2+layer;return Location=="Bottom"?a:ThicknessMm-a;}}
