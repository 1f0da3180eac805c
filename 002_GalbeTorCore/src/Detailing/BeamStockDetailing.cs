/*
 * Turns a beam detailing plan into stock bar pieces and lap placements, using lap and anchorage
 * lengths from the regulation rules. Build checks the options and zones first. It then keeps each
 * bar that fits within one stock cut as a whole part, and splits each over-long straight bar into
 * overlapping pieces. Lap centres come from PlaceLaps, which works over free intervals handled by
 * Merge, Intersect and Subtract. Bars in a row are split in staggered batches, and laps already
 * placed on the same face are kept as a shared record while the loop runs. The finished result is
 * checked last, first for clear gaps at each lapped station and then for the share of lapped bar
 * area.
 */
using System.Security.Cryptography;
using System.Text;
using GalbeTor.Core.Persistence;

namespace GalbeTor.Core.Detailing;

/// <summary>Automatic beam lap placement using regulation-derived lap lengths and stock lengths.</summary>
public static class BeamStockDetailing
{
    /// <summary>
    /// Top bars always get poor bond, while bottom bond comes from the current lap inputs; bar and
    /// anchorage stresses are each taken from their own input set for the grade.
    /// </summary>
    public static BeamStockOptions Defaults(string grade = "B500B")
    {
        var rules = RegulationRules.Current;
        var laps = rules.Laps;
        return new BeamStockOptions {
            ConcreteFckMpa = laps.ConcreteFckMpa,
            BarStressMpa = rules.DesignStressMpa(grade, laps),
            GammaC = laps.GammaC,
            AlphaCt = laps.AlphaCt,
            BottomGoodBond = laps.GoodBond,
            TopGoodBond = false,
            AnchorageInputs = rules.Anchoring,
            AnchorageStressMpa = rules.DesignStressMpa(grade, rules.Anchoring)
        };
    }

    /// <summary>Regulation lap length, rounded up [mm].</summary>
    public static double LapLength(BeamStockOptions options, double diameter, bool top, string grade = "B500B")
    {
        // The options only supply the good-bond flag for the chosen face; Math.Ceiling turns a
        // computed 612.3 mm into 613 mm.
        var lap = RegulationAuthority.Lap(diameter, grade, top ? options.TopGoodBond : options.BottomGoodBond, 100);
        return Math.Ceiling(lap.RequiredLengthMm);
    }

    /// <summary>Regulation anchorage length for top/bottom reinforcement, rounded up [mm].</summary>
    public static double AnchorageReference(BeamStockOptions options, double diameter, bool top, string grade = "B500B")
    {
        // As with LapLength, the options only pick the bond flag, and the result is rounded up to
        // a whole millimetre.
        var anchorage = RegulationAuthority.Anchorage(diameter, grade, true, top ? options.TopGoodBond : options.BottomGoodBond);
        return Math.Ceiling(anchorage.RequiredLengthMm);
    }

    /// <summary>
    /// Returns a new plan and leaves the given one unchanged; only the zone with a matching Id gets
    /// the moved boundary.
    /// </summary>
    public static BeamDetailingPlan MoveZoneBoundary(BeamDetailingPlan beam, string id, bool start, double station)
    {
        if (!double.IsFinite(station)) throw new ArgumentException(GalbeTorText.Tr("Bindirme bölge sınırı sonlu olmalı.", "Lap zone boundary must be finite."));
        var zone = beam.Stock.Zones.FirstOrDefault(z => z.Id == id) ?? throw new ArgumentException(GalbeTorText.Tr("Bindirme bölgesi yok.", "Lap zone was not found."));
        // A zone at least 1 mm wide keeps the start range [0, End-1] from being empty, so
        // Math.Clamp does not throw on that side.
        if (zone.EndMm - zone.StartMm < 1) throw new ArgumentException(GalbeTorText.Tr("Bindirme bölgesi aşırı daralamaz.", "A lap zone cannot shrink below its minimum."));
        // The station is rounded to a whole millimetre and held 1 mm away from the opposite
        // boundary; for a zone 2000..3000, moving the start to 3500.4 gives 3500, clamped to 2999.
        double moved = Math.Clamp(Math.Round(station, 0, MidpointRounding.AwayFromZero), start ? 0 : zone.StartMm + 1, start ? zone.EndMm - 1 : beam.LengthMm);
        return beam with { Stock = beam.Stock with { Zones = beam.Stock.Zones.Select(z => z.Id == id ? (start ? z with { StartMm = moved } : z with { EndMm = moved }) : z).ToArray() } };
    }

