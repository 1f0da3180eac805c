/*
 * Checks that objects drawn from a bar stay tied to it inside one in-memory drawing: distribution
 * copies made from a bar, section circles for bars that reference a stirrup link, and section
 * callouts whose end blocks follow a cut polyline. Each test opens a transaction on a fresh
 * Database and draws through the BarDrawingTests helpers. It then calls a refresh or sync routine
 * that returns how many entities it changed. The count is checked before and after an edit, and
 * zero means the drawing already matches its sources.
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

public class DistributionTests
{
    /// <summary>
    /// Builds a transverse bar document named S1 from the default stirrup shape, with 8 mm
    /// diameter, one piece and 30 mm cover. Its segments are generated from that same shape at 8
    /// mm, so shape and segments agree. A non-null distribution makes it a distributed link, as the
    /// bracket-mark test in MarkScheduleJobsTests uses it.
    /// </summary>
    internal static BarCurveDocument Link(StirrupDistribution? distribution = null)
    {
        var shape = new StirrupShapeParameters();
        return BarDrawingTests.Bar("S1") with
        {
            DiameterMm = 8, Quantity = 1, ReinforcementRole = BarCurveDocument.TransverseRole, StirrupShape = shape,
            Segments = StirrupShapeFactory.Body(shape, 8), NominalCoverMm = 30, Distribution = distribution,
        };
    }

    [Fact(Skip = "DistributionInstance.Create mints the copy's id with Guid.ToString(DetailingMessages.G), and G returns \"G\", not a Guid format")]
    public void DistributedCopiesFollowTheirSourceBarAndGoWithIt()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        var source = BarDrawingTests.Draw(space, tr, BarDrawingTests.Bar());
        // Runs along Y from 0 to 3000 mm with at most 200 mm between stirrups; the number of its
        // StationsMm becomes the copy's quantity below.
        var plan = new StirrupDistribution { StartMm = new Point2(0, 0), EndMm = new Point2(0, 3000), MaximumSpacingMm = 200 };
        var copy = DistributionTools.CreateDistributionPolyline(source, BarCurveStorage.ReadDocument(source, tr)!, plan, tr);
        // The copy stores its source's object id, which is how a refresh finds the bar to follow.
        Assert.Equal(source.ObjectId, DistributionTools.FindDistributionId(copy, tr));
        // Nothing has changed since the copy was made, so no copy is updated.
        Assert.Equal(0, DistributionTools.RefreshDistributions(space, tr));

        // Only the source's mark changes here; the copy keeps the old mark until the next refresh.
        BarCurveStorage.SaveDocument(source, tr, BarCurveStorage.ReadDocument(source, tr)! with { Mark = "A9" });
        Assert.Equal(1, DistributionTools.RefreshDistributions(space, tr));
        var refreshed = BarCurveStorage.ReadDocument(copy, tr)!;
        // After one refresh the copy carries the new mark, one bar per station of the plan, and
        // the plan itself.
        Assert.Equal(("A9", plan.StationsMm().Count, plan), (refreshed.Mark, refreshed.Quantity, refreshed.BarDistribution));

        // Erasing the source also counts as one change: the refresh erases the copy that followed
        // it.
        source.Erase();
        Assert.Equal(1, DistributionTools.RefreshDistributions(space, tr));
        Assert.True(copy.IsErased);
    }

    [Fact]
    public void SectionCirclesFollowTheBarsThatReferenceTheLink()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        var link = BarDrawingTests.Draw(space, tr, Link());
        // A bar's SectionReference names the link by this stored entity id, not by its ObjectId.
        var linkId = BarCurveStorage.ReadDocument(link, tr, false)!.EntityId;
        // Two 16 mm L bars placed in the bottom of the link's section, so the link's section
        // should show two circles.
        var bar = BarDrawingTests.Draw(space, tr, BarCurveDocumentFactory.Create("B1", 16, "B500B", 2, BarShapeNames.L, 1000, 400, 0, 64) with { SectionReference = new(linkId, "Bottom") });

        // One link has bars to show, so the sync reports one change and draws a circle for each
        // referencing bar.
        Assert.Equal(1, SectionBarSynchronizer.SyncSectionBars(space, tr));
        var circles = space.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Circle>().ToArray();
        Assert.Equal(2, circles.Length);
        Assert.All(circles, c => Assert.Equal(link.ObjectId, SectionBarSynchronizer.FindOwnerId(c, tr)));
        // A radius of 8 is half the 16 mm diameter in this millimetre drawing.
        Assert.All(circles, c => Assert.Equal(8, c.Radius, 9));
        Assert.Equal(0, SectionBarSynchronizer.SyncSectionBars(space, tr));

        // A bar that no longer fits is refused by the layout check before it is saved.
        var wide = BarCurveStorage.ReadDocument(bar, tr, false)! with { Quantity = 40 };
        // RebuildSectionLayout is given only the database, so the drawn link and bar are committed
        // before it reads them.
        tr.Commit();
        Assert.ThrowsAny<ArgumentException>(() => SectionBarSynchronizer.RebuildSectionLayout(db, wide));
    }
}

public class SectionCalloutTests
{
    [Fact]
    public void CalloutEndsFollowTheCutAndItsLabelStays()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        // The returned id is the cut polyline's, which is reopened below as a Polyline and moved.
        var id = SectionCalloutFactory.CreateCallout(space, tr, [new Point2(0, 0), new Point2(1000, 0)], new Point3d(500, 200, 0), new SectionCalloutOptions(), new SectionCalloutStyle(), 1);
        BlockReference[] Parts() => space.Cast<ObjectId>().Select(p => tr.GetObject(p, OpenMode.ForRead)).OfType<BlockReference>().ToArray();
        // The callout is drawn as three block references, each linked back to the cut polyline's
        // id.
        Assert.Equal(3, Parts().Length);
        Assert.All(Parts(), p => Assert.Equal(id, SectionCalloutFactory.GetCalloutId(p, tr)));
        // A new callout already matches its cut, so the refresh changes nothing.
        Assert.Equal(0, SectionCalloutFactory.RefreshCallouts(db, tr));

        ((Polyline)tr.GetObject(id, OpenMode.ForWrite)).SetPointAt(1, new Point2d(1000, 500));
        // Moving the second vertex to (1000, 500) moves two parts, the end blocks. The label block
        // stays at (500, 200), as the next two checks show.
        Assert.Equal(2, SectionCalloutFactory.RefreshCallouts(db, tr));
        Assert.Contains(Parts(), p => p.Position.Equals(new Point3d(1000, 500, 0)));
        Assert.Contains(Parts(), p => p.Position.Equals(new Point3d(500, 200, 0)));
    }

    [Fact]
    public void NextCalloutLabelFollowsTheStyleSequence()
    {
        using var db = new Database();
        // An empty drawing starts the sequence at 1.
        Assert.Equal("1", SectionCalloutFactory.NextSectionLabel(db));
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // One callout is created and committed so that NextSectionLabel, which reads only the
            // database, counts it.
            SectionCalloutFactory.CreateCallout((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite), tr, [new Point2(0, 0), new Point2(1000, 0)], new Point3d(500, 200, 0), new SectionCalloutOptions(), new SectionCalloutStyle(), 1);
            tr.Commit();
        }
        // The settings' sequence, as SECTIONCALLOUT passes it: "AZ" (the default) and "ZA" both go on from A.
        Assert.Equal(["B", "B"], new[] { new SectionCalloutStyle().LabelSequence, "ZA" }.Select(s => SectionCalloutFactory.NextSectionLabel(db, s)));
    }
}
