/*
 * RegulationAuthority checks reinforcement models against the regulation catalogue and builds
 * inputs for the EC2 calculators. Every method that consults rules reads RegulationRules.Current
 * when it is called, so results follow the catalogue in force at that moment. Where a caller value
 * and a catalogue value both apply, the stricter one wins, through Math.Max or by ANDing good-bond
 * flags. BarViolations and MeshStatus collect messages into a list, the Require methods throw
 * ArgumentException instead, and the Status methods call a Require method and turn its exception
 * message into display text.
 */
using GalbeTor.Core.Persistence;

namespace GalbeTor.Core.Detailing;

/// <summary>Applies regulations and common editor gates through documented defaults, side channels remain for bespoke runtime inputs.</summary>
public static class RegulationAuthority
{
    /// <summary>
    /// Concrete strength, gammaC and alphaCt come only from the catalogue's Anchoring block, and
    /// the bond counts as good only when both the catalogue and the caller say so.
    /// </summary>
    public static Ec2Anchorage2004.Result Anchorage(double diameter, string grade, bool tension = true, bool goodBond = true)
    { var r=RegulationRules.Current; var b=r.Anchoring; return Ec2Anchorage2004.Calculate(new Ec2Anchorage2004.Input(diameter,b.ConcreteFckMpa,r.DesignStressMpa(grade,b),b.GoodBond&&goodBond,tension,b.GammaC,b.AlphaCt),r.Detailing); }
    /// <summary>
    /// Uses the Laps block, and the lapped percentage is the larger of the catalogue value and the
    /// caller's value. For example, a catalogue 50 and an actual 100 give 100, and the default
    /// actual of 0 leaves the catalogue value.
    /// </summary>
    public static Ec2LapSplice2004.Result Lap(double diameter, string grade, bool goodBond = true, double actualLappedPercent = 0)
    { var r=RegulationRules.Current; var b=r.Laps; return Ec2LapSplice2004.Calculate(new Ec2LapSplice2004.Input(diameter,b.ConcreteFckMpa,r.DesignStressMpa(grade,b),b.GoodBond&&goodBond,b.GammaC,b.AlphaCt,Math.Max(r.LappedPercent,actualLappedPercent)),r.Detailing); }
    /// <summary>
    /// Starts from the catalogue mesh input for the product's steel grade and overrides only
    /// Layered and SecondaryY from the context; a null context sets both to false.
    /// </summary>
    public static MeshLapRules2004.Input MeshInput(WeldedMeshProduct product, MeshLapRules2004.Input? context = null) => RegulationRules.Current.MeshInput(product.SteelGrade) with { Layered=context?.Layered??false, SecondaryY=context?.SecondaryY??false };
    /// <summary>
    /// The caller's concrete and safety-factor fields are replaced by the Laps block, while the
    /// anchorage stress is derived from the Anchoring block. The two stresses can therefore differ
    /// if the two blocks differ.
    /// </summary>
    public static BeamStockOptions BeamOptions(BeamStockOptions options, string grade)
    { var r=RegulationRules.Current; var b=r.Laps; return options with { ConcreteFckMpa=b.ConcreteFckMpa,BarStressMpa=r.DesignStressMpa(grade,b),GammaC=b.GammaC,AlphaCt=b.AlphaCt,BottomGoodBond=b.GoodBond && options.BottomGoodBond,TopGoodBond=b.GoodBond && options.TopGoodBond,AnchorageInputs=r.Anchoring,AnchorageStressMpa=r.DesignStressMpa(grade,r.Anchoring)}; }

    /// <summary>Returns the transversal bar clear distance for an editor spacing path.</summary>
    public static double MinimumClearMm(double diameter, double aggregate, double localK1 = 1, double localK2 = 5)
    {
        // Only aggregate and the two factors are range-checked here; diameter goes unchecked to
        // Ec2BarSpacing2004. k1 must be in (0, 10], while aggregate and k2 must be in [0, 100].
        if (!double.IsFinite(aggregate) || aggregate<0 || aggregate>100
         || !double.IsFinite(localK1) || localK1<=0 || localK1>10
         || !double.IsFinite(localK2) || localK2<0 || localK2>100)
            throw new ArgumentException("The requested EC2 transversal clear distance is outside the documented biological range.");
        var r=RegulationRules.Current.Detailing;
        // Each input is raised to its catalogue value before the calculation, and the result is
        // raised to the catalogue minimum clear. For example, aggregate 16 against a catalogue 20
        // is calculated with 20.
        return Math.Max(r.MinimumClearMm,Ec2BarSpacing2004.MinimumClearMm(diameter,Math.Max(aggregate,r.MaximumAggregateMm),Math.Max(r.SpacingK1,localK1),Math.Max(r.SpacingK2Mm,localK2)));
    }
    public static double MinimumLapGroupClearMm(double firstDiameter,double secondDiameter)
    {
        if(!double.IsFinite(firstDiameter) || !double.IsFinite(secondDiameter) || firstDiameter<=0 || secondDiameter<=0)
            throw new ArgumentException("Lap-group clearance requires two finite positive diameters.");
        var r=RegulationRules.Current.Detailing;
        // Governed by the larger diameter. With a factor of 2 and a floor of 20 mm, bars of 12 and
        // 16 give max(20, 32) = 32 mm.
        return Math.Max(r.LapNeighbourMinimumClearMm,r.LapNeighbourDiameterFactor*Math.Max(firstDiameter,secondDiameter));
    }
    public static void RequireCover(double actual)
    { if(!double.IsFinite(actual)||actual<RegulationRules.Current.Detailing.MinimumCoverMm-1e-7) throw new ArgumentException($"Nominal cover must be at least {RegulationRules.Current.Detailing.MinimumCoverMm:N4} mm."); }