    /// <summary>
    /// The id is built from the SHA-256 of "entityId:batch:index", and its first 16 bytes become
    /// the Guid. The same parent, batch and piece index therefore always give the same child id
    /// when the plan is rebuilt.
    /// </summary>
    private static string ChildEntityId(string entityId, int batch, int index)
    {
        var h = SHA256.HashData(Encoding.UTF8.GetBytes($"{entityId}:{batch}:{index}"));
        return new Guid(h.AsSpan(0, 16).ToArray()).ToString("D");
    }

    /// <summary>Generates stock bars and lap placements at the requested unit scale.</summary>
    public static BeamStockResult Build(BeamDetailingPlan beam, double unit = 1)
    {
        beam.Validate();
        var o = RegulationAuthority.BeamOptions(beam.Stock, beam.SteelGrade);
        // The stock length must lie in 1..100000 mm and the allowance in 0..100 mm, and the
        // allowance must be shorter than the stock, so the usable cut stays positive.
        if (o is null || !double.IsFinite(o.StockLengthMm) || o.StockLengthMm is < 1 or > 100000 || !double.IsFinite(o.AllowanceMm) || o.AllowanceMm is < 0 or > 100 || o.AllowanceMm >= o.StockLengthMm) throw new ArgumentException(GalbeTorText.Tr("Geçersiz stok boyu ya da bindirme tamponu.", "Invalid stock length or lap allowance."));
        // Both results are discarded, so these two calls only matter if the lap calculation throws
        // for this grade; that happens before any part is built.
        LapLength(o, 16, false, beam.SteelGrade);
        LapLength(o, 16, true, beam.SteelGrade);
        // Every zone must be on the top or bottom face, be finite, lie within 0..LengthMm, have
        // positive width and carry a Guid id, and no id may repeat.
        if (o.Zones == null || o.Zones.Count > 100 || o.Zones.Any(z => z is null || z.Face is not (LandsConstants.TopFace or LandsConstants.BottomFace) || !double.IsFinite(z.StartMm) || !double.IsFinite(z.EndMm) || z.StartMm < 0 || z.EndMm > beam.LengthMm || z.EndMm <= z.StartMm || !Guid.TryParse(z.Id, out _)) || o.Zones.Select(z => z.Id).Distinct().Count() != o.Zones.Count) throw new ArgumentException(GalbeTorText.Tr("Bindirme bölgeleri geçersiz.", "Invalid lap zones."));
        if (BeamLapProposal.NeedsConfirmation(beam)) throw new ArgumentException(GalbeTorText.Tr("Düşük donatı oranlı veya bölge adedi kısıtlı çakma bir öneri var; onaylayınız.", "Confirm the warning row or reduced lap-zone step proposal first."));
        var parts = new List<BeamStockPart>();
        var laps = new List<BeamLap>();
        // Keyed by face, this holds the centre and lap length of every lap placed so far, so later
        // rows on the same face can keep clear of them.
        var finalLaps = new Dictionary<string, List<(double Centre, double Length)>>(StringComparer.Ordinal);
        // All existing bar and zone marks, compared without case, so that no generated child mark
        // can repeat one of them.
        var marks = beam.Bars.Select(b => b.Mark).Concat(beam.Zones.Select(z => z.Mark)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var source in beam.BuildSources(unit))
        {
            var d0 = source.Document;
            // The usable cut is the smaller of the plan's and the regulation's stock length, minus
            // the allowance; for example min(12000, 12000) - 50 = 11950 mm.
            double maximumStockCut = Math.Min(o.StockLengthMm, RegulationRules.Current.StockLengthMm(
                d0.SteelGrade, d0.DiameterMm)) - o.AllowanceMm;
            // A bar without the TransverseRole role cannot be split here, so it must fit within
            // one cut or the build fails.
            if (d0.ReinforcementRole != BarCurveDocument.TransverseRole && BarPathMeasurements.CenterlineLengthMm(d0) > maximumStockCut + 1e-7)
                throw new ArgumentException($"{d0.Mark} {GalbeTorText.Tr("boyu çubuk payı yönetmelik sınırlarını aşıyor.", "is outside the stock-length regulation.")}");
            // A bar that fits becomes one part covering lanes 0..Quantity-1, with batch -1 to mark
            // that it is not split; only over-long TransverseRole bars go on to the split branch.
            if (d0.ReinforcementRole != BarCurveDocument.TransverseRole || BarPathMeasurements.CenterlineLengthMm(d0) <= maximumStockCut + 1e-7)
                parts.Add(new BeamStockPart(source, source.Slot, 0, d0.Quantity, -1));
            else
            {
                if (d0.DiameterMm > RegulationRules.Current.Detailing.AutomaticLapMaximumDiameterMm)
                    throw new ArgumentException($"{d0.Mark} {GalbeTorText.Tr("çapı otomatik bindirme sınırını aşıyor", "exceeds the automatic lap diameter limit")} ({RegulationRules.Current.Detailing.AutomaticLapMaximumDiameterMm:0.#} mm).");
                var row = beam.Bars.First(b => b.Id == source.Slot);
                // Only bars with a straight horizontal body are split automatically.
                var hooks = BarEndHookEditor.Read(d0);
                // Splitting needs exactly one Line body running in +X at a constant Y, so that
                // each piece can be rebuilt as a plain horizontal segment.
                if (hooks.Body.Count != 1 || hooks.Body[0].Kind != "Line" || Math.Abs(hooks.Body[0].EndMm.Y - hooks.Body[0].StartMm.Y) > 1e-6 || hooks.Body[0].EndMm.X <= hooks.Body[0].StartMm.X)
                    throw new ArgumentException($"{row.Mark} gövde rotası düz yatay yatak olmalı.");
                double lap = LapLength(o, d0.DiameterMm, row.Face == LandsConstants.TopFace, beam.SteelGrade);
                double bodyStart = hooks.Body[0].StartMm.X, bodyEnd = hooks.Body[0].EndMm.X, level = hooks.Body[0].StartMm.Y;
                // When a hook is present, the length of the first two or last two segments counts
                // against the cut length of the end piece.
                double startHookTangent = hooks.StartDegrees > 0 ? d0.Segments.Take(2).Sum(BarBodyOperations.SegmentLength) : 0;
                double finishHookTangent = hooks.FinishDegrees > 0 ? d0.Segments.TakeLast(2).Sum(BarBodyOperations.SegmentLength) : 0;
                // Each same-face zone is shrunk by half a lap at both ends, so the whole lap stays
                // inside it; zone 2000..4000 with an 800 mm lap allows centres in 2400..3600.
                var allowed = Merge(o.Zones.Where(z => z.Face == row.Face).Select(z => new Interval(z.StartMm + lap / 2, z.EndMm - lap / 2)));
                if (allowed.Count == 0) throw new ArgumentException($"{row.Mark} {row.Face} ({lap:0.##} mm) için yerleştirilebilir bindirme bölgesi yok.");
                var accumulated = new List<double>();
                double marginalPercent = RegulationRules.Current.Detailing.LapMultilayerMaximumPercent;
                // With staggering, each batch holds floor(count × percent / 100) bars, but at
                // least 1; for 5 bars at 50% that gives 2, so the batches hold 2, 2 and 1 bars.
                int perBatch = o.Stagger && row.Count > 1 ? Math.Max(1, (int)Math.Floor(row.Count * marginalPercent / 100.0)) : row.Count;
                int batches = (row.Count + perBatch - 1) / perBatch, markBase = 0;
                for (int batch = 0; batch < batches; batch++)
                {
                    int batchCount = Math.Min(perBatch, row.Count - markBase);
                    var available = allowed.ToList();
                    // Laps from earlier batches of the same row block a window of ±factor×lap
                    // around their centres.
                    foreach (double previous in accumulated) available = Subtract(available, previous - RegulationRules.Current.Detailing.LapStaggerSeparationFactor * lap, previous + RegulationRules.Current.Detailing.LapStaggerSeparationFactor * lap);
                    if (o.Stagger && beam.Bars.Count(b => b.Face == row.Face) > 1 && finalLaps.TryGetValue(row.Face, out var occupied))
                        foreach (var (centre, length) in occupied)
                        {
                            // The centre spacing needed between two laps of different lengths; for
                            // 800 and 600 with factor 1.3 it is 700 + 0.3×800 = 940 mm.
                            double spacing = (lap + length) / 2 +
                                (RegulationRules.Current.Detailing.LapStaggerSeparationFactor - 1) *
                                Math.Max(lap, length);
                            available = Subtract(available, centre - spacing, centre + spacing);
                        }
                    IReadOnlyList<double> batchLaps;
                    try { batchLaps = PlaceLaps(bodyStart, bodyEnd, lap, startHookTangent, finishHookTangent, maximumStockCut, available); }
                    catch (ArgumentException ex) {
                        // The error is prefixed with the row mark and the batch letter, A for
                        // batch 0, B for batch 1, and so on.
                        throw new ArgumentException($"{row.Mark} {GalbeTorText.Tr("grubu", "batch")} {(char)('A' + batch)}: {ex.Message}", ex);
                    }
                    accumulated.AddRange(batchLaps);
                    if (!finalLaps.TryGetValue(row.Face, out var faceLaps))
                        finalLaps.Add(row.Face, faceLaps = new());
                    faceLaps.AddRange(batchLaps.Select(c => (c, lap)));
                    foreach (double c in batchLaps)
                        laps.Add(new BeamLap(row.Id, batch, c - lap / 2, c + lap / 2, lap));
                    // The number of pieces is one more than the number of laps; piece i runs from
                    // the start of lap i-1 to the end of lap i, so neighbouring pieces overlap by
                    // exactly one lap length.
                    for (int i = 0; i <= batchLaps.Count; i++)
                    {
                        // With the body at 0..20000 and one 800 mm lap centred at 10000, the
                        // pieces are 0..10400 and 9600..20000.
                        double seg0 = i == 0 ? bodyStart : batchLaps[i - 1] - lap / 2;
                        double seg1 = i == batchLaps.Count ? bodyEnd : batchLaps[i] + lap / 2;
                        // The mark is the row mark, then the batch letter, then the 1-based piece
                        // number, such as row B1, batch 0, piece 0 giving "B1A1".
                        string childMark = $"{row.Mark}{(char)('A' + batch)}{i + 1}";
                        if (!marks.Add(childMark)) throw new ArgumentException(GalbeTorText.Tr("Üretilen çubuk işareti çakıştı: ", "The generated bar mark already exists: ") + childMark + ". Tüm işaretleri değiştirin.");
                        var segment = new[] { new BarPathSegment { Kind = "Line", StartMm = new GalbeTor.Geometry.Point2(seg0, level), EndMm = new GalbeTor.Geometry.Point2(seg1, level) } };
                        // Only the first piece keeps the start hook and only the last keeps the
                        // finish hook; inner pieces are built with 0° ends.
                        var toggles = BarEndHookEditor.Build(
                            segment,
                            d0.DiameterMm,
                            i == 0 ? hooks.StartDegrees : 0,
                            i == batchLaps.Count ? hooks.FinishDegrees : 0,
                            hooks.MirrorStart,
                            hooks.MirrorFinish,
                            ReinforcementAnchorageRole.StirrupLink,
                            d0.StartHookTailMm,
                            d0.FinishHookTailMm);
                        var child = d0 with {
                            EntityId = ChildEntityId(d0.EntityId, batch, i),
                            Mark = childMark,
                            Quantity = batchCount,
                            Segments = toggles
                        };
                        child.StartHookDegrees = i == 0 ? hooks.StartDegrees : 0;
                        child.FinishHookDegrees = i == batchLaps.Count ? hooks.FinishDegrees : 0;
                        // Hook tails belong only to the stock pieces at the outer ends.
                        child.StartHookTailMm = i == 0 ? d0.StartHookTailMm : null;
                        child.FinishHookTailMm = i == batchLaps.Count ? d0.FinishHookTailMm : null;
                        // Section links and distribution data are cleared, so that no piece keeps
                        // the parent's section or spread data.
                        child.SectionReference = null;
                        child.SectionBars = Array.Empty<SectionBarSource>();
                        child.BarDistribution = null;
                        child.Distribution = null;
                        child.Description = $"{beam.Name} {row.Mark}{(char)('A' + batch)} stock part, lap {lap:0.##} mm, concrete {o.ConcreteFckMpa:0.##}/stress {o.BarStressMpa:0.#}, safety {o.GammaC:0.#}, factor {o.AlphaCt:0.#}, goodBond={(row.Face == LandsConstants.TopFace ? o.TopGoodBond : o.BottomGoodBond)}, stockLength={o.StockLengthMm:0.##}. Structural cutting and fabrication are outside this editor.";
                        child.Validate();
                        if (BarPathMeasurements.CenterlineLengthMm(child) > maximumStockCut + .00001)
                            throw new InvalidOperationException("A whole stock part exceeds its regulation-driven stock length.");
                        // The piece covers lanes markBase..markBase+batchCount-1 of the parent
                        // row, and SectionPoints and the checks later match lanes against this
                        // range.
                        parts.Add(new BeamStockPart(new BeamSource(child.EntityId, child, Array.Empty<double>()), row.Id, markBase, batchCount, batch));
                        if (parts.Count > 5000) throw new ArgumentException("Resulting lap stock exceeds the safe editor limit; shorten the beam or increase stock length.");
                    }

                    // Lanes are handed out in order, so batch 0 takes the first lanes, batch 1 the
                    // next, and so on.
                    markBase += batchCount;
                }
            }
        }
        var result = new BeamStockResult(parts, laps);
        // The clearance check runs before the lap-share check, and either one throws to reject the
        // whole result.
        ValidateSectionClearances(beam, result);
        ValidateLapShare(beam, result);
        return result;
    }

