using GalbeTor.Core.Detailing;
using GalbeTor.Core.Bars;
using GalbeTor.Core.Persistence;

namespace GalbeTor.UI.Settings;

/// <summary>
/// The user's drawing preferences: layers, colours, lineweights, units and the Core styles that
/// marks, dimensions, callouts, meshes, slab bars and frames are drawn with.
/// </summary>
public sealed class GalbeTorSettings
{
    /// <summary>0 until the first drawing was prepared; DocumentStartup stamps it once.</summary>
    public int DrawingWorkspaceVersion { get; set; }
    public string LengthUnit { get; set; } = DrawingUnit.Millimetre;
    public string BarLayer { get; set; } = "GALBETOR_BAR";
    public LayerSettings Layers { get; set; } = new();
    /// <summary>Colour index used where a category has no colour of its own.</summary>
    public short BarColorAci { get; set; } = 1;
    public int LineweightHundredthsMm { get; set; } = 25;
    public int DistributionLineweight { get; set; } = 25;
    public int SlabBarLineweight { get; set; } = 25;
    public bool ShowBarMarks { get; set; } = true;
    public bool ShowSectionMarks { get; set; } = true;
    /// <summary>#RRGGBB colour by category.</summary>
    public Dictionary<string, string> CategoryColors { get; set; } = new() { ["reinforcementBar"] = "#FF0000" };
    /// <summary>Displayed bar width in millimetres by category.</summary>
    public Dictionary<string, double> ReinforcementWidths { get; set; } = new();
    public BarMarkStyle BarMarks { get; set; } = new();
    public BarMarkStyle SectionMarks { get; set; } = new();
    public BarMarkStyle DistributionMarks { get; set; } = new();
    public DimensionPresentationStyle Dimensions { get; set; } = new();
    public DrawingPresentationOptions DrawingPresentation { get; set; } = new();
    public SectionCalloutStyle SectionCallouts { get; set; } = new();
    public MeshDisplayStyle MeshDisplay { get; set; } = new();
    public DrawingFrameOptions DrawingFrame { get; set; } = new();
    public SlabRebarDisplayStyle SlabBars { get; set; } = new();

    /// <summary>
    /// Transverse reinforcement has a category of its own; every other role is drawn as a
    /// reinforcement bar.
    /// </summary>
    public static string CategoryForRole(string role) => role == BarCurveDocument.TransverseRole ? role : "reinforcementBar";

    /// <summary>The category's colour, or null when it has none.</summary>
    public string? ColorFor(string category) => CategoryColors.TryGetValue(category, out var colour) ? colour : null;

    /// <summary>The distribution colour, else the colour of the distributed bar's category.</summary>
    public string? DistributionColorFor(string canonicalBar) =>
        ColorFor(ReinforcementCategories.Distribution) ?? ColorFor(CategoryForRole(canonicalBar));

    /// <summary>
    /// The second direction has its own colour unless it takes the bars' colour; null leaves the
    /// bar colour index.
    /// </summary>
    public string? SlabBarColor(int direction) => direction == 2 && !SlabBars.UseBarsColor ? SlabBars.Direction2Color : null;

    /// <summary>The category's width in drawing units; 0 when no width is set.</summary>
    public double DisplayWidth(string category, double millimetresPerDrawingUnit) =>
        ReinforcementWidths.TryGetValue(category, out var widthMm) ? widthMm / millimetresPerDrawingUnit : 0;

    public sealed class LayerSettings
    {
        public string Mesh { get; set; } = "GALBETOR_MESH";
    }
}
