/*
 * Runs the distribution, spiral, section and callout helpers on an in-memory database, one
 * transaction per test, taking up where each command's dialog would hand back its result.
 * Distribute follows the distribution command. It reads the bar's document, sets the plan and a
 * quantity equal to the station count, validates, saves, and then updates the distributions and
 * marks. The assertions inspect block references and their definitions through All, which skips
 * erased ids.
 */
using App.BeamOutlines;
using App.BlockOverrules;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Tests.App;

using Database = Autodesk.AutoCAD.DatabaseServices.Database;

/// <summary>Distribution and section jobs, taken up where their dialogs hand back a result.</summary>
public class DistributionSectionJobsTests
{
    /// <summary>
    /// All serves both the current space and a block's definition, returning the objects of type T
    /// that are not erased.
    /// </summary>
    private static T[] All<T>(ObjectId owner, Transaction tr) =>
        [.. ((BlockTableRecord)tr.GetObject(owner, OpenMode.ForRead)).Cast<ObjectId>().Where(id => !id.IsErased).Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>()];

    /// <summary>
    /// Builds a copy of the standard bar whose path is a single straight line from start to end.
    /// </summary>
    private static BarCurveDocument Straight(string mark, Point2 start, Point2 end) =>
        BarDrawingTests.Bar(mark) with { Segments = [new BarPathSegment { Kind = BarPathSegment.Line, StartMm = start, EndMm = end }] };

    /// <summary>What GALBETOR_DISTRIBUTION does with the plan its dialog accepts for a bar.</summary>
    private static void Distribute(BlockTableRecord space, Transaction tr, Polyline bar, StirrupDistribution plan)
    {
        // The quantity is set to the number of stations, so the stored quantity matches the number
        // of copies drawn.
        var updated = BarCurveStorage.ReadDocument(bar, tr, true)! with { BarDistribution = plan, Quantity = plan.StationsMm().Count };
        // Validate throws for a plan whose copies would overlap. Nothing is saved or drawn in that
        // case.
        updated.Validate();
        BarCurveStorage.SaveDocument(bar, tr, updated, true, true);
        BarDistributionOps.UpdateBarDistributions(space, tr, null);
        MarkPlacement.RefreshMarks(space, tr, null);
    }

    [Fact]
    public void DistributionDrawsOneCopyOfTheBarPerStation()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        var bar = BarDrawingTests.Draw(space, tr, BarDrawingTests.Bar());

        // From 0 to 3000 mm with a maximum spacing of 1500 mm, there are two intervals and so
        // three stations, giving three copies.
        Distribute(space, tr, bar, new StirrupDistribution { StartMm = new(0, 0), EndMm = new(3000, 0), MaximumSpacingMm = 1500 });

