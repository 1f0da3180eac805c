/*
 * Holds the layout options of a mesh area, serialized inside the mesh-area document. SingleSheet
 * and AutoOrientation are left out of the JSON while false.
 */
#nullable enable

using System.Text.Json.Serialization;

namespace GalbeTor.Core.Detailing;

public sealed record MeshAreaOptions
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SingleSheet { get; init; }
    public bool ReuseCutoffs { get; init; }
    public double CoverMm { get; init; } = 30.0;
    public double LapXmm { get; init; }
    public double LapYmm { get; init; }
    public double AngleDegrees { get; init; }
    public bool Optimize { get; init; } = true;
    public bool AllowQuarterTurn { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AutoOrientation { get; init; }
    /// <summary>
    /// MeshAreaDocument.Validate rejects an empty or whitespace Location or LapBasis, but checks no
    /// other contents of these options.
    /// </summary>
    public string Location { get; init; } = "Bottom";
    public string LapBasis { get; init; } = "CentralSpacing";
    public RegulationDetailingLimits? DetailingLimits { get; init; }
    public bool UseRegulationDefaults { get; init; } = false;
    public MeshLapRules2004.Input? ReferenceInputs { get; init; }
}
