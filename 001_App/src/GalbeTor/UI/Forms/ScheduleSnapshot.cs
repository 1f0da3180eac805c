using System.Globalization;
using GalbeTor.Core.Detailing;
using Messages = Localization.Messages;
using Kinds = GalbeTor.Core.Detailing.ReinforcementPdfKinds;

namespace GalbeTor.UI.Forms;

/// <summary>
/// Builds the schedule tables of the schedules dialog from the Core's rows, scoped by the Core's
/// report selection. It needs no window, so a schedule refresh rebuilds placed tables with it.
/// </summary>
/// <remarks>
/// The kind a table records is the Core's report kind, except that mesh kinds carry Messages.bO()
/// in front and the constructive totals are Messages.bo(): the schedule build reads that prefix as
/// "meshes and no bars" and bo() as "neither".
/// </remarks>
internal static class ScheduleSnapshot
{
    /// <summary>The tables offered, by report kind, with their titles.</summary>
    internal static readonly IReadOnlyDictionary<string, string> Titles = new Dictionary<string, string>
    {
        [Kinds.BarSchedule] = "Bar bending schedule",
        [Kinds.BarStatement] = "Reinforcement details",
        [Kinds.BarAssembly] = "Shape cut list",
        [Kinds.BarRecap] = "Bill of material",
        [Kinds.MeshOrder] = "Mesh schedule",
        [Kinds.MeshSchedule] = "Mesh cut list",
        [Kinds.MeshRecap] = "Mesh material recap",
        [Kinds.Construction] = "Constructive rebar",
    };

    private static readonly string SketchHeader = Messages.DrawingReinforcement + " " + Messages.LengthSuffix;
    private const string CutHeader = "Cutting";

    /// <summary>The report kind a command's schedule mode opens on.</summary>
    internal static string ReportKind(string requested) =>
        requested == Messages.BarBendingScheduleMode() ? Kinds.BarSchedule
        : requested == Messages.BillOfMaterialMode() ? Kinds.BarRecap
        : requested == Messages.ShapeCutListMode() ? Kinds.BarAssembly
        : requested == Messages.ReinforcementDetailsMode() ? Kinds.BarStatement
        : requested == Messages.MeshMaterialRecapMode() ? Kinds.MeshRecap
        : requested == Messages.bO() ? Kinds.MeshSchedule
        : requested == Messages.bo() ? Kinds.Construction
        : requested.StartsWith(Messages.bO(), StringComparison.Ordinal) ? requested[Messages.bO().Length..]
        : requested;

    internal static bool IsMesh(string reportKind) => reportKind is Kinds.MeshOrder or Kinds.MeshSchedule or Kinds.MeshRecap;

    /// <summary>The kind a table records for the report kind.</summary>
    internal static string SelectionKind(string reportKind) =>
        reportKind == Kinds.Construction ? Messages.bo() : IsMesh(reportKind) ? Messages.bO() + reportKind : reportKind;

    /// <summary>The table of the selection: its kind, element (empty for all), ordering by element (Group not 0), sketch dimensions and recap.</summary>
    internal static DrawingSchedule Build(ScheduleSelection selection, IReadOnlyList<BarBendingScheduleRow> bars,
        IReadOnlyList<MeshScheduleRow> meshes, IReadOnlyList<ConstructiveRebarTotal> totals)
    {
        string kind = ReportKind(selection.Kind);
        string? element = string.IsNullOrEmpty(selection.ElementKey) ? null : selection.ElementKey;
        ReinforcementPdfReport report = kind == Kinds.Construction
            ? new ReinforcementPdfReport(kind, [], []) { Constructive = totals }
            : ReinforcementReportSelection.Select(kind, bars, meshes, element, selection.Group != 0, selection.Dimensions, selection.Recap);
        DrawingSchedule table = kind switch
        {
            Kinds.BarSchedule or Kinds.BarStatement or Kinds.BarAssembly => BarTable(kind, report.Bars),
            Kinds.BarRecap => RecapTable(report.Bars),
            Kinds.MeshOrder => MeshTable(report.Mesh),
            Kinds.MeshSchedule => CutTable(report.Mesh),
            Kinds.MeshRecap => MeshRecapTable(report.Mesh),
            _ => ConstructionTable(report.Constructive),
        };
        string? scope = element is null ? null : ReinforcementReportSelection.Elements(IsMesh(kind), bars, meshes).FirstOrDefault(c => c.Key == element)?.Label;
        return table with
        {
            Title = Titles[kind] + (scope is null ? "" : " - " + scope),
            ShowDimensions = selection.Dimensions,
            Selection = selection,
            Recap = report.IncludeBarRecap ? RecapTable(report.Bars) : null,
        };
    }

    private static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>The sketch column's text, in place of which the placed table draws the sketch.</summary>
    private static string Sketch(BarBendingScheduleRow row) => string.Join(" | ", row.Dimensions.Select(d => d.Label + " = " + N(d.LengthMm)));

    /// <summary>A table with its title set by the caller; sketch and cutting columns are three times as wide.</summary>
    private static DrawingSchedule Table(string title, string[] headers, IEnumerable<DrawingScheduleRow> rows, string totals) =>
        new(title, headers, headers.Select(h => h == SketchHeader || h == CutHeader ? 3.0 : 1.0).ToArray(), rows.ToArray(), totals, false);