    /// <summary>Builds the section bar positions at the given station from the lapped stock pieces;
    /// the plan is not changed.</summary>
    public static IReadOnlyList<BeamSectionPoint> SectionPoints(BeamDetailingPlan beam, double station, BeamStockResult result)
    {
        var points = new List<BeamSectionPoint>();
        foreach (var row in beam.Bars)
            for (int lane = 0; lane < row.Count; lane++)
            {
                // Each part covering this lane is intersected with the vertical line at the
                // station, and each crossing Y is paired with its part.
                var crossings = result.Parts.Where(p => p.ParentSlot == row.Id && lane >= p.FirstLane && lane < p.FirstLane + p.LaneCount)
                    .SelectMany(p => BeamDetailingPlan.Intersections(p.Source.Document.Segments, station).Select(y => (Part: p, Y: y))).ToArray();
                double x = beam.BarX(row, lane);
                for (int j = 0; j < crossings.Length; j++)
                    points.Add(new BeamSectionPoint(crossings[j].Part.Source.Slot, crossings[j].Part.Source.Document.Mark, row.DiameterMm,
                        new GalbeTor.Geometry.Point2(x + (j == 0 ? 0 : lane == row.Count - 1 ? -row.DiameterMm : row.DiameterMm), crossings[j].Y))
                    { ParentSlot = row.Id, Lane = lane });
            }
        return points;
    }

