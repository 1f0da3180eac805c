using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GalbeTor.Core.Detailing;

/// <summary>
/// Proposes stock-lap windows that are then manually confirmed and exported.
/// Confirmation is context-bound so later edits require a fresh confirmation.
/// </summary>
public static class BeamLapProposal
{
    /// <summary>
    /// Builds the confirmation fingerprint from the current regulation rules plus the serialized
    /// beam. Name and cuts are blanked so renaming or moving a cut does not invalidate a
    /// confirmation. The stored approval is nulled so the hash never depends on itself.
    /// </summary>
    public static string Context(BeamDetailingPlan beam)
    {
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(RegulationRules.Current.Fingerprint() +
            JsonSerializer.Serialize(beam with
            {
                Name = "", Cuts = [],
                Stock = beam.Stock with { ApprovedLapContext = null }
            })));
        return Convert.ToHexString(digest);
    }

    /// <summary>
    /// Only proposed zones need confirmation. Any change to the rules or to hashed beam data makes
    /// the stored context differ and demands a new one.
    /// </summary>
    public static bool NeedsConfirmation(BeamDetailingPlan beam) =>
        beam.Stock.ProposedLapZones && beam.Stock.ApprovedLapContext != Context(beam);

    /// <summary>
    /// Records the context of the beam as it stands, so a later edit to hashed data reopens
    /// confirmation.
    /// </summary>
    public static BeamDetailingPlan Confirm(BeamDetailingPlan beam) =>
        beam with { Stock = beam.Stock with { ApprovedLapContext = Context(beam) } };

    /// <summary>
    /// Proposes lap windows for longitudinal bars longer than the available
    /// stock: the end quarters of each clear span for bottom bars and the
    /// middle half for top bars. The resulting preview must be confirmed
    /// before a lapped export. Existing zones are kept as they are.
    /// </summary>
    public static BeamDetailingPlan Propose(BeamDetailingPlan beam)
    {
        beam.Validate();
        // Existing zones, including manual ones, are never replaced, and the continuous U-shape
        // scheme gets no proposal.
        if (beam.Stock.Zones.Count > 0 || beam.Scheme == BeamDetailingSchemes.ContinuousUShape) return beam;
        // A bar counts as long when its centreline exceeds the smaller of the plan's stock length
        // and the regulation stock for its grade and diameter, less the allowance. For example,
        // 12000 and 11000 stock with a 100 allowance gives a 10900 threshold.
        var longBars = beam.BuildSources()
            .Where(s => s.Document.ReinforcementRole == ReinforcementRoles.LongitudinalBar &&
                BarPathMeasurements.CenterlineLengthMm(s.Document) >
                    Math.Min(beam.Stock.StockLengthMm,
                        RegulationRules.Current.StockLengthMm(s.Document.SteelGrade, s.Document.DiameterMm)) -
                        beam.Stock.AllowanceMm)
            .Select(s => beam.Bars.First(b => b.Id == s.Slot)).ToArray();
        var zones = new List<BeamLapZone>();
        foreach (string face in new[] { BeamDetailingPlan.FaceBottom, BeamDetailingPlan.FaceTop })
        {
            // Hand-edited bar shapes and diameters above the automatic lap limit are left out of
            // proposals.
            BeamBarGroup[] bars = longBars.Where(b => b.Face == face && b.EditedShape is null &&
                b.DiameterMm <= RegulationRules.Current.Detailing.AutomaticLapMaximumDiameterMm).ToArray();
            if (bars.Length == 0) continue;
            // One lap length per face, taken from the most demanding bar, so a window fits every
            // bar on that face.
            double required = bars.Max(b => BeamStockDetailing.LapLength(
                beam.Stock, b.DiameterMm, face == BeamDetailingPlan.FaceTop, beam.SteelGrade));
            foreach (var (left, right) in beam.ClearSpans())
            {
                // For a 4000 clear span, bottom windows are 0–1000 and 3000–4000 from the span
                // start, and the top window is 1000–3000.
                double width = right - left;
                (double start, double end)[] windows = face == BeamDetailingPlan.FaceBottom
                    ? [(left, left + width * 0.25), (right - width * 0.25, right)]
                    : [(left + width * 0.25, right - width * 0.25)];
                foreach (var (start, end) in windows)
                {
                    // A window is kept only if it is at least the lap length and some bar overlaps
                    // it by at least that much.
                    if (end - start < required ||
                        !bars.Any(b => Math.Min(end, b.EndMm) - Math.Max(start, b.StartMm) >= required)) continue;
                    zones.Add(new(face, start, end));
                }
            }
        }
        // With no usable window the plan is returned unchanged and stays unproposed.
        return zones.Count == 0 ? beam : beam with
        {
            Stock = beam.Stock with { Zones = zones, ProposedLapZones = true, ApprovedLapContext = null }
        };
    }
}
