/*
 * Models a helical spiral for a circular column as an immutable record and derives its geometry
 * and schedule data from the init properties alone. Validate checks every input. Runs splits the
 * height into segments at zone ends, dense end regions and the lap zone, then picks a whole number
 * of turns per segment so each pitch stays within its limit. ValidateClearance, LengthMm, Sample
 * and ScheduleRow all build on Runs, which calls Validate first, so every derived value throws
 * ArgumentException when the data is invalid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;
/// <summary>Helical spiral for a circular column.</summary>
public sealed record SpiralBar
{
    /// <summary>
    /// Each instance gets a fresh Guid; Validate accepts only Version 1 and an Id that parses as a
    /// Guid.
    /// </summary>
    public int Version { get; init; } = 1; public string Id { get; init; } = Guid.NewGuid().ToString("D");
    public string Mark { get; init; } = "S1"; public string SteelGrade { get; init; } = "B500B"; public int Quantity { get; init; } = 1; public string? ElementId { get; init; }
    public string ElementName { get; init; } = "Stâlp"; public double DiameterMm { get; init; } = 8; public double ColumnDiameterMm { get; init; } = 560;
    public double CoverMm { get; init; } = 30; public double HeightMm { get; init; } = 1500; public double MaximumPitchMm { get; init; } = 150;
    public double LongitudinalMinMm { get; init; } = 16; public double LongitudinalMaxMm { get; init; } = 16; public bool DenseEnds { get; init; } = true;
    public double LapFromMm { get; init; } = 0; public double LapToMm { get; init; } = 0; public bool Clockwise { get; init; } = true;
    public int StartExtraTurns { get; init; } = 0; public int EndExtraTurns { get; init; } = 0; public int StartHook { get; init; } = 135; public int EndHook { get; init; } = 135;
    public RegulationDetailingLimits? Limits { get; init; }
    /// <summary>
    /// When Limits is null, a new default limits object is built on every access.
    /// </summary>
    private RegulationDetailingLimits EffectiveLimits => Limits ?? new();
    public RegulationDiameter? DetailingRules { get; init; }
    public string? RegulationsRevision { get; init; }
    public IReadOnlyList<SpiralPitchZone> Zones { get; init; } = Array.Empty<SpiralPitchZone>();
    /// <summary>
    /// Example: column 560, cover 30 and bar 8 give an outside diameter of 500 and a centreline
    /// diameter of 492.
    /// </summary>
    public double OutsideDiameterMm => ColumnDiameterMm - 2 * CoverMm; public double CentrelineDiameterMm => OutsideDiameterMm - DiameterMm;
    /// <summary>
    /// The reference pitch is the smallest of the regulation maximum, the factor times the smallest
    /// longitudinal diameter, and the column diameter.
    /// </summary>
    public double ReferenceMaximumPitchMm => Math.Min(EffectiveLimits.SpiralMaximumPitchMm, Math.Min(EffectiveLimits.SpiralLongitudinalPitchFactor * LongitudinalMinMm, ColumnDiameterMm));
    /// <summary>Validates.</summary>
    public void Validate()
    {
        // The limits are checked first because the later checks divide and multiply by their
        // factors.
        EffectiveLimits.Validate();
        // ElementId is optional, but when it is present it must parse as a Guid.
        if (Version != 1 || !Guid.TryParse(Id, out _) || string.IsNullOrWhiteSpace(Mark) || Mark.Length > 50 || Mark != Mark.Trim() || Quantity is < 1 or > 10000 || SteelGrade is not ("B500B" or "B500A" or "B500C") || ElementName.Length > 200 || ElementId != null && !Guid.TryParse(ElementId, out _))
            throw new ArgumentException("Date spirală invalide.");
        // Finite requires a value above zero and no greater than the cap, while cover may be zero;
        // the bar must reach the larger of the minimum diameter and the factor times the largest
        // longitudinal bar.
        if (!Finite(DiameterMm, 50) || DiameterMm < EffectiveLimits.SpiralMinimumDiameterMm
            || !Finite(ColumnDiameterMm, 10000) || !double.IsFinite(CoverMm) || CoverMm < 0 || !Finite(HeightMm, 100000)
            || !Finite(MaximumPitchMm, 10000) || !Finite(LongitudinalMinMm, 50) || LongitudinalMinMm < 4 || !Finite(LongitudinalMaxMm, 50) || LongitudinalMaxMm < LongitudinalMinMm
            || DiameterMm < Math.Max(EffectiveLimits.SpiralMinimumDiameterMm, LongitudinalMaxMm * EffectiveLimits.SpiralMainDiameterFactor))
            throw new ArgumentException($"Date spirală sau coroană minimă {EffectiveLimits.SpiralMinimumDiameterMm:0.##} mm / {EffectiveLimits.SpiralMainDiameterFactor:0.##} Ø invalide.");
        // An explicit rule must match the bar diameter exactly, and it is validated by wrapping it
        // in a one-entry regulations set.
        if (DetailingRules is { } rules)
        {
            if (rules.DiameterMm != DiameterMm)
                throw new ArgumentException("Regula de detaliere Ec.2 trebuie să aibă același diametru cu spirala.");
            new ReinforcementRegulations { Diameters = [rules] }.Validate();
        }
        // The centreline diameter minus the bar gives the inner coil diameter, e.g. 492 − 8 = 484,
        // and that must not be smaller than the mandrel diameter.
        if (CentrelineDiameterMm - DiameterMm < (DetailingRules?.MandrelDiameterMm ?? Ec2BendDetailingRules2004.RecommendedMinimumMandrelDiameterMm(DiameterMm)))
            throw new ArgumentException("Coroana spiralei nu permite diametrul de îndoire necesar.");
        if (StartExtraTurns is < 0 or > 1 || EndExtraTurns is < 0 or > 1 || StartHook is not (0 or 90 or 135 or 180) || EndHook is not (0 or 90 or 135 or 180))
            throw new ArgumentException("Ture suplimentare 0–1 și cârlig 0/90/135/180°.");
        // Zero for both lap bounds means no lap zone; otherwise LapToMm must exceed LapFromMm and
        // stay within the height.
        if (!double.IsFinite(LapFromMm) || !double.IsFinite(LapToMm) || LapFromMm < 0 || LapToMm < 0 || LapToMm > HeightMm || (LapFromMm != 0 || LapToMm != 0) && LapToMm <= LapFromMm)
            throw new ArgumentException("Zonă joasă de suprapunere invalidă.");
        // An empty zone list is allowed; a non-empty one must sum to the height within 0.01 mm.
        if (Zones == null || Zones.Count > 50 || Zones.Any(z => z == null || !Finite(z.HeightMm, 100000) || !Finite(z.MaximumPitchMm, 10000)) || Zones.Count > 0 && Math.Abs(Zones.Sum(z => z.HeightMm) - HeightMm) > 0.01)
            throw new ArgumentException("Zonele de pas trebuie să acopere exact înălțimea spiralei.");
    }
    /// <summary>Runs.</summary>
    public IReadOnlyList<SpiralRun> Runs()
    {
        Validate();
        // With no zones, a single zone covers the whole height at MaximumPitchMm.
        var zones = Zones.Count == 0 ? new[] { new SpiralPitchZone(HeightMm, MaximumPitchMm) } : Zones;
        // SortedSet orders the boundaries and merges duplicates, so coinciding zone, end and lap
        // limits yield a single cut.
        var boundaries = new SortedSet<double> { 0, HeightMm };
        var y = 0d;
        // The last zone is skipped because its end is already HeightMm.
        foreach (var zone in zones.Take(zones.Count - 1))
        {
            y += zone.HeightMm;
            boundaries.Add(y);
        }
        if (DenseEnds)
        {
            // The dense end cuts are placed at the end-region factor times the column diameter
            // from each end, clamped to 0 and the height.
            boundaries.Add(Math.Min(ColumnDiameterMm * EffectiveLimits.SpiralEndRegionFactor, HeightMm));
            boundaries.Add(Math.Max(0, HeightMm - ColumnDiameterMm * EffectiveLimits.SpiralEndRegionFactor));
        }
        if (LapToMm > LapFromMm && LongitudinalMaxMm > EffectiveLimits.SpiralLapThresholdMm)
        {
            boundaries.Add(LapFromMm);
            boundaries.Add(LapToMm);
        }
        var values = boundaries.ToArray();
        var runs = new List<SpiralRun>();
        for (var i = 0; i < values.Length - 1; i++)
        {
            var start = values[i];
            var height = values[i + 1] - start;
            // Near-zero slices caused by rounding in boundary sums are dropped.
            if (height < 1e-7)
                continue;
            var middle = start + height / 2;
            double cursor = 0;
            // The cursor accumulates zone heights and is reset for each segment. Example: with
            // zones 500 and 1000, a midpoint at 700 fails at cursor 500 and matches at 1500, so
            // the second zone's pitch applies.
            var maximum = Math.Min(zones.First(r => { cursor += r.HeightMm; return middle < cursor + 1e-6; })
                .MaximumPitchMm, ReferenceMaximumPitchMm);
            var lap = LongitudinalMaxMm > EffectiveLimits.SpiralLapThresholdMm
                && LapToMm > LapFromMm && middle >= LapFromMm && middle <= LapToMm;
            // The segment is classified by its midpoint, which is safe because every zone, end and
            // lap limit is itself a boundary.
            if ((DenseEnds && (middle < ColumnDiameterMm * EffectiveLimits.SpiralEndRegionFactor
                               || middle > HeightMm - ColumnDiameterMm * EffectiveLimits.SpiralEndRegionFactor)) || lap)
                maximum = Math.Min(maximum, EffectiveLimits.SpiralDenseFactor * ReferenceMaximumPitchMm);
            // Inside the lap, the pitch is also capped so that the lap length holds the required
            // number of levels; e.g. a 600 mm lap with 4 levels caps the pitch at 200.
            if (lap)
                maximum = Math.Min(maximum, (LapToMm - LapFromMm) / (EffectiveLimits.SpiralMinimumLapLevels - 1.0));
            // Example: height 350 with maximum 100 gives 3.5, so 4 turns at pitch 87.5; the
            // epsilon keeps an exact 3.0 from becoming 4. checked throws OverflowException on huge
            // ratios.
            var turns = checked((int)Math.Ceiling(height / maximum - 1e-10));
            turns = Math.Max(1, turns);
            // A pitch no larger than the bar diameter would make adjacent turns touch.
            if (height / turns < DiameterMm + 1e-6)
                throw new ArgumentException("Pasul calculat este mai mic decât diametrul barei.");
            runs.Add(new(start, height, turns, height / turns));
        }
        // The cap counts the flat extra turns together with the helical turns.
        if (runs.Sum(r => r.Turns) + StartExtraTurns + EndExtraTurns > 1000)
            throw new ArgumentException("Spirala prea lungă.");
        return runs;
    }
    /// <summary>Validates clearance.</summary>
    public void ValidateClearance(double minimumClearMm)
    {
        if (!double.IsFinite(minimumClearMm) || minimumClearMm < 0)
            throw new ArgumentException("Clearance-ul minim trebuie să fie valid.");
        // The smallest pitch across all runs governs the clearance.
        var pitch = Runs().Min(r => r.PitchMm);
        // Example: pitch 100 and centreline 492 give 100/√(1+(100/984)²) ≈ 99.49, minus the 8 mm
        // bar, leaving ≈ 91.49 clear.
        var clear = pitch / Math.Sqrt(1 + Math.Pow(pitch / (2 * CentrelineDiameterMm), 2)) - DiameterMm;
        if (clear + .0000001 < minimumClearMm) throw new ArgumentException("Clearance-ul dintre spire este sub minimul setat.");
    }
    /// <summary>Hook radius mm.</summary>
    public double HookRadiusMm => ((DetailingRules?.MandrelDiameterMm ?? Ec2BendDetailingRules2004.RecommendedMinimumMandrelDiameterMm(DiameterMm)) + DiameterMm) / 2;
    /// <summary>Hook tail mm.</summary>
    public double HookTailMm(int angle)
    {
        if (angle == 0)return 0;
        // With explicit rules, only 90, 135 and 180 have tail lengths; any other nonzero angle
        // throws.
        if (DetailingRules is { } rules)return angle switch { 90=>rules.Link90Mm,135=>rules.Link135Mm,180=>rules.Link180Mm,_=>throw new ArgumentException("Cârlig invalid.") };
        return Ec2HookTailDetailing2004.MinimumLinkHookTailMm(DiameterMm, angle);
    }
    /// <summary>Length mm.</summary>
    public double LengthMm()
    {
        // Each run unrolls to the hypotenuse of turns × circumference and its height; e.g. 4 turns
        // at π·492 ≈ 1545.7 over 350 mm gives ≈ 6192.6. Extra turns add flat circles, hooks add
        // radius × angle in radians, and the tails are added last.
        var circumference = Math.PI * CentrelineDiameterMm;
        return Runs().Sum(r => Math.Sqrt(Math.Pow(circumference * r.Turns, 2) + r.HeightMm * r.HeightMm))
            + circumference * (StartExtraTurns + EndExtraTurns) + HookRadiusMm * (StartHook + EndHook) * Math.PI / 180
            + HookTailMm(StartHook) + HookTailMm(EndHook);
    }
    /// <summary>Sample.</summary>
    public IReadOnlyList<SpiralPoint> Sample(int perTurn = 48)
    {
        if(perTurn<12||perTurn>128)throw new ArgumentOutOfRangeException(nameof(perTurn));
        // Clockwise is drawn with decreasing angle.
        var runs=Runs();var r=CentrelineDiameterMm/2;var direction=Clockwise?-1.0:1.0;var points=new List<SpiralPoint>();
        // The start hook is built at z = 0 and reversed, so the polyline runs from the tail end
        // into the coil.
        points.AddRange(Hook(false,0).Reverse());
        // The loop includes i = 0, which places the first coil point at (r, 0, 0) even without
        // extra turns.
        for(var i=0;i<=StartExtraTurns*perTurn;i++){var a=direction*2d*Math.PI*i/perTurn;points.Add(new(r*Math.Cos(a),r*Math.Sin(a),0));}
        // Each run starts at i = 1 because its angle-zero point already exists; whole turns per
        // run bring every run back to angle zero, so restarting the angle keeps the path
        // continuous while z rises linearly.
        foreach(var run in runs)for(var i=1;i<=run.Turns*perTurn;i++){var a=direction*2d*Math.PI*i/perTurn;points.Add(new(r*Math.Cos(a),r*Math.Sin(a),run.StartMm+run.HeightMm*i/(run.Turns*perTurn)));}
        for(var i=1;i<=EndExtraTurns*perTurn;i++){var a=direction*2d*Math.PI*i/perTurn;points.Add(new(r*Math.Cos(a),r*Math.Sin(a),HeightMm));}
        // The first end-hook point repeats (r, 0, HeightMm), so it is skipped.
        points.AddRange(Hook(true,HeightMm).Skip(1));
        // The hook arc must stay inside the spiral circle; a point beyond it throws.
        if(points.Any(p=>Math.Sqrt(p.X*p.X+p.Y*p.Y)>r+1e-5))throw new ArgumentException("Unghiul cârligului depășește cercul spiralei.");
        // Consecutive points closer than 1e-8 in Manhattan distance are removed, which drops
        // repeats such as an angle-zero hook point.
        var filtered=new List<SpiralPoint>();foreach(var p in points)if(filtered.Count==0||Math.Abs(p.X-filtered[^1].X)+Math.Abs(p.Y-filtered[^1].Y)+Math.Abs(p.Z-filtered[^1].Z)>1e-8)filtered.Add(p);
        return filtered;
    }
    /// <summary>End detail.</summary>
    public IReadOnlyList<SpiralPoint> EndDetail(bool finish)=>Hook(finish,finish?HeightMm:0);
    private IReadOnlyList<SpiralPoint> Hook(bool finish,double z)
    {
        // A 0° hook is a single point where the coil starts or ends.
        var angle=finish?EndHook:StartHook;var r=CentrelineDiameterMm/2;if(angle==0)return new[]{new SpiralPoint(r,0,z)};
        // The arc's centre lies at (r − hr, 0), tangent to the coil at (r, 0), and it curves
        // inward; the start hook's sign is mirrored relative to the end hook's. The arc uses at
        // least 6 steps, e.g. 135° gives 27.
        var sign=(Clockwise?-1:1)*(finish?1:-1);var hr=HookRadiusMm;var theta=angle*Math.PI/180;var points=new List<SpiralPoint>();
        var steps=Math.Max(6,angle/5);for(var i=0;i<=steps;i++){var t=theta*i/steps;points.Add(new(r-hr*(1-Math.Cos(t)),sign*hr*Math.Sin(t),z));}
        // The tail runs straight along the arc's end tangent, (−sin θ, sign·cos θ), for the tail
        // length.
        var end=points[^1];var tail=HookTailMm(angle);points.Add(new(end.X-tail*Math.Sin(theta),end.Y+sign*tail*Math.Cos(theta),z));return points;
    }
    /// <summary>Bending schedule row.</summary>
    public BarBendingScheduleRow ScheduleRow()
    {
        // Sample, LengthMm and Runs each run Validate again.
        var points = Sample(48);
        var length = LengthMm();
        // Only geometric values go into the JSON key, so rows that differ only in mark, grade or
        // quantity share a key.
        var shapeIdentity = new { CentrelineDiameterMm, HeightMm, Clockwise, StartExtraTurns, EndExtraTurns, StartHook, EndHook, HookRadiusMm, StartHookTailMm = HookTailMm(StartHook), EndHookTailMm = HookTailMm(EndHook),
            Runs = Runs().Select(r => new { r.StartMm, r.HeightMm, r.Turns }).ToArray() };
        // The length in mm times quantity, divided by 1000, gives metres, which are multiplied by
        // the mass per metre for kg.
        var result = new BarBendingScheduleRow(Mark, "Bucle", SteelGrade, DiameterMm, Quantity, length, length * Quantity,
            length * Quantity / 1000 * RegulationRules.Current.MassKgPerM(DiameterMm), ElementName, "Spirală internă pentru stâlp circular; îndoirile și suprapunerile verticale sunt detaliate analitic")
        { ElementId = ElementId, AnalyticalShapeKey = "Spiral-Ec2-v1:" + System.Text.Json.JsonSerializer.Serialize(shapeIdentity) };
        // The stride is the point count divided by 1500, at least 1, and the last point is always
        // kept; the sketch is a side elevation of X shifted by the radius against Z.
        result.SketchMm = points.Where((p, i) => i % Math.Max(1, points.Count / 1500) == 0 || i == points.Count - 1)
            .Select(p => new Point2(p.X + CentrelineDiameterMm / 2, p.Z)).ToArray();
        var dimensions = new List<BarBendingDimension>
        {
            new BarBendingDimension("D", "mm", new(0,0), new(OutsideDiameterMm,0), OutsideDiameterMm),
            new BarBendingDimension("Înălțime ", "mm", new(0,0), new(0,HeightMm), HeightMm)
        };
        // Pitch dimensions are drawn at the outside diameter and run heights at x = 0.
        foreach (var (run, i) in Runs().Select((r,i) => (r,i)))
        {
            dimensions.Add(new BarBendingDimension($"Pas {i + 1}", "mm", new(OutsideDiameterMm, run.StartMm), new(OutsideDiameterMm, run.StartMm + run.PitchMm), run.PitchMm));
            dimensions.Add(new BarBendingDimension($"Înălțime {i + 1}", "mm", new(0, run.StartMm), new(0, run.StartMm + run.HeightMm), run.HeightMm));
        }
        dimensions.Add(new BarBendingDimension($"Carlig inceput {StartHook}°; ture {StartExtraTurns}", "mm", new(0,0), new(HookTailMm(StartHook),0), HookTailMm(StartHook)));
        dimensions.Add(new BarBendingDimension($"Carlig sfarsit {EndHook}°; ture {EndExtraTurns}", "mm", new(0,HeightMm), new(HookTailMm(EndHook),HeightMm), HookTailMm(EndHook)));
        // Zero-length dimensions, such as the tail of a 0° hook, are dropped.
        result.Dimensions = dimensions.Where(d => d.LengthMm > 0).ToArray();
        result.CuttingStatus = RegulationAuthority.SpiralStatus(this);
        return result;
    }
    private static bool Finite(double x,double max)=>double.IsFinite(x)&&x>0&&x<=max;
}
/// <summary>Spiral point.</summary>
public sealed record SpiralPoint(double X,double Y,double Z);
