/*
 * Multiplies schedule rows by the catalogued element count, matched by id first and then by name,
 * and leaves rows with no matching element unscaled.
 */
namespace GalbeTor.Core.Detailing;

/// <summary>Schedule rows multiplied by the number of identical elements the catalogue lists.</summary>
public static class ElementSpecification
{
    public static BarBendingScheduleRow Total(BarBendingScheduleRow row, ElementCatalogue catalogue)
    {
        // With Count 3, a row of 4 bars, 12000 mm total and 9 kg becomes 12 bars, 36000 mm and 27
        // kg.
        int count = catalogue.Find(row.ElementId, row.ElementGroup)?.Count ?? 1;
        return row with { Quantity = row.Quantity * count, TotalLengthMm = row.TotalLengthMm * count, EstimatedMassKg = row.EstimatedMassKg * count };
    }

    public static MeshScheduleRow Total(MeshScheduleRow row, ElementCatalogue catalogue, string? elementId = null)
    {
        // The caller supplies the id, and the row's Element is tried as the name.
        int count = catalogue.Find(elementId, row.Element)?.Count ?? 1;
        return row with
        {
            Sheets = row.Sheets * count, NetAreaM2 = row.NetAreaM2 * count, InstalledAreaM2 = row.InstalledAreaM2 * count,
            PurchasedAreaM2 = row.PurchasedAreaM2 * count, OverlapAreaM2 = row.OverlapAreaM2 * count, CutoffsM2 = row.CutoffsM2 * count,
            PurchasedMassKg = row.PurchasedMassKg * count
        };
    }
}
