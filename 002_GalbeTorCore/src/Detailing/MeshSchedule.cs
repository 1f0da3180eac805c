using System.Text.Json.Serialization;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>
/// One welded-fabric area element. The counts are computed over the element's whole area.
/// </summary>
public sealed record MeshScheduleRow(
    string Handle,
    string Element,
    string Location,
    string Product,
    string SteelGrade,
    int Sheets,
    double NetAreaM2,
    double InstalledAreaM2,
    double PurchasedAreaM2,
    double OverlapAreaM2,
    double CutoffsM2,
    double? PurchasedMassKg,
    double LapXmm,
    double LapYmm,
    double AngleDegrees,
    string ProductSource,
    string LapBasis)
{
    [JsonIgnore]
    public MeshAreaDocument? CuttingSource { get; init; }

    [JsonIgnore]
    public MeshLayout? CuttingLayout { get; init; }

    public string ProductId { get; init; } = string.Empty;

    public double StockLengthMm { get; init; }

    public double StockWidthMm { get; init; }

    /// <summary>
    /// Builds the schedule row for one element from its document and computed layout. Any regulation
    /// status is appended to the lap basis text rather than defined as another row column.
    /// </summary>
    public static MeshScheduleRow From(string handle, MeshAreaDocument document, MeshLayout layout)
    {
        // A null or empty status leaves the lap basis unchanged. Only a non-empty status is
        // appended after " / ".
        string? status = RegulationAuthority.MeshStatus(document);
        return new MeshScheduleRow(
            handle,
            document.ElementName,
            document.Options.Location,
            document.Product.Designation,
            document.Product.SteelGrade,
            // The ordered purchase is the stock sheet count, not the panel count. When the purchase
            // could not be planned the panel count is the honest fallback, since one panel is at
            // least one sheet.
            layout.CuttingPlan?.StockSheets ?? layout.Panels.Count,
            layout.NetAreaMm2 / 1_000_000.0,
            layout.InstalledAreaMm2 / 1_000_000.0,
            layout.PurchasedAreaMm2 / 1_000_000.0,
            layout.OverlapAreaMm2 / 1_000_000.0,
            layout.CutOffAreaMm2 / 1_000_000.0,
            document.Product.SheetMassKg * (layout.CuttingPlan?.StockSheets ?? layout.Panels.Count),
            document.Options.LapXmm,
            document.Options.LapYmm,
            layout.AngleDegrees,
            document.Product.SourceUrl,
            document.Options.LapBasis + (status is { Length: > 0 } ? " / " + status : string.Empty))
        {
            // These are set by initializer because they are not positional members. Cutting source
            // and layout are excluded from JSON, so serialized rows carry only the scheduled
            // values.
            CuttingSource = document,
            CuttingLayout = layout,
            ProductId = document.Product.Id,
            StockLengthMm = document.Product.LengthMm,
            StockWidthMm = document.Product.WidthMm
        };
    }

}

/// <summary>
/// A material total for one exact product, length and width. Sheets of different dimensions are
/// different cutting-stock members, so they are never merged.
/// </summary>
public sealed record MeshMaterialTotal(
    string Product,
    string Grade,
    double LengthMm,
    double WidthMm,
    int Sheets,
    double NetAreaM2,
    double PurchasedAreaM2,
    double? PurchasedMassKg,
    string Source)
{

    /// <summary>
    /// Output is ordered by product, grade, length, then width, so the list is stable regardless of
    /// input row order. Empty input yields an empty array.
    /// </summary>
    public static IReadOnlyList<MeshMaterialTotal> Build(IEnumerable<MeshScheduleRow> rows)
    {
        // Grouping on the product id, designation, grade, stock length, stock width and source
        // together means two rows share a total only when all six agree. A product that differs
        // only in sheet size or source stays a separate ordering line.
        return rows
            .GroupBy(r => (r.ProductId, r.Product, r.SteelGrade, r.StockLengthMm, r.StockWidthMm, r.ProductSource))
            .Select(g => new MeshMaterialTotal(
                g.Key.Product,
                g.Key.SteelGrade,
                g.Key.StockLengthMm,
                g.Key.StockWidthMm,
                g.Sum(r => r.Sheets),
                g.Sum(r => r.NetAreaM2),
                g.Sum(r => r.PurchasedAreaM2),
                g.Any(r => r.PurchasedMassKg is null)
                    ? (double?)null
                    : g.Sum(r => r.PurchasedMassKg!.Value),
                g.Key.ProductSource))
            .OrderBy(r => r.Product).ThenBy(r => r.Grade).ThenBy(r => r.LengthMm).ThenBy(r => r.WidthMm)
            .ToArray();
    }
}