    private readonly record struct Interval(double Lo, double Hi);

    /// <summary>
    /// Intervals with Lo above Hi + 1e-7 are dropped, and the rest are sorted and fused where they
    /// overlap or touch; [0,5], [4,9], [12,15] becomes [0,9], [12,15].
    /// </summary>
    private static List<Interval> Merge(IEnumerable<Interval> intervals)
    {
        var result = new List<Interval>();
        foreach (var e in intervals.Where(v => v.Lo <= v.Hi + 1e-7).OrderBy(v => v.Lo))
        {
            var item = e with { Hi = Math.Max(e.Lo, e.Hi) };
            if (result.Count > 0 && item.Lo <= result[^1].Hi + 1e-7)
                result[^1] = new Interval(result[^1].Lo, Math.Max(result[^1].Hi, item.Hi));
            else result.Add(item);
        }
        return result;
    }

    private static List<Interval> Intersect(IEnumerable<Interval> first, IEnumerable<Interval> second)
        => Merge(first.SelectMany(x => second.Select(y => new Interval(Math.Max(x.Lo,y.Lo), Math.Min(x.Hi,y.Hi)))));

    private static List<Interval> Subtract(List<Interval> intervals, double start, double end)
        {
            double lo = start;
            double hi = end;
            // The open window (lo, hi) is removed, splitting any interval it overlaps; [0,10]
            // minus (3,6) gives [0,3] and [6,10]. An empty side ends up with Lo > Hi and is
            // dropped by Merge.
            return Merge(intervals.SelectMany(x => x.Hi <= lo || x.Lo >= hi ? new[] { x } : new[] {
            new Interval(x.Lo, Math.Min(x.Hi, lo)),
            new Interval(Math.Max(x.Lo, hi), x.Hi) }));
        }

