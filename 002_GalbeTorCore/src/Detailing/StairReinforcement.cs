/*
 * Builds the reinforcement for a straight stair flight between a lower and an upper landing from a
 * StairReinforcementPlan. Build checks the plan, then draws the concrete side elevation and a
 * plan-view rectangle placed ViewGapMm above it. Each enabled family becomes a BarCurveDocument
 * plus plan-view bar paths. Families whose slot starts with "B" become transverse bars at stations
 * along the profile; the rest become longitudinal bars repeated across the width. Every output
 * point goes through the local Mirror function, so a reversed plan is reflected about the stair's
 * mid-length; undrawable input throws ArgumentException, while anchorage shortfalls become notes.
 */
namespace GalbeTor.Core.Detailing;

/// <summary>
/// Concrete is the open side-elevation outline; PlanConcrete holds the closed plan rectangle plus
/// two cross lines at the landing-to-flight boundaries; Notes collects warnings that do not stop
/// generation.
/// </summary>
public sealed record StairReinforcementResult(
    StairReinforcementPlan Plan,
    GalbeTor.Geometry.Point2[] Concrete,
    GalbeTor.Geometry.Point2[][] PlanConcrete,
    IReadOnlyList<StairGeneratedBar> Bars,
    IReadOnlyList<string> Notes);

