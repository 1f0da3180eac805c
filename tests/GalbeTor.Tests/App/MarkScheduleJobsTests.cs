using App.BeamOutlines;
using App.BlockOverrules;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
using GalbeTor.UI.Forms;
using GalbeTor.UI.Settings;
using Host = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Messages = Localization.Messages;

namespace GalbeTor.Tests.App;

using Database = Autodesk.AutoCAD.DatabaseServices.Database;

/// <summary>The mark, schedule and sheet jobs, from behind the licence check: what their commands call, in order.</summary>
public class MarkScheduleJobsTests
{
    private static BarMarkStyle Style(Database db, bool section = false, bool distribution = false) =>
        LayoutUnits.GetBarMarkStyle(GalbeTorSettingsStore.Load(), db, db.CurrentSpaceId, section, null, distribution);

    internal static T[] InSpace<T>(BlockTableRecord space, Transaction tr) =>
        [.. space.Cast<ObjectId>().Where(id => !id.IsErased).Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>()];

    private static string[] Texts(BlockReference block, Transaction tr) =>
        [.. InSpace<DBText>((BlockTableRecord)tr.GetObject(block.BlockTableRecord, OpenMode.ForRead), tr).Select(t => t.TextString)];

    /// <summary>A drawing open in the host with one bar drawn by the plug-in's writers.</summary>
    private static (Document, ObjectId) Open(string name, BarCurveDocument bar)
    {
        var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var id = BarDrawingTests.Draw((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite), tr, bar).ObjectId;
        tr.Commit();
        return (Host.DocumentManager.Add(db, name), id);
    }

