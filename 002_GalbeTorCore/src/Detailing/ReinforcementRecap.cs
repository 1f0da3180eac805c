/*
 * Collapses bar bending schedule rows into one total row per steel grade and diameter, ordered by
 * grade then diameter.
 */
namespace GalbeTor.Core.Detailing;

public sealed record ReinforcementRecapRow(string SteelGrade, double DiameterMm, int Pieces, double TotalLengthM, double EstimatedMassKg);

public static class ReinforcementRecap
{
    public static IReadOnlyList<ReinforcementRecapRow> Build(IEnumerable<BarBendingScheduleRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Diameters group by exact equality, and summed millimetres become metres, so 3000 and
        // 4500 mm give 7.5 m. Empty input gives an empty array.
        return rows.GroupBy(r => (r.SteelGrade, r.DiameterMm))
            .Select(group => new ReinforcementRecapRow(
                group.Key.SteelGrade,
                group.Key.DiameterMm,
                group.Sum(x => x.Quantity),
                group.Sum(x => x.TotalLengthMm) / 1000.0,
                group.Sum(x => x.EstimatedMassKg)))
            .OrderBy(x => x.SteelGrade, StringComparer.Ordinal)
            .ThenBy(x => x.DiameterMm)
            .ToArray();
    }
}
