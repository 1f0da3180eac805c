/*
 * Exercises the bar data model: a fresh L-bar fixture from LBar goes through the JSON codec, is
 * broken in several ways to test codec and validation rejections, and is spread by stirrup
 * distributions into a bending schedule and element totals. BeamSourceTests then checks that a
 * validated beam plan yields hooked main-bar sources and one transverse source whose stations
 * follow its zone spacing. Records change only through with-expressions, so every case starts from
 * an untouched fixture.
 */
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Models;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Tests.Core;

public class BarModelTests
{
    private static BarCurveDocument LBar() =>
        BarCurveDocumentFactory.Create("A1", 12, "B500B", 4, BarShapeNames.L, 1000, 400, 0, 24);

    [Fact]
    public void BarDocumentSurvivesTheJsonCodec()
    {
        var bar = LBar() with { ReinforcementRole = BarCurveDocument.ReinforcementRoleMain, StartHookDegrees = 90, StartHookTailMm = 120 };
        string json = BarCurveCodec.Serialize(bar);
        Assert.Contains("\"schemaVersion\":2", json);
        var back = BarCurveCodec.Deserialize(json);
        // Re-serialising the decoded bar must give the same text byte for byte, so any field the
        // codec drops or reorders fails here.
        Assert.Equal(json, BarCurveCodec.Serialize(back));
        Assert.Equal(bar.Segments, back.Segments);
        Assert.Equal(90, back.StartHookDegrees);
    }

    [Fact]
    public void CodecAndValidationRejectBadBars()
    {
        string json = BarCurveCodec.Serialize(LBar());
        // A version-1 marker is refused as unsupported, while a document with no schemaVersion at
        // all is treated as malformed.
        Assert.Throws<NotSupportedException>(() => BarCurveCodec.Deserialize(json.Replace("\"schemaVersion\":2", "\"schemaVersion\":1")));
        Assert.Throws<FormatException>(() => BarCurveCodec.Deserialize(json.Replace("\"schemaVersion\":2,", "")));
        var bar = LBar();
        // Moves the last segment's start 1 mm along X, so it no longer meets the end of the
        // segment before it and the chain has a gap.
        var gap = bar.Segments[^1] with { StartMm = new Point2(bar.Segments[^1].StartMm.X + 1, bar.Segments[^1].StartMm.Y) };
        Assert.Throws<ArgumentException>(() => (bar with { Segments = [.. bar.Segments.SkipLast(1), gap] }).Validate());
        // An EntityId of "bar-1" and a 45° start hook are each refused, while the 90° hook in the
        // first test passes.
        Assert.Throws<ArgumentException>(() => (bar with { EntityId = "bar-1" }).Validate());
        Assert.Throws<ArgumentOutOfRangeException>(() => (bar with { StartHookDegrees = 45 }).Validate());
    }

    [Fact]
    public void OlderSingleBarRecordSurvivesItsCodec()
    {
        var bar = BarEntityData.CreateStraight("B2", 16, "A400", 2, new Point2(0, 0), new Point2(2500, 0));
        Assert.Equal(bar.VerticesMm, BarEntityCodec.Deserialize(BarEntityCodec.Serialize(bar)).VerticesMm);
    }

    [Fact]
    public void DistributionStationsFollowTheirMode()
    {
        var plan = new StirrupDistribution { StartMm = new Point2(0, 0), EndMm = new Point2(1000, 0), MaximumSpacingMm = 150 };
        // With no mode set, the plan gives 8 stations, the same count as the MaximumSpacing list
        // below: 0 to 900 in 150 mm steps plus the end at 1000.
        Assert.Equal(8, plan.StationsMm().Count);
        var spacing = plan with { Mode = StirrupDistributionModes.MaximumSpacing };
        Assert.Equal(new[] { 0d, 150, 300, 450, 600, 750, 900, 1000 }, spacing.StationsMm());
        // Count mode splits the 1000 mm into Count − 1 = 4 equal intervals of 250 mm.
        Assert.Equal(new[] { 0d, 250, 500, 750, 1000 }, (plan with { Mode = StirrupDistributionModes.Count, Count = 5 }).StationsMm());
        Assert.Equal(new Point2(100, 50), plan.At(100, 50));
    }

    [Fact]
    public void ScheduleCountsDistributedBarsAndElementCopies()
    {
        var bar = LBar() with
        {
            BarDistribution = new StirrupDistribution { StartMm = new Point2(0, 0), EndMm = new Point2(0, 1000), Mode = StirrupDistributionModes.Count, Count = 6 },
        };
        var row = Assert.Single(BarBendingSchedule.Build([bar]));
        Assert.Equal(6, row.Quantity);
        // Each of the 6 distributed copies adds one centreline length to the total.
        Assert.Equal(row.CenterlineLengthMm * 6, row.TotalLengthMm, 6);
        var catalogue = new ElementCatalogue().Add("Slab S1", StructuralElementKind.Plan);
        catalogue = catalogue with { Elements = [catalogue.Elements[0] with { Count = 3 }] };
        var total = ElementSpecification.Total(row with { ElementId = catalogue.Elements[0].Id }, catalogue);
        // An element count of 3 multiplies the row's 6 bars to 18, and the mass scales by the same
        // factor of 3.
        Assert.Equal(18, total.Quantity);
        Assert.Equal(row.EstimatedMassKg * 3, total.EstimatedMassKg, 6);
    }
}

public class BeamSourceTests
{
    [Fact]
    public void BeamSourcesGiveHookedMainBarsAndStirrupsAtZoneStations()
    {
        var plan = new BeamDetailingPlan();
        // Marks the first zone and gives only the first bar 90° hooks at both ends; the second bar
        // stays as the plan built it.
        plan = plan with { Zones = [plan.Zones[0] with { Mark = "S1" }], Bars = [plan.Bars[0] with { StartHook = 90, EndHook = 90 }, plan.Bars[1]] };
        plan.Validate();
        var sources = plan.BuildSources();
        var main = sources.Where(s => s.Document.ReinforcementRole == BarCurveDocument.ReinforcementRoleMain).ToArray();
        Assert.Equal(2, main.Length);
        Assert.Equal(90, main[0].Document.StartHookDegrees);
        var stirrups = Assert.Single(sources, s => s.Document.ReinforcementRole == BarCurveDocument.TransverseRole);
        // Zone 34..5566 at 200 mm: 28 intervals, 29 stirrups.
        Assert.Equal(29, stirrups.StationsMm.Count);
    }
}