    private static IReadOnlyList<double> PlaceLaps(double bodyStart, double bodyEnd, double lap, double startHook, double finishHook, double maximumStockCut, List<Interval> allowed)
    {
        // Lap centres are kept half a lap plus 0.001 mm inside the body, so every lap lies fully
        // on it.
        allowed = Intersect(allowed, [new Interval(bodyStart + lap / 2 + .001, bodyEnd - lap / 2 - .001)]);
        // The first centre has to keep the first piece, including its start hook, within the cut,
        // so c ≤ bodyStart + cut - startHook - lap/2.
        var initial = Intersect(allowed, [new Interval(bodyStart + lap / 2 + .001, bodyStart + maximumStockCut - startHook - lap / 2)]);
        var accepted = new List<List<Interval>>();
        // Step is the largest centre gap that keeps a middle piece within the cut, and minStep the
        // smallest allowed. Pitch is the lowest last centre that keeps the final piece within the
        // cut.
        double step = maximumStockCut - lap, minStep = RegulationRules.Current.Detailing.LapStaggerSeparationFactor * lap, pitch = bodyEnd + lap / 2 + finishHook - maximumStockCut;
        var state = initial;
        // Each state is the set of reachable centres for the next lap; at most 128 laps are tried.
        for (int guard = 0; guard < 128 && state.Count > 0; guard++)
        {
            accepted.Add(state);
            if (state[^1].Hi >= pitch - 1e-7)
            {
                // The highest reachable centre is taken, then the highest earlier centre inside
                // [pos-step, pos-minStep] is picked one state at a time, going backwards. For a
                // 0..30000 body with a 11950 cut, an 800 lap and factor 1.3, this gives the
                // centres 11550 and 22700.
                double pos = state[^1].Hi;
                var result = new List<double> { pos };
                for (int j = accepted.Count - 2; j >= 0; j--)
                {
                    var choices = Intersect(accepted[j], [new Interval(pos - step, pos - minStep)]);
                    if (choices.Count == 0) throw new InvalidOperationException(GalbeTorText.Tr("Çıtalı bindirme yerleştirme sonucu doğrulanamadı.", "Lap layout validation failed unexpectedly."));
                    pos = choices[^1].Hi; result.Add(pos);
                }
                result.Reverse(); return result;
            }
            // When step is smaller than minStep no further lap can be added, so the search ends in
            // failure.
            if (step < minStep - 1e-7) break;
            // Every reachable centre moves forward by between minStep and step, and the result is
            // limited to the allowed intervals.
            state = Intersect(allowed, state.Select(x => new Interval(x.Lo + minStep, x.Hi + step)));
        }
        throw new ArgumentException(GalbeTorText.Tr("Taslak kurallar gerçekleştirilmeyen gerçek bindirme çıkarsanmiyor.", "Theoretical lap could not be placed in the drafting body area."));
    }

