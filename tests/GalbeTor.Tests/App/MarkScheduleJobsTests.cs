/*
 * Drives the mark, schedule, detail-scale and frame jobs through the calls their commands make.
 * Jigs are fed with answers queued on the host editor. The file covers multi-bar and sectioned
 * marks, every schedule mode inserted as a block, bending dimension labels, detail blocks, sheet
 * fold strokes and picks that must be refused. Open adds a host document with one bar already
 * committed, and tests that use it close that document in finally. Most mark tests end with
 * RefreshMarks returning zero, to show that a freshly placed mark already agrees with its bar.
 */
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
    /// <summary>
    /// Bar mark style for the current space, from freshly loaded settings. Passing true asks for
    /// the style used by distribution and bracket marks.
    /// </summary>
    private static BarMarkStyle Style(Database db, bool distribution = false) =>
        LayoutUnits.GetBarMarkStyle(GalbeTorSettingsStore.Load(), db, db.CurrentSpaceId, false, null, distribution);

    /// <summary>
    /// Live entities of a block definition, opened for read and filtered to T. Erased ids are
    /// skipped, so content that a rebuild replaced is not counted.
    /// </summary>
    internal static T[] Content<T>(BlockTableRecord block, Transaction tr) =>
        [.. block.Cast<ObjectId>().Where(id => !id.IsErased).Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>()];

    /// <summary>
    /// The text strings inside a mark's block definition, in definition order, which the tests
    /// compare with the mark and its count line.
    /// </summary>
    private static string[] Texts(BlockReference mark, Transaction tr) =>
        [.. Content<DBText>((BlockTableRecord)tr.GetObject(mark.BlockTableRecord, OpenMode.ForRead), tr).Select(t => t.TextString)];

    /// <summary>A drawing open in the host with one bar drawn by the plug-in's writers.</summary>
    internal static (Document, ObjectId) Open(string name, BarCurveDocument bar)
    {
        // Not disposed here: the database becomes the document's database, and callers close that
        // document in finally.
        var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var id = BarDrawingTests.Draw((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite), tr, bar).ObjectId;
        // The bar is committed before the document is added, so the jig and later transactions
        // find it in the drawing.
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
            // MARKS: the jig takes the leader point, then the text direction.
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
                // Inserts the mark from the jig's results (position, anchor and text direction
                // point), as the command does after RunJig succeeds.
                var mark = MarkPlacement.InsertMarkForCurve(space, tr, barId, BarDrawingTests.Bar(), jig.Position, jig.Anchor, Style(db), jig.TextDirectionPoint, barId);
                Assert.True(MarkPlacement.TryGetAnchorPoints(mark, tr, out var anchors));
                // The first two anchors are the point on y = 0 directly below the leader point and
                // the leader point (600, 300) itself.
                Assert.Equal([new Point3d(600, 0, 0), new Point3d(600, 300, 0)], anchors[..2]);
                // The inserted mark already matches its bar, so no mark is refreshed.
                Assert.Equal(0, MarkPlacement.RefreshMarks(space, tr));
            }

            // DISTRIBUTIONMARK: a point left of the distribution axis, which runs up Y.
            db = distributed.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var link = BarCurveStorage.ReadDocument((Polyline)tr.GetObject(linkId, OpenMode.ForRead), tr, true)!;
                // The drag starts from (-200, 1500) and ends on the one queued answer, (-250,
                // 1000).
                using var bracketJig = new DistributionJig(link, Style(db, true), db, new Point3d(-200, 1500, 0));
                distributed.Editor.Answers.Enqueue(new Point3d(-250, 1000, 0));
                Assert.Equal(Autodesk.AutoCAD.EditorInput.PromptStatus.OK, distributed.Editor.Drag(bracketJig).Status);
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                var bracket = MarkPlacement.InsertBracketMark(space, tr, linkId, link, bracketJig.Position, Style(db, true), bracketJig.Side);
                // A point at negative X gives side 1, and the bracket is turned a quarter turn to
                // lie along the distribution's Y axis.
                Assert.Equal((1, Math.PI / 2), (bracketJig.Side, bracket.Rotation));
                // The bracket takes the answered X of -250 but sits at Y = 0, where the
                // distribution starts, not at the answered Y of 1000.
                Assert.Equal(0, bracket.Position.DistanceTo(new Point3d(-250, 0, 0)), 9);
                Assert.Equal(0, MarkPlacement.RefreshMarks(space, tr));
            }
        }
        finally
        {
            // Both documents are closed here, whether or not an assertion failed.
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
        // Two identical bars, the second shifted 200 along Y, so they form two parallel rows.
        var bars = new[] { BarDrawingTests.Draw(space, tr, BarDrawingTests.Bar()), BarDrawingTests.Draw(space, tr, BarDrawingTests.Bar()) };
        bars[1].TransformBy(Matrix3d.Displacement(new Vector3d(0, 200, 0)));
        // The first bar's document supplies the role for each hit and serves as the template for
        // the mark text.
        var primary = BarCurveStorage.ReadDocument(bars[0], tr)!;
        // What the command's cut line at x = 500 finds: each bar of two crossed once.
        var groups = MultiBarMarkLayout.Group(bars.Select((bar, i) =>
            new MultiBarMarkHit(bar.Handle.ToString(), "A1", 12, "B500B", 2, new Point2(500, i * 200), i, primary.ReinforcementRole)));

        // Both hits carry mark A1, so they form one group and Place returns a single placement.
        // Its knee and direction points come from the pick (800, 600) and the style.
        var placement = Assert.Single(MultiBarMarkLayout.Place(groups, new Point2(800, 600), Style(db)));
        Point3d At(Point2 p) => new(p.X, p.Y, 0);
        // The group's quantity, 2 + 2 = 4, replaces the bar's own, which is why the text reads
        // 4Ø12.
        var mark = MarkPlacement.InsertMultiSourceMark(space, tr, [bars[0].ObjectId, bars[1].ObjectId], bars[0].ObjectId,
            primary with { Quantity = placement.Group.Quantity }, new Point3d(500, 0, 0), At(placement.KneeMm), At(placement.DirectionMm), Style(db));

        // The mark is linked to both bars and already current, so nothing is refreshed.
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
        // Three section symbols of the same bar at x = 0, 100 and 200 on y = 2000, all from one
        // projection of the bar.
        ObjectId[] sections = [.. new[] { 0, 100, 200 }.Select(x =>
            BarSectionDrawing.InsertBarSectionAt(space, tr, bar, BarSectionProjection.FromBar(document), new Point3d(x, 2000, 0)))];

        // Yields one anchor per selected section, in the order the sections are given.
        var anchors = MarkPlacement.CollectAnchorPoints(tr, sections, bar.ObjectId);
        // The mark's quantity is set to the anchor count, 3.
        var mark = MarkPlacement.InsertSectionedMark(space, tr, bar.ObjectId, document with { Quantity = anchors.Length }, sections,
            new Point3d(50, 2300, 0), new Point3d(150, 2300, 0), 1);

        // The anchors' X values follow the positions where the sections were inserted.
        Assert.Equal([0d, 100, 200], anchors.Select(p => p.X));
        // The mark counts the selected sections, not the bar's own two.
        Assert.Equal(["A1", "3Ø12"], Texts(mark, tr));
        Assert.Equal(0, MarkPlacement.RefreshMarks(space, tr));
    }

    [Fact]
    public void EveryScheduleModePlacesItsTableAsABlock()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var bar = BarCurveStorage.ReadDocument(BarDrawingTests.Draw((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite), tr, BarDrawingTests.Bar()), tr)!;
        // The catalogue is rebuilt from this drawing before the element totals are taken against
        // it.
        var catalogue = CatalogueStore.RebuildCatalogue(db);
        // Rows are built in stages. The bar's bending schedule is consolidated and totalled per
        // element against the catalogue. Spiral bar rows read from the drawing are appended, and
        // the combined list is consolidated once more.
        var rows = ReinforcementDetailing.Consolidate(ReinforcementDetailing.Consolidate(BarBendingSchedule.Build([bar]))
            .Select(row => ElementSpecification.Total(row, catalogue)).Concat(SpiralBarBlocks.ReadBarSchedule(db, null)));
        // Six report modes, each expected to produce its own table.
        string[] modes = [Messages.BarBendingScheduleMode(), Messages.BillOfMaterialMode(), Messages.ShapeCutListMode(),
            Messages.ReinforcementDetailsMode(), Messages.MeshMaterialRecapMode(), Messages.bO()];

        var tables = modes.Select((mode, i) =>
        {
            // The mode string chooses the report kind, and the report kind chooses what the
            // selection covers.
            var selection = new ScheduleSelection(ScheduleSnapshot.SelectionKind(ScheduleSnapshot.ReportKind(mode)), "", 0, false, false);
            var schedule = ScheduleSnapshot.Build(selection, rows, [], ConstructiveRebarDimensioner.GetRebarTotals(db));
            // Each table is inserted 1000 units further along Y, using the mode's index.
            return (schedule, ScheduleSheet.InsertScheduleBlock(db, tr, schedule, new Point3d(0, i * 1000, 0), Matrix3d.Identity, 1));
        }).ToArray();

        // Six distinct titles show that each mode built a different table.
        Assert.Equal(6, tables.Select(t => t.schedule.Title).Distinct().Count());
        // With a single bar, the first four modes give one row each and the last two give none.
        Assert.Equal([1, 1, 1, 1, 0, 0], tables.Select(t => t.schedule.Rows.Count));
        Assert.All(tables, t =>
        {
            var block = (BlockTableRecord)tr.GetObject(t.Item2.BlockTableRecord, OpenMode.ForRead);
            // Every table block holds grid lines and carries its title as the first MText. Each
            // row's first cell appears among the block's texts.
            Assert.NotEmpty(Content<Line>(block, tr));
            var texts = Content<MText>(block, tr).Select(m => m.Contents).ToArray();
            Assert.Equal(t.schedule.Title, texts[0]);
            Assert.All(t.schedule.Rows, row => Assert.Contains(row.Cells[0], texts));
        });
    }

    [Fact]
    public void DrawingDimensioningLabelsEveryLegAndBendOfTheBar()
    {
        // Only the labels: the sketch block is named with Guid.ToString(Messages.t()), which the hidden string stops.
        var row = BarBendingSchedule.Build([BarDrawingTests.Bar() with { Quantity = 1 }])[0];

        // One label is produced per schedule dimension, in the same order, in millimetres.
        var labels = ReinforcementDrawingLayout.Labels(row, 2.5 * 2.5, DrawingUnit.Millimetre);

        Assert.Equal(row.Dimensions.Count, labels.Count);
        // A straight leg reads "<label> = <length>mm" with up to three decimals, so a 1000 mm leg
        // starts with "<label> = 1000mm". An arc reads "<label>: R 30mm". StartsWith lets the text
        // continue after that.
        Assert.All(labels.Zip(row.Dimensions), p => Assert.StartsWith(p.Second.Label + (p.Second.Kind == BarBendingDimensionKinds.Arc
            ? ": R 30mm" : $" = {p.Second.LengthMm:0.###}mm"), p.First.Text));
    }

    [Fact]
    public void ScalePutsLooseGeometryIntoADetailBlockAndRescalesItLater()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        var line = new Line(new Point3d(10, 0, 0), new Point3d(110, 0, 0));
        var circle = new Circle(new Point3d(500, 500, 0), Vector3d.ZAxis, 120);
        // A line and a circle added as two loose objects, not yet in any block.
        Entity[] picks = [line, circle];
        foreach (var entity in picks)
        {
            space.AppendEntity(entity);
            tr.AddNewlyCreatedDBObject(entity, true);
        }
        var settings = GalbeTorSettingsStore.Load();
        // The sheet scale comes from the loaded settings, and the detail is drawn at 1:10.
        var plan = new DetailScalePlan { SheetScale = settings.DrawingPresentation.ScaleDenominator, DetailScale = 10 };

        // Picked together, each loose object makes its own detail, as SCALE groups them.
        var details = picks.Select(e => DetailScaleHelper.CreateDetailBlock(space, tr, DetailScaleHelper.CollectRelatedIds([e.ObjectId], space, tr), plan, Point3d.Origin, settings, 1, true)).ToArray();
        // The line was picked first, so its detail comes first.
        var detail = details[0];

        // In place: the detail stands over the line and hides it.
        Assert.False(line.Visible);
        // The detail stores the id of the line it was made from.
        Assert.Equal([line.ObjectId], DetailScaleHelper.GetSourceIds(detail, tr));
        // Picked again with another scale, the detail takes it; the same scale again changes nothing.
        var larger = plan with { DetailScale = 20 };
        // The return value tells a rebuild (true) from a plan that already matched (false).
        Assert.True(DetailScaleHelper.SyncDetailBlock(detail, tr, larger, settings));
        Assert.False(DetailScaleHelper.SyncDetailBlock(detail, tr, larger, settings));
        // The stored scale record now holds the whole new plan, sheet scale included.
        Assert.Equal(larger, DetailScaleHelper.ReadScaleRecord(detail, tr).Plan);
        // The circle's detail still has scale 10, so the new plan changes it too.
        Assert.True(DetailScaleHelper.SyncDetailBlock(details[1], tr, larger, settings));
        // After rescaling, each detail block still holds exactly one entity of its source's type.
        Assert.Equal([typeof(Line), typeof(Circle)], details.Select(d => Content<Entity>((BlockTableRecord)tr.GetObject(d.BlockTableRecord, OpenMode.ForRead), tr).Single().GetType()));
    }

    [Fact]
    public void DrawingFrameTakesTheSheetScaleAndFoldsAtTheFoldWidth()
    {
        var settings = new GalbeTorSettings();
        // The frame starts from the default presentation and frame settings, then switches to A1
        // with fold marks on.
        var options = settings.DrawingPresentation.Frame(settings.DrawingFrame) with { Format = "A1", FoldMarks = true };

        // Each stroke is vertical or horizontal. The check below reads X for vertical strokes and
        // Y for horizontal ones: 841 − 210 = 631, then 421, 211 and 1, and finally the 297 mm
        // horizontal fold.
        var strokes = options.FoldStrokes();

        // A1 in landscape, 841 by 594 mm.
        Assert.Equal((841, 594), options.PaperSize());
        // Model space in millimetres takes the sheet scale; paper space is 1:1.
        Assert.Equal(settings.DrawingPresentation.ScaleDenominator, options.PlacementFactor(1));
        // With 25.4 millimetres per unit in paper space, the factor is 1/25.4, checked to twelve
        // places.
        Assert.Equal(1 / 25.4, options.PlacementFactor(25.4, true), 12);
        // Folds every 210 mm from the right edge and at 297 mm up, each marked at both edges.
        Assert.Equal([631d, 631, 421, 421, 211, 211, 1, 1, 297, 297], strokes.Select(s => s.X1 == s.X2 ? s.X1 : s.Y1));
    }

    [Fact]
    public void PicksThatAreNotBarsOrSectionsAreRefusedBeforeAnythingIsDrawn()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        var bar = BarDrawingTests.Draw(space, tr, BarDrawingTests.Bar());
        // A plain two-point polyline at y = 500 that was not written by the bar writers.
        var plain = new Polyline();
        plain.AddVertexAt(0, new Point2d(0, 500), 0, 0, 0);
        plain.AddVertexAt(1, new Point2d(800, 500), 0, 0, 0);
        space.AppendEntity(plain);
        tr.AddNewlyCreatedDBObject(plain, true);
        var document = BarCurveStorage.ReadDocument(bar, tr)!;

        // EXTRACTBAR finds no bar behind a plain polyline; a section mark needs a section of the bar,
        // a bracket mark a distribution.
        Assert.True(ExtractedBarRecords.FindBarEntityId(plain, tr).IsNull);
        // The polyline given as a section is not a section of the bar, so the sectioned mark is
        // refused.
        Assert.Throws<ArgumentException>(() => MarkPlacement.InsertSectionedMark(space, tr, bar.ObjectId, document, [plain.ObjectId], Point3d.Origin, new Point3d(1, 0, 0), 1));
        // The bracket mark is refused for this bar, because a bracket mark needs a distribution.
        Assert.Throws<ArgumentException>(() => MarkPlacement.InsertBracketMark(space, tr, bar.ObjectId, document, Point3d.Origin, Style(db, true), 1));
        // The space still holds just the bar and the polyline, in that order, so the refused calls
        // added nothing.
        Assert.Equal([bar.ObjectId, plain.ObjectId], space.Cast<ObjectId>());
    }
}