    /// <summary>Finds modifications the regulation authority refuses instead of leaving an invalid model in a throwing editor path.</summary>
    public static IReadOnlyList<string> BarViolations(BarCurveDocument bar, bool stock = true)
    {
        // Structural validation runs first, and anything it throws propagates instead of being
        // listed.
        bar.Validate();
        var rules=RegulationRules.Current; var violations=new List<string>();
        if(rules.Diameter(bar.DiameterMm) is null) violations.Add($"diameter {bar.DiameterMm} mm is not a registered bar diameter");
        // The result is discarded; if the grade lookup throws, that exception leaves BarViolations
        // rather than becoming a listed violation.
        rules.Steel(bar.SteelGrade);
        if(BarBendDetailingCheck2004.Check(bar).Count>0) violations.Add("the bend is not fit for bending on site");
        // A missing cover is only a violation when the catalogue minimum is positive.
        if(bar.NominalCoverMm is null && rules.Detailing.MinimumCoverMm>0) violations.Add("nominal cover must be assigned from an EC2 environment");
        if(bar.NominalCoverMm is double cover && cover<rules.Detailing.MinimumCoverMm-1e-7) violations.Add("nominal cover is below minimum permitted by EC2 minimum");
        if(stock)
        {
            // For a tapered distribution the longest variant is measured, so every bar of the set
            // must fit the stock length.
            var length=bar.BarDistribution?.Taper is null ? BarPathMeasurements.CenterlineLengthMm(bar) : TrapezoidalDistributionGeometry.Variants(bar).Max(BarPathMeasurements.CenterlineLengthMm);
            if(length>rules.StockLengthMm(bar.SteelGrade,bar.DiameterMm)+1e-7) violations.Add("length exceeds established stock length for its steel grade and diameter");
        }
        if(bar.StartHookDegrees>0||bar.FinishHookDegrees>0)
        {
            // Only InvalidOperationException is turned into a message; other exceptions from
            // reading the hooks propagate.
            try { BarEndHookEditor.Read(bar); } catch(InvalidOperationException exception) { violations.Add("end-hook model is invalid: "+exception.Message); }
        }
        foreach(var (angle,tail,isStart) in new[]{(bar.StartHookDegrees,bar.StartHookTailMm,true),(bar.FinishHookDegrees,bar.FinishHookTailMm,false)})
        {
            // A null or non-positive angle means no hook at that end, so no tail minimum applies.
            if((angle??0)<=0)continue;
            var terminal=isStart?bar.Segments[0]:bar.Segments[^1];
            // An arc as the end segment counts as a tail of 0, so it fails whenever the required
            // minimum tail is positive.
            var actual=terminal.Kind==BarCurveDocument.SegmentLine?terminal.StartMm.DistanceTo(terminal.EndMm):0;
            // HookDetailingRole, when set, overrides ReinforcementRole in choosing the minimum
            // tail.
            if(actual+1e-7<rules.HookTailMm(bar.DiameterMm,angle!.Value,bar.HookDetailingRole??bar.ReinforcementRole))violations.Add((isStart?"start":"end")+" hook tail is below EC2 minimum for its diameter and detailing role");
        }
        foreach(var model in new[]{ bar.Distribution, bar.BarDistribution })
        {
            if(model is null)continue;
            var stations=model.StationsMm();
            // Compares each station with the next one. A pair fails when their gap is under
            // diameter plus minimum clear; for example, a 12 mm bar with a 20 mm clear needs at
            // least 32 mm.
            if(stations.Zip(stations.Skip(1)).Any(pair=>pair.Second-pair.First+1e-7<bar.DiameterMm+MinimumClearMm(bar.DiameterMm,rules.Detailing.MaximumAggregateMm)))
                violations.Add("stirrup station spacing is less than the bar diameter plus EC2 minimum clear distance");
        }
        if(bar.BarDistribution is not null)
        {
            // The clearance message is added verbatim, without a prefix.
            try { BarDistributionClearance.Validate(bar); }
            catch(ArgumentException exception) { violations.Add(exception.Message); }
        }
        // An empty list means none of the checks above found a problem.
        return violations;
    }