    private static void ValidateLapShare(BeamDetailingPlan beam, BeamStockResult stock)
    {
        var result = stock;
        foreach (var face in new[] { LandsConstants.TopFace, LandsConstants.BottomFace })
        {
            var rows = beam.Bars.Where(d => d.Face == face).ToArray();
            // A face with fewer than two rows is not checked.
            if (rows.Length < 2) continue;
            var originals = beam.BuildSources(1).ToDictionary(s => s.Slot, s => s.Document);
            var laps = result.Laps.Where(l => rows.Any(g => g.Id == l.ParentSlot)).ToArray();
            // The breakpoints are the row ends and each lap's zone of ±factor/2×required around
            // its centre; the test stations are the midpoints between neighbouring breakpoints.
            var offsets = rows.SelectMany(r => new[] { r.StartMm, r.EndMm })
                .Concat(laps.SelectMany(l => new[] { (l.StartMm + l.EndMm) / 2 - RegulationRules.Current.Detailing.LapStaggerSeparationFactor / 2 * l.RequiredMm,
                    (l.StartMm + l.EndMm) / 2 + RegulationRules.Current.Detailing.LapStaggerSeparationFactor / 2 * l.RequiredMm }))
                .Distinct().OrderBy(x => x).ToArray();
            foreach (var station in offsets.Zip(offsets.Skip(1), (a, h) => (a + h) / 2))
            {
                var active = rows.Where(t => BeamDetailingPlan.Intersections(originals[t.Id].Segments, station).Count > 0).ToArray();
                // Only stations where the unsplit bars cross at two or more distinct levels,
                // rounded to 5 decimals, are checked.
                if (active.SelectMany(u => BeamDetailingPlan.Intersections(originals[u.Id].Segments, station)).Select(y => Math.Round(y, 5)).Distinct().Count() < 2) continue;
                // Count × d² stands for bar area, because π/4 cancels in the ratio; 4 Ø16 + 2 Ø20
                // gives 1824.
                double alan = active.Sum(v => v.Count * v.DiameterMm * v.DiameterMm);
                // Each (row, batch) with a lap near the station counts once, weighted by its lane
                // count × d²; at 50%, 2 Ø16 lapped (512) is within 912, but adding 2 Ø20 (1312) is
                // not.
                double boş = laps.Where(l => Math.Abs((l.StartMm + l.EndMm) / 2 - station) < RegulationRules.Current.Detailing.LapStaggerSeparationFactor / 2 * l.RequiredMm - 1e-6)
                    .Select(l => (l.ParentSlot, l.Batch))
                    .Distinct()
                    .Sum(key => result.Parts.First(p => p.ParentSlot == key.ParentSlot && p.Batch == key.Batch).LaneCount
                        * Math.Pow(rows.First(r => r.Id == key.ParentSlot).DiameterMm, 2));
                if (alan > 0 && boş > alan * RegulationRules.Current.Detailing.LapMultilayerMaximumPercent / 100.0 + 1e-6) throw new ArgumentException($"Aynı bindirme bölümünde %{RegulationRules.Current.Detailing.LapMultilayerMaximumPercent:0.#} yapının gerçekleştirilmiş örümçe alan biçimi olan bindirmeli çubukları takmşk denir.");
            }
        }
    }

