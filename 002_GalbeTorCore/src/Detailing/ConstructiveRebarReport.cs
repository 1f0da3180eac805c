/*
 * Sums the constructive bars marked for the materials list into one row per steel grade and
 * diameter, multiplying each bar's quantities by its catalogue count, and writes those rows as
 * CSV.
 */
namespace GalbeTor.Core.Detailing;

/// <summary>Summed quantities for constructive bars, grouped by steel grade and diameter.</summary>
public sealed record ConstructiveRebarTotal(
    string Grade, double DiameterMm, double NetLengthM, double GrossLengthM, double MassKg)
{
    public string RegulationStatus { get; init; } = "";
}

/// <summary>Aggregates constructive bars for the materials list.</summary>
public static class ConstructiveRebarMaterials
{
    /// <summary>Returns one row per steel grade and diameter using the catalogue's listed quantities.</summary>
    public static IReadOnlyList<ConstructiveRebarTotal> Build(
        IEnumerable<ConstructiveRebar> items, ElementCatalogue? catalogue = null)
    {
        // Validation runs before any lookup; with no catalogue every bar counts once.
        catalogue?.Validate();
        // Example: two bars of one grade and diameter, 2 m with count 3 and 4 m with no catalogue
        // entry, give 2·3 + 4·1 = 10 m net.
        return items.Where(x => x.IncludeInMaterials)
            .GroupBy(x => (x.SteelGrade, x.DiameterMm)).OrderBy(g => g.Key.SteelGrade).ThenBy(g => g.Key.DiameterMm)
            .Select(g => new ConstructiveRebarTotal(
                g.Key.SteelGrade, g.Key.DiameterMm,
                g.Sum(x => x.Quantity().NetLengthM * (catalogue?.Find(x.ElementId, x.ElementName)?.Count ?? 1)),
                g.Sum(x => x.Quantity().GrossLengthM * (catalogue?.Find(x.ElementId, x.ElementName)?.Count ?? 1)),
                g.Sum(x => x.Quantity().MassKg * (catalogue?.Find(x.ElementId, x.ElementName)?.Count ?? 1))) {
                // Each distinct, non-empty status appears once, joined by "; ".
                RegulationStatus = string.Join("; ", g.Select(RegulationAuthority.ConstructiveStatus)
                    .Where(s => s.Length > 0).Distinct())
            }).ToArray();
    }

    /// <summary>
    /// Numbers use the invariant culture so decimals stay as dots, and the status is quoted with
    /// inner quotes doubled so that it stays one field.
    /// </summary>
    public static string Csv(IEnumerable<ConstructiveRebarTotal> rows) =>
        "Aco,Diametro_mm,Comprimento_util_m,Comprimento_util_desenvolvido_m,Massa_kg,Norma_Fator\n" +
        string.Join("\n", rows.Select(r => FormattableString.Invariant(
            $"{r.Grade},{r.DiameterMm},{r.NetLengthM},{r.GrossLengthM},{r.MassKg}") +
            ",\"" + r.RegulationStatus.Replace("\"", "\"\"") + "\""));
}