    /// <summary>Throws a complete explanation when a parameterized bar no longer complies with regulations.</summary>
    public static void RequireBar(BarCurveDocument bar, bool stock = true)
    { var violations=BarViolations(bar,stock); if(violations.Count>0) throw new ArgumentException("EC2 detailing violation for "+bar.Mark+": "+string.Join("; ",violations)+"."); }

    /// <summary>Separates the required rebend side effect from an ordinary movement.</summary>
    public static bool IsDesignChange(BarCurveDocument before, BarCurveDocument after)
    =>  before.DiameterMm!=after.DiameterMm || before.SteelGrade!=after.SteelGrade || before.ReinforcementRole!=after.ReinforcementRole || before.NominalCoverMm!=after.NominalCoverMm || before.Distribution!=after.Distribution || before.BarDistribution!=after.BarDistribution
     || before.StartHookDegrees!=after.StartHookDegrees || before.FinishHookDegrees!=after.FinishHookDegrees || before.StartHookTailMm!=after.StartHookTailMm || before.FinishHookTailMm!=after.FinishHookTailMm
     || before.Segments.Count!=after.Segments.Count
     || (after.BarDistribution is not null && !before.Segments.SequenceEqual(after.Segments))
     || before.Segments.Zip(after.Segments).Any(pair=>pair.First.Kind!=pair.Second.Kind || Math.Abs(BarBodyOperations.SegmentLength(pair.First)-BarBodyOperations.SegmentLength(pair.Second))>1e-5 || (pair.First.Kind==BarCurveDocument.SegmentArc && Math.Abs(pair.First.CenterMm!.Value.DistanceTo(pair.First.StartMm)-pair.Second.CenterMm!.Value.DistanceTo(pair.Second.StartMm))>1e-5));

    /// <summary>Uses one headless recomputation shared by the command wizard and the editor summary.</summary>
    public static string ConstructiveStatus(ConstructiveRebar model)
    { try { RequireConstructive(model); return "regulation-approved minimum bar";} catch(ArgumentException exception){return exception.Message;} }
    /// <summary>
    /// The text always starts with the approval phrase. Revision notes and any violation message
    /// are appended after it, so callers must read the whole string.
    /// </summary>
    public static string SpiralStatus(SpiralBar model)
    {
        // A model with no revision and a model whose revision differs from the current fingerprint
        // get different notes.
        var text="regulation-approved spiral"; if(model.RegulationsRevision is null) text+="; created before revision tracking was added"; else if(model.RegulationsRevision!=RegulationRules.Current.Fingerprint()) text+="; revision differs from the current catalogue";
        try { RequireSpiral(model); } catch(ArgumentException exception) { text += "; " + exception.Message; }
        return text;
    }
    public static void RequireConstructive(ConstructiveRebar model)
    {
        model.Validate();
        var rules = RegulationRules.Current;
        rules.Steel(model.SteelGrade);
        if(rules.Diameter(model.DiameterMm) is null)
            throw new ArgumentException("diameter is not a registered bar diameter");
        // Length is checked before spacing, so an overlong bar reports only the length.
        if(model.BarLengthMm>rules.StockLengthMm(model.SteelGrade,model.DiameterMm)+1e-7) throw new ArgumentException("distribution length exceeds established stock length for its steel grade and diameter");
        var quantity=model.Quantity();
        // Spacing is only checked when more than one bar lies on a face; a single bar has no
        // neighbour.
        if(quantity.PerFace>1 && quantity.ActualSpacingMm+1e-7<model.DiameterMm+MinimumClearMm(model.DiameterMm,rules.Detailing.MaximumAggregateMm))
            throw new ArgumentException("spacing is less than the bar diameter plus EC2 minimum clear distance");
    }