/// <summary>The schedule refresh runs once at a time in the process, so this runs apart from other tests.</summary>
[Collection(nameof(RuntimeTests))]
public class ScheduleRefreshJobTests
{
    [Fact]
    public void RefreshFindsThePlacedScheduleAndMarksOnceThatItCannotRefreshIt()
    {
        // Not disposed here: the document added next takes this database and is closed in finally.
        var db = new Database();
        var document = Host.DocumentManager.Add(db, "refresh.dwg");
        try
        {
            ObjectId blockId;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var selection = new ScheduleSelection(ScheduleSnapshot.SelectionKind(ScheduleSnapshot.ReportKind(Messages.BarBendingScheduleMode())), "", 0, false, false);
                // An empty bar bending schedule with no rows, placed at the origin.
                var reference = ScheduleSheet.InsertScheduleBlock(db, tr, ScheduleSnapshot.Build(selection, [], [], []), Point3d.Origin, Matrix3d.Identity, 1);
                ((LayerTableRecord)tr.GetObject(reference.LayerId, OpenMode.ForWrite)).IsLocked = true;
                // The schedule's layer has just been locked, so the refresh cannot rewrite the
                // block. The definition id is kept to look for the alert afterwards.
                blockId = reference.BlockTableRecord;
                tr.Commit();
            }

            // Queued twice on purpose, yet the alert must appear only once.
            DocumentScheduleSync.QueueDocumentUpdate(document);
            DocumentScheduleSync.QueueDocumentUpdate(document);

            using var read = db.TransactionManager.StartTransaction();
            var alerts = MarkScheduleJobsTests.Content<MText>((BlockTableRecord)read.GetObject(blockId, OpenMode.ForRead), read);
            // Exactly one MText in the block starts with ELine, and it sits on the schedule layer.
            Assert.Equal(GalbeTorLayers.Schedule, Assert.Single(alerts, m => m.Contents.StartsWith(ScheduleSheet.ELine)).Layer);
        }
        finally { Host.DocumentManager.Close(document); }
    }
}
