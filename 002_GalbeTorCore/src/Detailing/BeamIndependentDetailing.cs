using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
namespace GalbeTor.Core.Detailing;
/// <summary>
/// Places every stock part's document as its own drawing: a stirrup goes to the first free
/// section cut inside its zone, or beside the first section when none is left; all other
/// bars go to the longitudinal origin.
/// </summary>
public static class BeamIndependentDetailing
{
    public static IReadOnlyList<BeamPlacedSource> Sources(BeamDetailingPlan beam, Point2 longitudinalOriginMm,
        IReadOnlyList<Point2> sectionOriginsMm, double drawingUnitMm) // justified: unit describes output sheet scale weight only; all DTO geometry stays in beam millimetres
    {
        beam.Validate();
        // Each cut needs exactly one section origin, because cut indices are also used to index
        // this list.
        if (sectionOriginsMm.Count != beam.Cuts.Count) throw new ArgumentException(Strings.Get(Key.BeamIndependentCutOriginsMismatchError));
        if (sectionOriginsMm.Append(longitudinalOriginMm).Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y)))
            throw new ArgumentException(Strings.Get(Key.BeamIndependentDetailingOriginsFiniteError));
        var placed = new List<BeamPlacedSource>();
        // This set holds cut indices already given to a stirrup, so each cut shows at most one
        // stirrup section.
        var occupied = new HashSet<int>();
        // Sloped flange slots have their own width, so horizontal pitch must clear
        // both cross-sections rather than only the rectangular web width.
        var wrappedStirrup = 0;
        foreach (var part in BeamStockDetailing.Build(beam, drawingUnitMm).Parts)
        {
            var source = part.Source;
            int selectedCut = -1;
            var origin = longitudinalOriginMm;
            var document = source.Document;
            // Only stirrups are placed at sections, and every other role keeps the longitudinal
            // origin.
            if (document.ReinforcementRole == Strings.Get(Key.BeamDetailingRoleStirrup))
            {
                var zone = beam.Zones.First(z => z.Id == source.Slot);
                // The first free cut whose station lies in the zone is used, with both zone ends
                // included.
                selectedCut = Enumerable.Range(0, beam.Cuts.Count)
                    .Where(i => !occupied.Contains(i) && beam.Cuts[i].StationMm >= zone.StartMm &&
                        beam.Cuts[i].StationMm <= zone.EndMm).DefaultIfEmpty(-1).First();
                if (selectedCut >= 0) { occupied.Add(selectedCut); origin = sectionOriginsMm[selectedCut]; }
                else origin = new Point2(sectionOriginsMm[0].X +
                    (++wrappedStirrup) * (Math.Max(beam.WidthMm, beam.FlangeWidthMm) + 500), sectionOriginsMm[0].Y);
                document = document with
                {
                    Distribution = source.StationsMm.Count < 2 ? null : new() // justified: successive stirrup stations share one grid; zero-width range bounds the section-local vocabulary
                    {
                        StartMm = longitudinalOriginMm,
                        EndMm = new(longitudinalOriginMm.X + beam.LengthMm, longitudinalOriginMm.Y),
                        StartOffsetMm = source.StationsMm[0],
                        EndOffsetMm = beam.LengthMm - source.StationsMm[^1],
                        ReferenceSide = Strings.Get(Key.BeamCuts),
                        Mode = Strings.Get(Key.StirrupDistributionCountMode),
                        Count = source.StationsMm.Count,
                        BottomExtentMm = beam.CoverMm + document.DiameterMm / 2,
                        TopExtentMm = beam.HeightMm - beam.CoverMm - document.DiameterMm / 2
                    },
                    ShowBeamOutline = selectedCut < 0
                };
            }
            // Committed documents are right-handed millimetres.
            document = document with { Segments = StirrupShapeFactory.Transform(document.Segments, origin, 0) };
            // Validation runs after the move into sheet position, so the geometry that gets
            // committed is the geometry that is checked.
            document.Validate();
            placed.Add(new(source.Slot, document, selectedCut, origin, part.ParentSlot));
        }
        return placed;
    }
}
