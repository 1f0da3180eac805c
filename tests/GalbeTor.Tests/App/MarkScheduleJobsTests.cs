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

    private static T[] InSpace<T>(BlockTableRecord space, Transaction tr) =>
        [.. space.Cast<ObjectId>().Where(id => !id.IsErased).Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>()];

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
}
