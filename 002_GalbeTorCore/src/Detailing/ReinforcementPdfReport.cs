namespace GalbeTor.Core.Detailing;

/// <summary>
/// Input of the reinforcement-report PDF: the Bar Bending Schedule, the mesh
/// schedule and an optional §10.1 constructive section, for one element
/// <paramref name="Kind"/> (column, foundation, pedestal, ring beam…).
/// </summary>
public sealed record ReinforcementPdfReport(
    string Kind,
    IReadOnlyList<BarBendingScheduleRow> Bars,
    IReadOnlyList<MeshScheduleRow> Mesh)
{
    /// <summary>Optional §10.1 constructive total section (empty = none).</summary>
    public IReadOnlyList<ConstructiveRebarTotal> Constructive { get; init; } = Array.Empty<ConstructiveRebarTotal>();

    /// <summary>Page format and title/footer.</summary>
    public PdfExportOptions Options { get; init; } = new();

    /// <summary>Dimensions around the drawing.</summary>
    public bool ShowDimensions { get; init; } = true;

    /// <summary>Core counterpart of the template's "Steel recap" checkbox.</summary>
    public bool IncludeBarRecap { get; init; }
}