    [Fact]
    public void MarkAndDistributionMarkArePlacedByTheirJigsAndStayAsPlaced()
    {
        var (document, barId) = Open("marks.dwg", BarDrawingTests.Bar());
        var plan = new StirrupDistribution { StartMm = new Point2(0, 0), EndMm = new Point2(0, 3000), MaximumSpacingMm = 200 };
        var (distributed, linkId) = Open("distribution.dwg", DistributionTests.Link(plan));
        try
        {
            // GALBETOR_MARKS: the jig's leader point, then its text direction.
            var db = document.Database;
            Curve guide;
            using (var tr = db.TransactionManager.StartTransaction())
                guide = MarkPlacement.CloneNearestCurve(tr, barId, new Point3d(500, 0, 0));
            using var jig = new BarMarkPlacementJig(BarDrawingTests.Bar(), guide, new Point3d(500, 0, 0), Style(db), db, null);
            document.Editor.Answers.Enqueue(new Point3d(600, 300, 0));
            document.Editor.Answers.Enqueue(new Point3d(900, 300, 0));
            Assert.True(jig.RunJig(document.Editor));
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                var mark = MarkPlacement.InsertMarkForCurve(space, tr, barId, BarDrawingTests.Bar(), jig.Position, jig.Anchor, Style(db), jig.TextDirectionPoint, barId);
                Assert.True(MarkPlacement.TryGetAnchorPoints(mark, tr, out var anchors));
                Assert.Equal([new Point3d(600, 0, 0), new Point3d(600, 300, 0)], anchors[..2]);
                // A fresh mark matches its bar: a refresh leaves it as it is.
                Assert.Equal(0, MarkPlacement.RefreshMarks(space, tr));
            }

            // GALBETOR_DISTRIBUTIONMARK: a point left of the distribution axis (which runs up Y).
            db = distributed.Database;
            BarCurveDocument link;
            using (var tr = db.TransactionManager.StartTransaction())
                link = BarCurveStorage.ReadDocument((Polyline)tr.GetObject(linkId, OpenMode.ForRead), tr, true)!;
            using var bracketJig = new DistributionJig(link, Style(db, distribution: true), db, new Point3d(-200, 1500, 0));
            distributed.Editor.Answers.Enqueue(new Point3d(-250, 1000, 0));
            Assert.Equal(Autodesk.AutoCAD.EditorInput.PromptStatus.OK, distributed.Editor.Drag(bracketJig).Status);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                var bracket = MarkPlacement.InsertBracketMark(space, tr, linkId, link, bracketJig.Position, Style(db, distribution: true), bracketJig.Side);
                Assert.Equal((1, Math.PI / 2), (bracketJig.Side, bracket.Rotation));
                Assert.Equal(0, bracket.Position.DistanceTo(new Point3d(-250, 0, 0)), 9);
                Assert.True(MarkPlacement.IsBarMarkBlock(bracket, tr));
                Assert.Equal(0, MarkPlacement.RefreshMarks(space, tr));
            }
        }
        finally
        {
            Host.DocumentManager.Close(document);
            Host.DocumentManager.Close(distributed);
        }
    }

    [Fact]
    public void MultiMarkGroupsTheCrossedBarsOfOneMarkUnderOneMarkLinkedToEach()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        var bars = new[] { 0, 200 }.Select(y =>
        {
            var bar = BarDrawingTests.Draw(space, tr, BarDrawingTests.Bar());
            bar.TransformBy(Matrix3d.Displacement(new Vector3d(0, y, 0)));
            return bar;
        }).ToArray();
        // What the command's cut line at x = 500 finds: each bar crossed once.
        var primary = BarCurveStorage.ReadDocument(bars[0], tr)!;
        var groups = MultiBarMarkLayout.Group(bars.Select((bar, i) =>
            new MultiBarMarkHit(bar.Handle.ToString(), "A1", 12, "B500B", 2, new Point2(500, i * 200), i, primary.ReinforcementRole)));

        var placement = Assert.Single(MultiBarMarkLayout.Place(groups, new Point2(800, 600), Style(db)));
        var mark = MarkPlacement.InsertMultiSourceMark(space, tr, [bars[0].ObjectId, bars[1].ObjectId], bars[0].ObjectId,
            primary with { Quantity = placement.Group.Quantity }, new Point3d(500, 0, 0),
            new Point3d(placement.KneeMm.X, placement.KneeMm.Y, 0), new Point3d(placement.DirectionMm.X, placement.DirectionMm.Y, 0), Style(db));

        Assert.Equal(4, placement.Group.Quantity);
        Assert.True(MarkPlacement.IsBarMarkBlock(mark, tr));
        Assert.Equal(0, MarkPlacement.RefreshMarks(space, tr));
        Assert.Equal(["A1", "4Ø12"], Texts(mark, tr));
    }

    [Fact]
    public void SectionMarksTieOneMarkToTheSelectedSectionsOfOneBar()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        var bar = BarDrawingTests.Draw(space, tr, BarDrawingTests.Bar());
        var document = BarCurveStorage.ReadDocument(bar, tr)!;
        ObjectId[] sections = [.. new[] { 0, 100, 200 }.Select(x =>
            BarSectionDrawing.InsertBarSectionAt(space, tr, bar, BarSectionProjection.FromBar(document), new Point3d(x, 2000, 0)))];

        var anchors = MarkPlacement.CollectAnchorPoints(tr, sections, bar.ObjectId);
        var mark = MarkPlacement.InsertSectionedMark(space, tr, bar.ObjectId, document with { Quantity = anchors.Length }, sections,
            new Point3d(50, 2300, 0), new Point3d(150, 2300, 0), 1);

        Assert.Equal([0d, 100, 200], anchors.Select(p => p.X));
        // The mark counts the selected sections, not the bar's own quantity of two.
        Assert.Equal(["A1", "3Ø12"], Texts(mark, tr));
        Assert.Equal(0, MarkPlacement.RefreshMarks(space, tr));
    }

    [Fact]
    public void EveryScheduleModePlacesItsTableAsAStampedBlock()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        var bar = BarCurveStorage.ReadDocument(BarDrawingTests.Draw(space, tr, BarDrawingTests.Bar()), tr)!;
        // The rows as the schedules dialog gets them.
        var catalogue = CatalogueStore.RebuildCatalogue(db);
        var rows = ReinforcementDetailing.Consolidate(ReinforcementDetailing.Consolidate(BarBendingSchedule.Build([bar]))
            .Select(row => ElementSpecification.Total(row, catalogue)).Concat(SpiralBarBlocks.ReadBarSchedule(db, null)));
        string[] modes = [Messages.BarBendingScheduleMode(), Messages.BillOfMaterialMode(), Messages.ShapeCutListMode(),
            Messages.ReinforcementDetailsMode(), Messages.MeshMaterialRecapMode(), Messages.bO()];

        var tables = modes.Select((mode, i) =>
        {
            var selection = new ScheduleSelection(ScheduleSnapshot.SelectionKind(ScheduleSnapshot.ReportKind(mode)), "", 0, false, false);
            var schedule = ScheduleSnapshot.Build(selection, rows, [], ConstructiveRebarDimensioner.GetRebarTotals(db));
            return (schedule, ScheduleSheet.InsertScheduleBlock(db, tr, schedule, new Point3d(0, i * 1000, 0), Matrix3d.Identity, 1));
        }).ToArray();

        Assert.Equal(6, tables.Select(t => t.schedule.Title).Distinct().Count());
        // Bar tables list the bar, mesh tables have no bars to list.
        Assert.Equal([1, 1, 1, 1, 0, 0], tables.Select(t => t.schedule.Rows.Count));
        Assert.All(tables, t =>
        {
            var block = (BlockTableRecord)tr.GetObject(t.Item2.BlockTableRecord, OpenMode.ForRead);
            Assert.NotEmpty(InSpace<Line>(block, tr));
            var texts = InSpace<MText>(block, tr).Select(m => m.Contents).ToArray();
            Assert.Equal(t.schedule.Title, texts[0]);
            Assert.All(t.schedule.Rows, row => Assert.Contains(row.Cells[0], texts));
        });
    }
}

