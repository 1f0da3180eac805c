/*
 * Builds the element choices for a reinforcement report, turns a report kind plus a chosen element
 * into an ordered report, and maps a finished report to its CSV export. Elements and Select share
 * one key scheme: bar rows are keyed by "id:" plus ElementId, or by "family:" plus ElementGroup
 * when the id is null, and mesh rows by "family:" plus Element. A key picked from Elements is
 * passed back to Select as elementKey, and a null key means the whole scope. Csv then chooses the
 * exporter from the report's Kind.
 */
namespace GalbeTor.Core.Detailing;

/// <summary>
/// Pure resolution of the exported batches and the reinforcement PDF reports.
/// </summary>
public static class ReinforcementReportSelection
{
    /// <summary>
    /// Rows with a null ElementId share one key per group, so two such rows in group "Poutre" both
    /// give "family:Poutre".
    /// </summary>
    private static string Key(BarBendingScheduleRow row) =>
        row.ElementId is null ? "family:" + row.ElementGroup : "id:" + row.ElementId;

    /// <summary>
    /// Null or whitespace names show as the fallback label.
    /// </summary>
    private static string Label(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "Sans nom" : value;

    public static IReadOnlyList<ReportElementChoice> Elements(
        bool mesh,
        IReadOnlyList<BarBendingScheduleRow> bars,
        IReadOnlyList<MeshScheduleRow> meshes)
    {
        // Mesh rows are always keyed by family, because they carry no element id.
        var raw = mesh
            ? meshes.Select(r => new ReportElementChoice("family:" + r.Element, Label(r.Element)))
            : bars.Select(r => new ReportElementChoice(Key(r), Label(r.ElementGroup)));
        // DistinctBy keeps the first choice seen for each key.
        var distinct = raw.DistinctBy(c => c.Key).ToArray();
        // The whole-scope choice has a null key and stays first, because only the other choices
        // are sorted. When labels clash, the key is appended, so keys "id:3" and "id:7" both
        // labelled "Mur" become "Mur (id:3)" and "Mur (id:7)".
        return new[] { new ReportElementChoice(null, "Tout le périmètre") }
            .Concat(distinct.Select(c =>
                distinct.Count(x => x.Label == c.Label) > 1
                    ? c with { Label = c.Label + " (" + c.Key + ")" }
                    : c)
            .OrderBy(c => c.Label, StringComparer.OrdinalIgnoreCase))
            .ToArray();
    }

    /// <summary>
    /// Prepares a PDF deterministically, without a UI process or file access.
    /// </summary>
    public static ReinforcementPdfReport Select(string kind,
        IReadOnlyList<BarBendingScheduleRow> bars,
        IReadOnlyList<MeshScheduleRow> mesh,
        string? elementKey = null,
        bool byElement = false,
        bool dimensions = true,
        bool recap = false)
    {
        // Any kind outside these seven is rejected before any rows are read.
        if (kind is not (ReinforcementPdfKinds.BarSchedule or ReinforcementPdfKinds.BarStatement
            or ReinforcementPdfKinds.BarRecap or ReinforcementPdfKinds.MeshSchedule
            or ReinforcementPdfKinds.BarAssembly or ReinforcementPdfKinds.MeshOrder
            or ReinforcementPdfKinds.MeshRecap))
            throw new ArgumentException("Type de rapport PDF inconnu.", nameof(kind));
        // The mesh schedule, order and recap kinds take the mesh path.
        if (kind is ReinforcementPdfKinds.MeshSchedule or ReinforcementPdfKinds.MeshOrder
            or ReinforcementPdfKinds.MeshRecap)
            return new ReinforcementPdfReport(kind, Array.Empty<BarBendingScheduleRow>(),
                mesh.Where(r => elementKey is null || "family:" + r.Element == elementKey)
                    .OrderBy(r => r.Element, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(r => r.Handle, StringComparer.OrdinalIgnoreCase)
                    .ToArray());
        // elementKey is compared with the same Key used by Elements, so a choice from that list
        // matches its rows.
        var scoped = bars.Where(r => elementKey is null || Key(r) == elementKey);
        // With byElement the rows are grouped by element and then by mark. Otherwise they run by
        // mark, with element as the tie-break. Both orders ignore case.
        var ordered = byElement
            ? scoped.OrderBy(r => r.ElementGroup, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Mark, StringComparer.OrdinalIgnoreCase)
            : scoped.OrderBy(r => r.Mark, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.ElementGroup, StringComparer.OrdinalIgnoreCase);
        // The recap flag takes effect only for BarStatement, and it is dropped for every other bar
        // kind.
        return new ReinforcementPdfReport(kind, ordered.ToArray(), Array.Empty<MeshScheduleRow>())
        { ShowDimensions = dimensions, IncludeBarRecap = recap && kind == ReinforcementPdfKinds.BarStatement };
    }

    /// <summary>
    /// BarAssembly passes true to ScheduleCsv, while BarSchedule and BarStatement pass false.
    /// Unmatched kinds throw.
    /// </summary>
    public static string Csv(ReinforcementPdfReport report) => report.Kind switch
    {
        ReinforcementPdfKinds.Construction => ConstructiveRebarMaterials.Csv(report.Constructive),
        ReinforcementPdfKinds.BarSchedule => ReinforcementDetailing.ScheduleCsv(report.Bars, false),
        ReinforcementPdfKinds.BarRecap => ReinforcementDetailing.RecapCsv(report.Bars),
        ReinforcementPdfKinds.BarAssembly => ReinforcementDetailing.ScheduleCsv(report.Bars, true),
        ReinforcementPdfKinds.BarStatement => ReinforcementDetailing.ScheduleCsv(report.Bars, false),
        ReinforcementPdfKinds.MeshSchedule => MeshCutList.Csv(report.Mesh),
        ReinforcementPdfKinds.MeshOrder => ReinforcementDetailing.MeshCsv(report.Mesh),
        ReinforcementPdfKinds.MeshRecap => ReinforcementDetailing.MeshMaterialsCsv(report.Mesh),
        _ => throw new ArgumentException("Type de rapport PDF inconnu.", "kind"),
    };
}