    private static void ValidateSectionClearances(BeamDetailingPlan beam, BeamStockResult stock)
    {
        var result = stock;
        var sources = beam.BuildSources(1);
        // The test stations are the midpoints between neighbouring distinct lap ends; with fewer
        // than two such ends, nothing is checked.
        foreach (var station in result.Laps.SelectMany(l => new[] { l.StartMm, l.EndMm }).Distinct().OrderBy(x => x).Zip(result.Laps.SelectMany(l => new[] { l.StartMm, l.EndMm }).Distinct().OrderBy(x => x).Skip(1), (a, s) => (a + s) / 2))
        {
            // A point counts as lapped only if its own row has a lap strictly spanning the station
            // and that lap's batch covers the point's lane.
            bool InLap(BeamSectionPoint p) => result.Laps.Any(l => l.ParentSlot == p.ParentSlot
                && station > l.StartMm && station < l.EndMm &&
                result.Parts.Any(part => part.ParentSlot == l.ParentSlot && part.Batch == l.Batch
                    && p.Lane >= part.FirstLane && p.Lane < part.FirstLane + part.LaneCount));

            var points = SectionPoints(beam, station, result);
            foreach (var p in points)
            {
                var row = beam.Bars.First(t => t.Id == (p.ParentSlot ?? p.Slot));
                beam.ValidateSectionBar(row, p.Centre, p.DiameterMm);
                beam.ValidateFlangeLinkClearance(row, p.Centre, p.DiameterMm, station, sources);
            }
            for (int i = 0; i < points.Count; i++)
                for (int j = i + 1; j < points.Count; j++)
                {
                    // The clear gap is the centre distance minus the two radii.
                    double gap = points[i].Centre.DistanceTo(points[j].Centre) - (points[i].DiameterMm + points[j].DiameterMm) / 2;
                    bool same = points[i].ParentSlot == points[j].ParentSlot && points[i].Lane == points[j].Lane;
                    // The two lapping pieces of one bar lane only need to not overlap; different
                    // bars need the row clearance, raised to the lap-group minimum when both are
                    // in a lap.
                    double required = same ? 0 : beam.RequiredClearGap(points[i].DiameterMm, points[j].DiameterMm);
                    if (!same && InLap(points[i]) && InLap(points[j]))
                        required = Math.Max(required, RegulationAuthority.MinimumLapGroupClearMm(points[i].DiameterMm, points[j].DiameterMm));
                    if (gap < required - 1e-6) throw new ArgumentException("Bindirme bölgesindeki çubuklar arasındaki net açıklık yönetmelik sınırının altında.");
                }
        }
    }
}