/// <summary>The schedule refresh runs once at a time for the whole process, so it runs apart from other tests.</summary>
[Collection(nameof(RuntimeTests))]
public class ScheduleRefreshJobTests
{
    [Fact]
    public void RefreshFindsThePlacedScheduleAndMarksOnceThatItCannotRefreshIt()
    {
        var db = new Database();
        var document = Host.DocumentManager.Add(db, "refresh.dwg");
        try
        {
            ObjectId blockId;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Nothing in the plug-in makes the schedule layer its alert goes on: this drawing has it.
                var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                var layer = new LayerTableRecord { Name = GalbeTorLayers.Schedule };
                layers.Add(layer);
                tr.AddNewlyCreatedDBObject(layer, true);
                var selection = new ScheduleSelection(ScheduleSnapshot.SelectionKind(ScheduleSnapshot.ReportKind(Messages.BarBendingScheduleMode())), "", 0, false, false);
                var reference = ScheduleSheet.InsertScheduleBlock(db, tr, ScheduleSnapshot.Build(selection, [], [], []), Point3d.Origin, Matrix3d.Identity, 1);
                ((LayerTableRecord)tr.GetObject(reference.LayerId, OpenMode.ForWrite)).IsLocked = true;
                blockId = reference.BlockTableRecord;
                tr.Commit();
            }

            DocumentScheduleSync.QueueDocumentUpdate(document);
            DocumentScheduleSync.QueueDocumentUpdate(document);

            using var read = db.TransactionManager.StartTransaction();
            var alert = Assert.Single(MarkScheduleJobsTests.InSpace<MText>((BlockTableRecord)read.GetObject(blockId, OpenMode.ForRead), read), m => m.Contents.StartsWith(ScheduleSheet.ELine));
            Assert.Equal(GalbeTorLayers.Schedule, alert.Layer);
        }
        finally { Host.DocumentManager.Close(document); }
    }
}