    private static DrawingSchedule BarTable(string kind, IReadOnlyList<BarBendingScheduleRow> bars) => Table(Titles[kind],
        kind switch
        {
            Kinds.BarSchedule => ["Mark", "Member", "Steel", "Diameter mm", "Cut m", "Qty", "Total m", "Mass kg", "Cutting status"],
            Kinds.BarStatement => ["Mark", "Member", "Steel", "Diameter mm", SketchHeader, "Cut m", "Qty", "Total m", "Mass kg"],
            _ => ["Mark", "Member", "Steel", "Diameter mm", "Shape", SketchHeader, "Cut m", "Qty", "Cutting status"],
        },
        bars.Select(r => new DrawingScheduleRow(kind switch
        {
            Kinds.BarSchedule => [r.Mark, r.ElementGroup, r.SteelGrade, N(r.DiameterMm), N(r.CenterlineLengthMm / 1000), r.Quantity.ToString(CultureInfo.InvariantCulture), N(r.TotalLengthMm / 1000), N(r.EstimatedMassKg), r.CuttingStatus],
            Kinds.BarStatement => [r.Mark, r.ElementGroup, r.SteelGrade, N(r.DiameterMm), Sketch(r), N(r.CenterlineLengthMm / 1000), r.Quantity.ToString(CultureInfo.InvariantCulture), N(r.TotalLengthMm / 1000), N(r.EstimatedMassKg)],
            _ => [r.Mark, r.ElementGroup, r.SteelGrade, N(r.DiameterMm), r.Shape, Sketch(r), N(r.CenterlineLengthMm / 1000), r.Quantity.ToString(CultureInfo.InvariantCulture), r.CuttingStatus],
        }, r)),
        $"Total: {N(bars.Sum(r => r.TotalLengthMm) / 1000)} m, {N(bars.Sum(r => r.EstimatedMassKg))} kg");

    private static DrawingSchedule RecapTable(IReadOnlyList<BarBendingScheduleRow> bars)
    {
        IReadOnlyList<ReinforcementRecapRow> recap = ReinforcementRecap.Build(bars);
        return Table(Titles[Kinds.BarRecap], ["Steel", "Diameter mm", "Qty", "Total m", "Mass kg"],
            recap.Select(r => new DrawingScheduleRow([r.SteelGrade, N(r.DiameterMm), r.Pieces.ToString(CultureInfo.InvariantCulture), N(r.TotalLengthM), N(r.EstimatedMassKg)])),
            $"Total: {N(recap.Sum(r => r.EstimatedMassKg))} kg");
    }

    private static DrawingSchedule MeshTable(IReadOnlyList<MeshScheduleRow> meshes) => Table(Titles[Kinds.MeshOrder],
        ["Host", "Member", "Location", "Product", "Steel", "Sheets", "Net m²", "Purchased m²", "Mass kg"],
        meshes.Select(r => new DrawingScheduleRow([r.Handle, r.Element, r.Location, r.Product, r.SteelGrade, r.Sheets.ToString(CultureInfo.InvariantCulture),
            N(r.NetAreaM2), N(r.PurchasedAreaM2), r.PurchasedMassKg is { } m ? N(m) : "n/a"])),
        $"Total: {meshes.Sum(r => r.Sheets)} sheets, {N(meshes.Sum(r => r.PurchasedMassKg ?? 0))} kg");

    /// <summary>One row per stock sheet of the Core's cut list; the sheet is drawn in the second column.</summary>
    private static DrawingSchedule CutTable(IReadOnlyList<MeshScheduleRow> meshes)
    {
        IReadOnlyList<MeshCutListEntry> entries = MeshCutList.Build(meshes);
        return Table(Titles[Kinds.MeshSchedule], ["Area", CutHeader, "Product", "Sheet", "Repetitions", "Pieces"],
            entries.Select(e => new DrawingScheduleRow([e.Area.Handle, "", e.Area.Product, e.Sheet.ToString(CultureInfo.InvariantCulture),
                e.Repetitions.ToString(CultureInfo.InvariantCulture), e.Dimensions], Cut: e)),
            $"Total: {entries.Count} stock sheets");
    }

    private static DrawingSchedule MeshRecapTable(IReadOnlyList<MeshScheduleRow> meshes)
    {
        IReadOnlyList<MeshMaterialTotal> recap = MeshMaterialTotal.Build(meshes);
        return Table(Titles[Kinds.MeshRecap], ["Product", "Steel", "Length mm", "Width mm", "Sheets", "Net m²", "Purchased m²", "Mass kg"],
            recap.Select(r => new DrawingScheduleRow([r.Product, r.Grade, N(r.LengthMm), N(r.WidthMm), r.Sheets.ToString(CultureInfo.InvariantCulture),
                N(r.NetAreaM2), N(r.PurchasedAreaM2), r.PurchasedMassKg is { } m ? N(m) : "n/a"])),
            $"Total: {recap.Sum(r => r.Sheets)} sheets, {N(recap.Sum(r => r.PurchasedMassKg ?? 0))} kg");
    }

    private static DrawingSchedule ConstructionTable(IReadOnlyList<ConstructiveRebarTotal> totals) => Table(Titles[Kinds.Construction],
        ["Steel", "Diameter mm", "Net m", "Gross m", "Mass kg", "Regulation"],
        totals.Select(r => new DrawingScheduleRow([r.Grade, N(r.DiameterMm), N(r.NetLengthM), N(r.GrossLengthM), N(r.MassKg), r.RegulationStatus])),
        $"Total: {N(totals.Sum(r => r.MassKg))} kg");
}