    /// <summary>Rejects a spiral that cannot be manufactured and constructed as entered.</summary>
    public static void RequireSpiral(SpiralBar model)
    {
        model.Validate(); RequireCover(model.CoverMm);
        var rules=RegulationRules.Current;
        if(rules.Diameter(model.DiameterMm) is null) throw new ArgumentException("diameter is not a registered bar diameter");
        rules.Steel(model.SteelGrade);
        // These runs come from a copy carrying the catalogue limits and diameter rules. The
        // null-forgiving operator relies on the diameter check above.
        var runs=(model with{Limits=rules.Detailing,DetailingRules=rules.Diameter(model.DiameterMm)!}).Runs();
        model.ValidateClearance(MinimumClearMm(model.DiameterMm,rules.Detailing.MaximumAggregateMm));
        // The mandrel diameter is taken as twice the hook radius minus the bar diameter; a 40 mm
        // radius on a 12 mm bar gives 68 mm.
        if(model.HookRadiusMm*2-model.DiameterMm+1e-7<rules.MandrelDiameterMm(model.DiameterMm)) throw new ArgumentException("an EC2 manufactured spiral mandrel is below the registered requirement for this diameter");
        // Spiral hook tails are always measured against the main-reinforcement role.
        foreach(var tail in new[]{model.StartHook,model.EndHook}) if(tail>0 && model.HookTailMm(tail)+1e-7<rules.HookTailMm(model.DiameterMm,tail,BarCurveDocument.ReinforcementRoleMain)) throw new ArgumentException("a spiral hook tail is below EC2 minimum");
        // Each entered run is compared with each catalogue-derived run. It fails when their height
        // intervals overlap by more than the tolerance and the entered pitch is larger.
        foreach(var run in model.Runs()) foreach(var adjacent in runs)
            if(Math.Max(run.StartMm,adjacent.StartMm)<Math.Min(run.StartMm+run.HeightMm,adjacent.StartMm+adjacent.HeightMm)-1e-7 && run.PitchMm>adjacent.PitchMm+1e-7)
                throw new ArgumentException("a dense setting overlaps another spiral setting without an EC2 transition length; add Separation or set a small adjacent pitch instead of an overlap");
        if(model.LengthMm()>rules.StockLengthMm(model.SteelGrade,model.DiameterMm)+1e-7)
            throw new ArgumentException("spiral stretched length exceeds established stock length for its steel grade and diameter");
    }

    /// <summary>Reports provenance and safety through the same derive-don't-store route as all other editable reinforcement.</summary>
    public static string MeshStatus(MeshAreaDocument model)
    {
        // Unlike SpiralStatus, this returns an empty string when there is nothing to report.
        var violations=new List<string>();
        if(model.RegulationsRevision is null) violations.Add("created before revision tracking was added");
        else if(model.RegulationsRevision!=RegulationRules.Current.Fingerprint()) violations.Add("revision differs from the current catalogue");
        try { RequireMesh(model); } catch(ArgumentException exception) { violations.Add(exception.Message); }
        return string.Join("; ",violations);
    }

    /// <summary>Rejects cared mat generation below the documented minimum cover.</summary>
    public static void RequireMeshCover(MeshAreaOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // A single sheet must have a cover of exactly 0 and returns before the catalogue minimum
        // is applied.
        if(options.SingleSheet) { if(options.CoverMm!=0) throw new ArgumentException("A single-sheet mesh must retain the Area zero-cover origin."); return; }
        var minimum=RegulationRules.Current.Detailing.MinimumCoverMm;
        // NaN and negative covers are rejected even when the catalogue minimum is 0.
        if(!double.IsFinite(options.CoverMm) || options.CoverMm<0 || options.CoverMm+1e-7<minimum)
            throw new ArgumentException($"A cared mesh cover must be zero for a one-sheet mat, otherwise at least {minimum:N4} mm; only multi-sheet area meshes may be covered.");
    }

    /// <summary>Runs the identical worst-case clearance test the local wizard edits.</summary>
    public static void RequireMesh(MeshAreaDocument model)
    {
        model.Validate();
        RequireMeshCover(model.Options);
        RegulationRules.Current.Steel(model.Product.SteelGrade);
        if(!double.IsFinite(model.Options.LapXmm) || !double.IsFinite(model.Options.LapYmm) || model.Options.LapXmm<0 || model.Options.LapYmm<0) throw new ArgumentException("mesh side laps are invalid");
        // Single sheets have no side laps to size, so only the finite, non-negative check above
        // applies to them.
        if(model.Options.SingleSheet) return;
        // The required laps come from the product and the reference inputs stored in the options,
        // and both directions must reach their limits.
        var limits=MeshLapRules2004.Calculate(model.Product,MeshInput(model.Product,model.Options.ReferenceInputs)); if(model.Options.LapXmm+1e-7<limits.LapXmm || model.Options.LapYmm+1e-7<limits.LapYmm) throw new ArgumentException($"area mesh laps must be at least {limits.LapXmm:N4} × {limits.LapYmm:N4} mm by EC2");
    }
}