public static class StairReinforcement
{
    /// <summary>
    /// The unit is only copied into each bar document as DrawingUnitMm, and only 1, 10 or 1000 is
    /// accepted; all geometry stays in millimetres.
    /// </summary>
    public static StairReinforcementResult Build(StairReinforcementPlan plan, double unit = 1.0)
    {
        if (plan.Version != 1 ||
            !Guid.TryParse(plan.Id, out _) ||
            string.IsNullOrWhiteSpace(plan.Name) ||
            plan.Name.Length > 100 ||
            plan.Name.Any(char.IsControl) ||
            plan.Steps is < 2 or > 100 ||
            unit is not (1.0 or 10.0 or 1000.0))
            throw new ArgumentException("Revision, identifier, name, or steps are invalid.");

        // Each of these eight dimensions must be finite and lie in (0, 20000] mm; zero is
        // rejected, so the slope and cosine divisions below cannot divide by zero.
        foreach (var value in new[] { plan.RiseMm, plan.GoingMm, plan.WidthMm, plan.WaistMm,
            plan.LowerLandingMm, plan.UpperLandingMm, plan.LowerThicknessMm, plan.UpperThicknessMm })
        {
            if (!double.IsFinite(value) || value <= 0.0 || value > 20_000.0)
                throw new ArgumentException("A geometry dimension is outside supported limits.");
        }

        if (!double.IsFinite(plan.CoverMm) ||
            plan.CoverMm < RegulationRules.Current.Detailing.MinimumCoverMm ||
            plan.CoverMm < 0.0 || plan.CoverMm > 100.0 ||
            !double.IsFinite(plan.ViewGapMm) || plan.ViewGapMm is < 200.0 or > 20_000.0)
            throw new ArgumentException("Cover or view spacing is outside supported limits.");
        // The family array must hold eight distinct slots, each known to Defaults(); disabled
        // families still count toward the eight.
        if (plan.Families.Length != 8 ||
            plan.Families.Select(f => f.Slot).Distinct().Count() != 8 ||
            plan.Families.Any(f => StairReinforcementPlan.Defaults().All(d => d.Slot != f.Slot)))
            throw new ArgumentException("Exactly fixed stair reinforcement families are required.");
        var enabled = plan.Families.Where(f => f.Enabled).ToArray();
        if (enabled.Length == 0) throw new ArgumentException("At least one family is required.");
        // Marks are compared after upper-casing, so "a1" and "A1" collide.
        if (enabled.Select(f => f.Mark.ToUpperInvariant()).Distinct().Count() != enabled.Length ||
            enabled.Select(f => f.Id).Distinct().Count() != enabled.Length)
            throw new ArgumentException("Generated marks and identifiers must be unique.");
        var regulation = RegulationRules.Current;
        regulation.Steel(plan.SteelGrade);

        // Slope and cosine of the pitch angle; for rise 175 and going 280 the slope is 0.625 and
        // the cosine is 1/sqrt(1.390625) ≈ 0.848, which turns a perpendicular thickness into a
        // vertical one (150 / 0.848 ≈ 176.9).
        double angleSlope = plan.RiseMm / plan.GoingMm;
        double angleCos = 1.0 / Math.Sqrt(1.0 + angleSlope * angleSlope);
        double lower = plan.LowerLandingMm;
        double runStart = lower + plan.RunMm;
        double total = plan.TotalMm;
        double height = plan.HeightMm;
        // Reflects about x = total / 2, which keeps y and all lengths unchanged.
        GalbeTor.Geometry.Point2 Mirror(GalbeTor.Geometry.Point2 p) => plan.Reverse ? new(total - p.X, p.Y) : p;
        var concrete = new List<GalbeTor.Geometry.Point2>
        {
            new(0.0, 0.0), new(lower, 0.0)
        };
        // Each step adds its riser top and, except on the last step, its tread end, so the last
        // nosing is followed by the upper-landing point added below.
        for (int i = 0; i < plan.Steps; i++)
        {
            concrete.Add(new(lower + i * plan.GoingMm, (i + 1) * plan.RiseMm));
            if (i < plan.Steps - 1)
                concrete.Add(new(lower + (i + 1) * plan.GoingMm, (i + 1) * plan.RiseMm));
        }
        // The soffit runs parallel to the line through the inner step corners, sitting waist / cos
        // below it at x = lower; these are the x positions where it meets the undersides of the
        // lower and upper landings.
        double lowerX = lower + (plan.WaistMm / angleCos - plan.LowerThicknessMm) / angleSlope;
        double upperX = runStart + (plan.RiseMm + plan.WaistMm / angleCos - plan.UpperThicknessMm) / angleSlope;
        // The soffit must meet the lower landing before the upper one, and both points must lie
        // inside [0, total].
        if (lowerX <= 0.0 || upperX >= total || lowerX >= upperX)
            throw new ArgumentException("Slab thickness produces a non-physical waist intersection.");
        // Closes the outline back along the underside; the start point is not repeated, unlike the
        // plan rectangle below.
        concrete.AddRange(new[]
        {
            new GalbeTor.Geometry.Point2(total, height), new(total, height - plan.UpperThicknessMm),
            new(upperX, height - plan.UpperThicknessMm), new(lowerX, -plan.LowerThicknessMm),
            new(0.0, -plan.LowerThicknessMm)
        });

        double planY = height + plan.ViewGapMm;
        var plan2 = new[] { new GalbeTor.Geometry.Point2(0.0, planY), new(total, planY),
            new(total, planY + plan.WidthMm), new(0.0, planY + plan.WidthMm), new(0.0, planY) };
        var bars = new List<StairGeneratedBar>();
        var notes = new List<string>();
        foreach (var family in enabled)
        {
            if (!Guid.TryParse(family.Id, out _) ||
                string.IsNullOrWhiteSpace(family.Mark) || family.Mark.Length > 100 ||
                family.Mark.Any(char.IsControl) ||
                regulation.Diameter(family.DiameterMm) is null ||
                !double.IsFinite(family.SpacingMm) || family.SpacingMm <= 0.0 || family.SpacingMm > 2_000.0 ||
                !double.IsFinite(family.FlightExtensionMm) ||
                family.FlightExtensionMm <= 0.0)
                throw new ArgumentException(family.Slot + " has invalid reinforcement settings.");

            double diameter = family.DiameterMm;
            // Distance from the concrete face to the bar centreline, e.g. cover 25 with a 12 mm
            // bar gives 31.
            double trueCover = plan.CoverMm + diameter / 2.0;
            if (plan.LowerLandingMm <= trueCover ||
                plan.UpperLandingMm <= trueCover)
                throw new ArgumentException("Cover penetrates the landing before any transition.");
            bool bottom = family.Slot.StartsWith("B");
            bool top = family.Slot.EndsWith("S");
            // Diameter of the enabled "L" family on this face, or 0 if none is enabled; non-bottom
            // bars are pushed that much further inward.
            double stackOffset = enabled.Where(f => f.Slot == "L" + (top ? "S" : "I")).Select(f => f.DiameterMm).DefaultIfEmpty().Max();
            double offset = trueCover + (bottom ? 0.0 : stackOffset);
            double signedThickness = Math.Min(plan.WaistMm,
                Math.Min(plan.LowerThicknessMm, plan.UpperThicknessMm));
            // Largest diameter on the opposite face, falling back to this bar's own diameter when
            // that face has no enabled family.
            double inwardStackOffset = enabled.Where(f => f.Slot.EndsWith(top ? "I" : "S"))
                .Select(f => f.DiameterMm).DefaultIfEmpty(diameter).Max();
            // Clear depth left in the thinnest part of the slab; e.g. 150 − 50 − 12 − 12 − 2·10 =
            // 56 must reach MinimumClearMm.
            if (signedThickness - 2.0 * plan.CoverMm - diameter - inwardStackOffset -
                2.0 * stackOffset < regulation.Detailing.MinimumClearMm)
                throw new ArgumentException(family.Slot + " is infeasible in a 15 mm thinner slab.");
            if (plan.WidthMm - 2.0 * trueCover <= 0.0)
                throw new ArgumentException("Cover leaves no drawable longitudinal bar path.");
            // The selected spacing is the maximum center-to-center distance.
            double clearLimit = RegulationAuthority.MinimumClearMm(
                diameter, regulation.Detailing.MaximumAggregateMm, 1.0, 5.0);
            // Spacing minus diameter is the clear gap between bars; the 1e-6 allowance absorbs
            // rounding.
            if (family.SpacingMm - diameter < clearLimit - 1e-6)
                throw new ArgumentException(family.Slot + " spacing violates clear-spacing requirements.");
            List<GalbeTor.Geometry.Point2[]> paths = new();
            // A straight bar above/below a member of constant thickness is
            // equidistant by construction.
            int count;
            double actualSpacing;
            GalbeTor.Geometry.Point2[] markMid;
            if (bottom)
            {
                // Bars conform to the nominal slab surfaces: step bottoms are
                // level terraces and flights are parallel; no synthetic stirrup
                // line crosses the void under the treads.
                List<double> stations = new();
                // Splits [a, b] so that each sloped piece is at most SpacingMm long and both ends
                // are included; e.g. 969 mm flat at 200 gives 5 pieces, 6 stations 193.8 apart.
                void Flight(double a, double b, double slope)
                {
                    double slopeLength = (b - a) * Math.Sqrt(1.0 + slope * slope);
                    int segments = Math.Max(1, (int)Math.Ceiling(slopeLength / family.SpacingMm));
                    for (int i = 0; i <= segments; i++) stations.Add(a + (b - a) * i / segments);
                }
                Flight(trueCover, lower, 0.0);
                Flight(lower, runStart, angleSlope);
                Flight(runStart, total - trueCover, 0.0);
                // Adjacent flights share their end stations; rounding to 5 decimals merges them
                // before sorting.
                var unique = stations.DistinctBy(x => Math.Round(x, 5)).Order().ToArray();
                count = unique.Length;
                // The nominal spacing is kept here, since the real station gaps differ between the
                // landings and the flight.
                actualSpacing = family.SpacingMm;
                // In plan view the bar shape is the first station's transverse line; otherwise it
                // is a detached straight length drawn 600 mm past the stair end.
                markMid = plan.PlanView
                    ? new[] { new GalbeTor.Geometry.Point2(unique[0], planY + trueCover), new(unique[0], planY + plan.WidthMm - trueCover) }
                    : new[] { new GalbeTor.Geometry.Point2(total + 600.0, 0.0), new(total + 600.0, plan.WidthMm - 2.0 * trueCover) };
                foreach (double x in unique)
                    paths.Add(new[] { new GalbeTor.Geometry.Point2(x, planY + trueCover), new(x, planY + plan.WidthMm - trueCover) });
            }
            else
            {
                // Bar heights in the lower and upper landings, measured from the top face for top
                // bars and from the underside for the others.
                double profile = top ? -offset : -plan.LowerThicknessMm + offset;
                double nose = top ? height - offset : height - plan.UpperThicknessMm + offset;
                // The sloped bar line is y = slope·(x − lower) + intercept; the two intersections
                // are where it meets each landing bar level.
                double intercept = top ? -offset / angleCos : -(plan.WaistMm - offset) / angleCos;
                double landingIntersection = lower + (profile - intercept) / angleSlope;
                double topIntersection = lower + (nose - intercept) / angleSlope;
                double profileLength = plan.RunMm / angleCos;
                if (family.FlightExtensionMm > profileLength && !family.Slot.StartsWith("L"))
                    throw new ArgumentException(family.Slot + " extension exceeds the available profile.");

                GalbeTor.Geometry.Point2[] longitudinal;
                // Slots starting with D run along the lower landing and continue FlightExtensionMm
                // along the slope, so x advances by extension·cos; slots starting with T mirror
                // this at the upper landing.
                if (family.Slot.StartsWith("D"))
                {
                    double endX = landingIntersection + family.FlightExtensionMm * angleCos;
                    longitudinal = new[] { new GalbeTor.Geometry.Point2(trueCover, profile),
                        new(landingIntersection, profile),
                        new(endX, angleSlope * (endX - lower) + intercept) };
                }
                else if (family.Slot.StartsWith("T"))
                {
                    double startX = topIntersection - family.FlightExtensionMm * angleCos;
                    longitudinal = new[] { new GalbeTor.Geometry.Point2(startX, angleSlope * (startX - lower) + intercept),
                        new(topIntersection, nose), new(total - trueCover, nose) };
                }
                else if (family.Continuous)
                {
                    longitudinal = new[] { new GalbeTor.Geometry.Point2(trueCover, profile),
                        new(landingIntersection, profile), new(topIntersection, nose),
                        new(total - trueCover, nose) };
                }
                else longitudinal = new[] { new GalbeTor.Geometry.Point2(lower + trueCover, angleSlope * trueCover + intercept),
                    new(runStart - trueCover, angleSlope * (plan.RunMm - trueCover) + intercept) };
                // Each point must advance more than 1 mm in x, which rejects reversed or collapsed
                // legs before bends are added.
                if (longitudinal.Zip(longitudinal.Skip(1)).Any(pair => pair.Second.X - pair.First.X <= 1.0))
                    throw new ArgumentException(family.Slot + " creates a radius without a defensible straight chord.");
                markMid = longitudinal;
                // Stirrups are distributed across this terminal path.
                count = Math.Max(1, (int)Math.Ceiling((plan.WidthMm - 2.0 * trueCover) / family.SpacingMm)) + 1;
                actualSpacing = (plan.WidthMm - 2.0 * trueCover) / (count - 1);
                // Checked again because the reduced real spacing can bring the clear gap below the
                // limit.
                if (actualSpacing - diameter < clearLimit - 1e-6)
                    throw new ArgumentException(family.Slot + " actual terrace spacing is not regulatory.");
                for (int i = 0; i < count; i++)
                    paths.Add(new[] { new GalbeTor.Geometry.Point2(longitudinal[0].X, planY + trueCover + i * actualSpacing),
                        new(longitudinal[^1].X, planY + trueCover + i * actualSpacing) });
            }

            // The straight legs of the elevation shape are handed to BarAutomaticBends together
            // with the diameter, and the result may contain arcs.
            var segments = BarAutomaticBends.Apply(markMid.Zip(markMid.Skip(1)).Select(pair => new GalbeTor.Core.Persistence.BarPathSegment
            {
                Kind = "line", StartMm = pair.First, EndMm = pair.Second
            }).ToArray(), diameter);
            if (plan.Reverse)
            {
                // A reflection reverses orientation, so arc directions flip along with their
                // points.
                segments = segments.Select(segment => segment with
                {
                    StartMm = Mirror(segment.StartMm),
                    EndMm = Mirror(segment.EndMm),
                    CenterMm = segment.CenterMm is { } center ? Mirror(center) : null,
                    CounterClockwise = segment.Kind == "arc" ? !segment.CounterClockwise : segment.CounterClockwise
                }).ToArray();
            }
            var document = new GalbeTor.Core.Persistence.BarCurveDocument
            {
                SchemaVersion = 2,
                EntityId = family.Id,
                Mark = family.Mark,
                DiameterMm = diameter,
                SteelGrade = plan.SteelGrade,
                Quantity = count,
                Segments = segments,
                StartHookDegrees = 0,
                FinishHookDegrees = 0,
                DrawingUnitMm = unit,
                NominalCoverMm = plan.CoverMm,
                Description = family.Slot,
                ElementId = plan.ElementId,
                ElementGroup = plan.Name
            };
            document.Validate();
            // Only the first schedule entry is read, because a single document is scheduled.
            if (BarBendingSchedule.Build(new[] { document })[0].CenterlineLengthMm >
                regulation.StockLengthMm(document.SteelGrade, diameter))
                throw new ArgumentException(document.Mark +
                    " exceeds approved commercial stock length; splicing must be designed explicitly.");
            if (!bottom && family.Continuous)
            {
                // Only continuous non-bottom bars are checked: bond is taken as poor, and bars not
                // on the top face are treated as in tension.
                double anchorage = RegulationAuthority.Anchorage(diameter,
                    plan.SteelGrade, goodBond: false, tension: !top).RequiredLengthMm;
                // The available length is the straight landing leg before bending: the first leg
                // for D, the last for T, and the shorter end leg otherwise.
                double available = family.Slot.StartsWith("D")
                    ? markMid[0].DistanceTo(markMid[1])
                    : family.Slot.StartsWith("T")
                        ? markMid[^1].DistanceTo(markMid[^2])
                        : Math.Min(markMid[0].DistanceTo(markMid[1]),
                            markMid[^1].DistanceTo(markMid[^2]));
                if (available < anchorage)
                    notes.Add(document.Mark +
                        " end terrace is insufficient: " + available.ToString("0.###") +
                        " mm < required " + anchorage.ToString("0.###") + " mm.");
            }
            // The last value is steel area per metre width, π·d²/4·1000/spacing; a 12 mm bar at
            // 200 gives about 565.5 mm²/m.
            bars.Add(new(family, document,
                paths.Select(p => p.Select(Mirror).ToArray()).ToArray(),
                actualSpacing, Math.PI * diameter * diameter / 4.0 * 1000.0 / actualSpacing));
        }

        if (enabled.Any(f => f.Slot.EndsWith("S")) && enabled.Any(f => f.Slot.EndsWith("I")))
            notes.Add("Outer and inner diameters differ by 16 mm on both faces; both arrangements IC-modified values are shown at their cover datum.");
        // The two cross lines mark x = lower and x = runStart in plan, and they are mirrored like
        // everything else.
        return new(plan,
            concrete.Select(Mirror).ToArray(),
            new[] { plan2.Select(Mirror).ToArray(),
                new[] { Mirror(new(lower, planY)), Mirror(new(lower, planY + plan.WidthMm)) },
                new[] { Mirror(new(runStart, planY)), Mirror(new(runStart, planY + plan.WidthMm)) } },
            bars, notes);
    }
}