        // The copies are drawn as a single block reference, which resolves back to the bar that
        // owns it.
        var block = Assert.Single(All<BlockReference>(space.ObjectId, tr));
        Assert.Equal(bar.ObjectId, BarDistributionOps.FindBarCurveOwner(block, tr));
        var copies = All<Polyline>(block.BlockTableRecord, tr);
        Assert.Equal((3, 3), (copies.Length, BarCurveStorage.ReadDocument(bar, tr)!.Quantity));
        Assert.All(copies, c => Assert.Equal(bar.NumberOfVertices, c.NumberOfVertices));
        // Right after a distribution, a second update is expected to return 0.
        Assert.Equal(0, BarDistributionOps.UpdateBarDistributions(space, tr, null));
    }

    [Fact]
    public void DistributionOfAPolylineThatIsNotABarOrWithOverlappingCopiesDrawsNothing()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        // An empty polyline with no bar data on it.
        var plain = new Polyline();
        space.AppendEntity(plain);
        tr.AddNewlyCreatedDBObject(plain, true);
        var bar = BarDrawingTests.Draw(space, tr, BarDrawingTests.Bar());

        // The command offers only polylines that carry bar data.
        Assert.False(BarCurveStorage.HasDocument(plain, tr));
        // Copies 200 mm apart along the bar's own 400 mm leg would lie on each other.
        var along = new StirrupDistribution { StartMm = new(0, 0), EndMm = new(0, 1000), MaximumSpacingMm = 200 };
        // ThrowsAny also accepts exception types derived from ArgumentException.
        Assert.ThrowsAny<ArgumentException>(() => Distribute(space, tr, bar, along));
        Assert.Empty(All<BlockReference>(space.ObjectId, tr));
        // The failed validation left the stored document without a distribution.
        Assert.Null(BarCurveStorage.ReadDocument(bar, tr)!.BarDistribution);
    }

    [Fact]
    public void TaperedDistributionFitsEachCopyBetweenTheSidesOfTheOutline()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        // A vertical bar at x = 3000 runs from y = 50 to y = 700, inside an outline whose height
        // goes from 800 to 1200.
        var bar = BarDrawingTests.Draw(space, tr, Straight("T1", new(3000, 50), new(3000, 700)));
        Point2[] outline = [new(0, 0), new(3000, 0), new(3000, 1200), new(0, 800)];

        // The command tries each side as the base; only the two parallel sides can be one.
        Assert.ThrowsAny<ArgumentException>(() => TrapezoidalProfile.FromContour(outline, 0));
        // Side 1 is accepted as the base. The plan is then given 50 mm offsets at both ends and a
        // maximum spacing of 300 mm.
        var plan = TrapezoidalProfile.FromContour(outline, 1).Item1 with { StartOffsetMm = 50, EndOffsetMm = 50, MaximumSpacingMm = 300 };
        Distribute(space, tr, bar, plan);
        BarSectionDrawing.RefreshSectionBlocks(db, tr);

        var copies = All<Polyline>(Assert.Single(All<BlockReference>(space.ObjectId, tr)).BlockTableRecord, tr);
        Assert.Equal(plan.StationsMm().Count, copies.Length);
        // The outline narrows from 1200 to 800 mm, and so do the copies.
        Assert.True(copies[0].Length > 1100 && copies[^1].Length < 800, $"{copies[0].Length} {copies[^1].Length}");
    }

    [Fact]
    public void SpiralBarBlockDrawsTheHelixAndNamesItsMark()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();

        // count reports how many entities were written into the block definition.
        var definition = SpiralBarBlocks.BuildSpiralBlock(db, tr, new SpiralBar { Mark = "S7" }, 1, new GalbeTor.UI.Settings.GalbeTorSettings(), out int count);

        // The definition holds exactly count entities, at least one helix polyline, and a text
        // naming S7.
        Assert.Equal(count, All<Entity>(definition, tr).Length);
        Assert.NotEmpty(All<Polyline>(definition, tr));
        Assert.Contains(All<DBText>(definition, tr), t => t.TextString.Contains("S7"));
        // AutoCAD takes the name as a C string, so a control character would cut it short.
        Assert.DoesNotContain(((BlockTableRecord)tr.GetObject(definition, OpenMode.ForRead)).Name, char.IsControl);
    }

    [Fact]
    public void SectionsOfABarAreSetOnTheGuidePointsOfItsHostStirrup()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        var host = BarDrawingTests.Draw(space, tr, DistributionTests.Link());
        var bar = BarDrawingTests.Draw(space, tr, BarDrawingTests.Bar());
        var link = BarCurveStorage.ReadDocument(host, tr, true)!;
        // Default guides are saved on the stirrup, and the first two guide points for a 12 mm bar
        // are used.
        GuideStorage.SaveGuides(host, tr, new StirrupSectionGuides());
        var points = GuideStorage.LoadGuides(host, tr)!.Points(link, 12).Take(2).Select(p => new Point3d(p.X, p.Y, 0)).ToArray();

        // One section block is inserted for the bar at each guide point.
        var placed = points.Select(p => (BlockReference)tr.GetObject(BarSectionDrawing.InsertBarSectionAt(space, tr, bar,
            BarSectionProjection.FromBar(BarCurveStorage.ReadDocument(bar, tr, true)!), p, link.DrawingUnitMm), OpenMode.ForRead)).ToArray();

        // Each block draws exactly one circle, and that circle's centre is the guide point it was
        // placed on.
        Assert.Equal(points, placed.Select(b => Assert.Single(BarSectionDrawing.CollectCircleCentres(b, tr))));
        // Each placed block resolves back to the bar.
        Assert.All(placed, b => Assert.Equal(bar.ObjectId, BarSectionDrawing.ResolvePlacementId(b, tr)));
    }

    [Fact]
    public void MultiBarSectionRowIsPlacedThenRevisedInPlace()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        var bar = BarDrawingTests.Draw(space, tr, BarDrawingTests.Bar());
        var projection = BarSectionProjection.FromBar(BarCurveStorage.ReadDocument(bar, tr, true)!);
        // Three sections 100 mm apart in the 90 degree direction from (0, 500) give circles at y =
        // 500, 600 and 700.
        var block = (BlockReference)tr.GetObject(BarSectionDrawing.InsertArrayInstance(space, tr, bar, projection, new BarSectionArray(3, 100, 90), new Point3d(0, 500, 0)), OpenMode.ForRead);
        double[] Ys() => [.. BarSectionDrawing.CollectCircleCentres(block, tr).Select(c => Math.Round(c.Y, 6))];
        Assert.Equal([500, 600, 700], Ys());

        // Rebinding in place to five sections at a 0 degree direction keeps every centre at y =
        // 500.
        BarSectionDrawing.RebindSectionBlock(block, tr, bar, projection, new BarSectionArray(5, 50, 0));
        MarkPlacement.RefreshMarks(space, tr, null);

        Assert.Equal((5, bar.ObjectId), (BarSectionDrawing.ReadBarSectionArray(block, tr)!.Count, BarSectionDrawing.ResolvePlacementId(block, tr)));
        Assert.Equal([500, 500, 500, 500, 500], Ys());
        // Once the rebind has been made, a refresh is expected to return 0.
        Assert.Equal(0, BarSectionDrawing.RefreshSectionBlocks(db, tr));
    }

    [Fact]
    public void CrossSectionDrawsTheBarsTheCutMeetsInsideTheLinkZone()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        var plan = new StirrupDistribution { StartMm = new(0, 0), EndMm = new(3000, 0), MaximumSpacingMm = 200 };
        // The link's quantity is set to the number of stations in its own distribution plan.
        var link = BarDrawingTests.Draw(space, tr, DistributionTests.Link(plan) with { Quantity = plan.StationsMm().Count });
        var linkId = BarCurveStorage.ReadDocument(link, tr, false)!.EntityId;
        foreach (var (mark, y, row) in new[] { ("B1", -150, "Bottom"), ("B2", 150, "Top") })
            BarDrawingTests.Draw(space, tr, Straight(mark, new(-100, y), new(3100, y)) with { SectionReference = new(linkId, row) });

        // The cut runs vertically at x = 1500 from y = -400 to y = 400, crossing both bars.
        Point2 start = new(1500, -400), end = new(1500, 400);
        var found = CrossSectionLinks.DiscoverPlacedBars(db, tr, db.CurrentSpaceId, start, end, 1);
        (start, end) = RebarCrossSection.BalancedCut(found.Link, start, end, CrossSectionLinks.GetCalloutClearance());
        found = CrossSectionLinks.DiscoverPlacedBars(db, tr, db.CurrentSpaceId, start, end, 1, found.LinkId);
        Assert.Equal((link.ObjectId, 2), (found.LinkId, found.Bars.Length));
        var options = new CrossSectionOptions
        {
            StirrupColorHex = found.StirrupColor, SourceColors = found.SourceColors, Placements = found.Placements, DetailScale = 20, AutoDiscover = true,
            Label = "A", CoverMm = 30, SheetScale = 50, Rows = [.. found.Bars.Select(b => new CrossSectionRow(b.EntityId, b.SectionReference!.Row))],
        };
        // The cross section is built from the link, the bars and the balanced cut, using the
        // options just set.
        var result = RebarCrossSection.Build(found.Link, found.Bars, start, end, options);
        // The block is appended and registered with the transaction before the callout and the
        // references are stored on it.
        using var block = CrossSectionLinks.CreateCrossSectionBlock(db, tr, result, options, 1);
        space.AppendEntity(block);
        tr.AddNewlyCreatedDBObject(block, true);
        var callout = SectionCalloutFactory.CreateCallout(space, tr, [start, end], new Point3d(end.X, end.Y + 100, 0), new SectionCalloutOptions(), new SectionCalloutStyle(), 1);
        // The link, the callout and the bar ids are stored on the block, so a later refresh can
        // find and rebuild it.
        CrossSectionLinks.StoreLinkReferences(block, tr, found.LinkId, callout, found.BarIds, new(1, options, 1, [.. found.Bars.Select(b => b.EntityId)], true));

        // Two bars of two each: four bar circles, each hatched.
        Assert.Equal((4, 4), (result.Bars.Count, All<Hatch>(block.BlockTableRecord, tr).Length));
        // One cross section is expected to be refreshed, and its stored links must read back.
        Assert.Equal(1, CrossSectionLinks.RefreshCrossSections(db, tr));
        Assert.NotNull(CrossSectionLinks.Read(block, tr));
    }

    [Fact]
    public void CalloutEditRewritesItsLabelOnEveryPart()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        // A callout is drawn along (0, 0) to (1000, 0), with its label placed at (500, 200).
        SectionCalloutFactory.CreateCallout(space, tr, [new(0, 0), new(1000, 0)], new Point3d(500, 200, 0), new SectionCalloutOptions(), new SectionCalloutStyle(), 1);
        BlockReference[] Parts() => All<BlockReference>(space.ObjectId, tr);

        // The edit starts from whichever part is picked.
        var line = (Polyline)tr.GetObject(SectionCalloutFactory.GetCalloutId(Parts()[0], tr), OpenMode.ForWrite);
        var record = SectionCalloutFactory.ReadCalloutRecord(line, tr);
        // Scaling by the record's unit gives back the input vertices.
        Assert.Equal([new(0, 0), new(1000, 0)], SectionCalloutFactory.GetScaledVertices(line, record.UnitMm));
        // Only the label in the options is changed to B; the vertices are kept.
        SectionCalloutFactory.ApplyCalloutGeometry(line, tr, record with { Options = record.Options with { Label = "B" } });
        // The refresh redraws the callout's parts from the updated record.
        SectionCalloutFactory.RefreshCallouts(db, tr, null);

        Assert.Equal("B", SectionCalloutFactory.ReadCalloutRecord(line, tr).Options.Label);
        var texts = Parts().SelectMany(b => All<DBText>(b.BlockTableRecord, tr)).Select(t => t.TextString).ToArray();
        // Every part now shows B-B, and no text still holds the old label A.
        Assert.Contains("B-B", texts);
        Assert.DoesNotContain(texts, t => t.Contains('A'));
    }
}
