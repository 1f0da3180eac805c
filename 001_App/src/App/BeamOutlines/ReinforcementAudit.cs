using GalbeTor.Core.Detailing;

namespace App.BeamOutlines;

/// <summary>
/// The audit GALBETOR_BARAUDIT shows: unreadable hosts, regulation violations of each bar, and
/// section bars whose stirrup is missing or drawn more than once.
/// </summary>
internal static class ReinforcementAudit
{
    /// <param name="ownedCurves">Stirrup curves counted by the stirrup's entity id.</param>
    internal static IEnumerable<ReinforcementAuditFinding> Check(
        IEnumerable<ReinforcementAuditSource> sources, IReadOnlyDictionary<string, int> ownedCurves)
    {
        foreach (var source in sources)
        {
            string[] targets = [source.Handle];
            if (source.Bar is null)
            {
                yield return new ReinforcementAuditFinding("UNREADABLE", "Unreadable reinforcement",
                    source.Failure ?? "The record could not be read.", "Repair the bar with GALBETOR_BARREPAIR or draw it again.", targets)
                    { Severity = "Error" };
                continue;
            }
            // The failure of a bar that was read is its shape check; the regulation check still runs.
            if (source.Failure is not null)
                yield return new ReinforcementAuditFinding("GEOMETRY", "Bar and curve differ", source.Failure,
                    "Repair the bar with GALBETOR_BARREPAIR.", targets) { Severity = "Error" };
            IReadOnlyList<string> violations;
            try { violations = RegulationAuthority.BarViolations(source.Bar); }
            catch (ArgumentException ex) { violations = [ex.Message]; }
            foreach (var violation in violations)
                yield return new ReinforcementAuditFinding("REGULATION", "Regulation violation: " + source.Bar.Mark, violation,
                    "Edit the bar so that it complies.", targets) { Severity = "Error" };
            if (source.Bar.SectionReference is { } reference)
            {
                var count = ownedCurves.GetValueOrDefault(reference.StirrupEntityId);
                if (count == 0)
                    yield return new ReinforcementAuditFinding("STIRRUP_MISSING", "Stirrup not found",
                        "The section bar " + source.Bar.Mark + " refers to a stirrup that is not in the drawing.",
                        "Place the bar in an existing stirrup again.", targets);
                else if (count > 1)
                    yield return new ReinforcementAuditFinding("STIRRUP_AMBIGUOUS", "Stirrup drawn more than once",
                        "The section bar " + source.Bar.Mark + " refers to a stirrup drawn " + count + " times.",
                        "Erase the copies of the stirrup.", targets);
            }
        }
    }
}
