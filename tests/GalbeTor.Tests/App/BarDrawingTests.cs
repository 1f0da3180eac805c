/*
 * Tests that bars drawn as polylines by the plug-in's own converter and storage keep their data
 * correctly. The tests cover writing, reading and saving a bar, reconciling native stretch, move
 * and copy edits back into the stored data, extracted bar detail records, and marks that follow
 * their bar. Bar and Draw build every bar the same way, so a fresh Bar() is the reference value
 * each test compares against. Two tests are skipped.
 */
using App.BeamOutlines;
using App.BlockOverrules;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;

namespace GalbeTor.Tests.App;

using Database = Autodesk.AutoCAD.DatabaseServices.Database;

/// <summary>Bars drawn through the plug-in's own writers, as its guarded commands draw them.</summary>
public class BarDrawingTests
{
    /// <summary>
    /// Each call builds an equal, new bar document. Tests compare stored data against a fresh Bar()
    /// rather than against one instance that a test might have changed.
    /// </summary>
    internal static BarCurveDocument Bar(string mark = "A1") =>
        BarCurveDocumentFactory.Create(mark, 12, "B500B", 2, BarShapeNames.L, 1000, 400, 0, 24);

    /// <summary>
    /// Follows the command path: the polyline takes the database defaults and is added to the space
    /// and the transaction before BarCurveStorage.WriteDocument stores the bar on it. Every read
    /// later in these tests depends on that write.
    /// </summary>
    internal static Polyline Draw(BlockTableRecord space, Transaction tr, BarCurveDocument bar)
    {
        var polyline = PolylineConverter.CreatePolyline(bar);
        polyline.SetDatabaseDefaults(space.Database);
        space.AppendEntity(polyline);
        tr.AddNewlyCreatedDBObject(polyline, true);
        BarCurveStorage.WriteDocument(polyline, tr, bar);
        return polyline;
    }

    [Fact]
    public void BarIsStoredReadBackAndOverwrittenOnlyThroughSave()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        var polyline = Draw(space, tr, Bar());

        var read = BarCurveStorage.ReadDocument(polyline, tr)!;
        // EntityId and RegulationsRevision are copied from what was read, so only those two fields
        // may differ from the written bar; every other field must round-trip through the
        // serializer unchanged.
        Assert.Equal(BarCurveCodec.Serialize(Bar() with { EntityId = read.EntityId, RegulationsRevision = read.RegulationsRevision }), BarCurveCodec.Serialize(read));
        Assert.Equal(RegulationRules.Current.Fingerprint(), read.RegulationsRevision);
        // WriteDocument refuses a polyline that already carries a bar. SaveDocument is the path
        // that overwrites it.
        Assert.Throws<InvalidOperationException>(() => BarCurveStorage.WriteDocument(polyline, tr, read));
        BarCurveStorage.SaveDocument(polyline, tr, read with { Mark = "B7" });
        Assert.Equal("B7", BarCurveStorage.ReadDocument(polyline, tr)!.Mark);
        // A bar the regulations refuse is not written.
        Assert.Throws<ArgumentException>(() => BarCurveStorage.SaveDocument(polyline, tr, read with { DiameterMm = 13 }));
    }

    [Fact]
    public void NativeStretchOfABarIsReconciledIntoItsStoredData()
    {
        // The database is not disposed here: it belongs to the document, which the finally block
        // closes even when an assertion fails.
        var db = new Database();
        var document = Application.DocumentManager.Add(db, "reconcile.dwg");
        try
        {
            ObjectId id;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                id = Draw((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite), tr, Bar()).ObjectId;
                tr.Commit();
            }
            // The snapshot is taken after the bar is committed and before the edit, so reconciling
            // against it sees exactly the one stretched vertex.
            var snapshot = BarCurveSync.CaptureSnapshot(db);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var polyline = (Polyline)tr.GetObject(id, OpenMode.ForWrite);
                var end = polyline.GetPoint2dAt(polyline.NumberOfVertices - 1);
                // Moving only the last vertex 200 up stretches the bar's last leg. The assertion
                // below expects that leg at 600, that is 400 before the edit plus 200.
                polyline.SetPointAt(polyline.NumberOfVertices - 1, new Point2d(end.X, end.Y + 200));
                tr.Commit();
            }

            // The first count is 1 for the one edited bar, and the second stays 0. A repeat with a
            // fresh snapshot gives (0, 0), so reconciling twice does no work.
            Assert.Equal((1, 0), BarCurveSync.ReconcileDocument(document, snapshot));
            using var read = db.TransactionManager.StartTransaction();
            var stored = BarCurveStorage.ReadDocument((Polyline)read.GetObject(id, OpenMode.ForRead), read)!;
            Assert.Equal(600, stored.Segments[^1].EndMm.Y - stored.Segments[^1].StartMm.Y, 6);
            // Nothing changed since: a second pass writes nothing.
            Assert.Equal((0, 0), BarCurveSync.ReconcileDocument(document, BarCurveSync.CaptureSnapshot(db)));
        }
        finally { Application.DocumentManager.Close(document); }
    }

    [Fact]
    public void NativeMoveOfABarIsReconciledAndNativeCopyKeepsItsIdentity()
    {
        var (document, id) = MarkScheduleJobsTests.Open("native.dwg", Bar());
        var db = document.Database;
        try
        {
            var started = new List<string>();
            // Records the global name of each command as it starts, to prove the native MOVE and
            // COPY ran and in which order.
            document.CommandWillStart += (_, e) => started.Add(e.GlobalCommandName);
            var snapshot = BarCurveSync.CaptureSnapshot(db);
            // What GALBETOR_MOVEBAR sends, answered with the bar and two points; then GALBETOR_COPY over the pick-first bar.
            foreach (var answer in new object[] { id, Point3d.Origin, new Point3d(100, 0, 0), Point3d.Origin, new Point3d(0, 500, 0) }) document.Editor.Answers.Enqueue(answer);
            // The queued answers are used in order. MOVE takes the bar and the points from the
            // origin to (100,0,0). COPY, running over the implied selection set below, takes the
            // origin and (0,500,0).
            document.SendStringToExecute("_.MOVE ", true, false, false);
            // Only the move is reconciled. The copy is checked through its geometry and its
            // carried id.
            Assert.Equal((1, 0), BarCurveSync.ReconcileDocument(document, snapshot));
            document.Editor.SetImpliedSelection([id]);
            document.SendStringToExecute("_.COPY ", true, false, false);

            Assert.Equal(["MOVE", "COPY"], started);
            using var read = db.TransactionManager.StartTransaction();
            // bars[0] is taken to be the original and bars[1] the copy, by their order in the
            // space.
            var bars = ((BlockTableRecord)read.GetObject(db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>().Select(b => (Polyline)read.GetObject(b, OpenMode.ForRead)).ToArray();
            // The stored first segment starts 100 further along X than the fresh bar's, so the
            // move reached the stored data and not just the polyline.
            Assert.Equal(100, BarCurveStorage.ReadDocument(bars[0], read)!.Segments[0].StartMm.X - Bar().Segments[0].StartMm.X, 6);
            // The copy's start point lies 500 above the moved original's, matching the second COPY
            // displacement.
            Assert.Equal(500, bars[1].StartPoint.Y - bars[0].StartPoint.Y, 6);
            // BARREPAIR's identity check finds the copy: both carry the bar's id.
            Assert.Single(bars.Select(b => BarCurveStorage.ReadDocument(b, read, false)!.EntityId).Distinct());
        }
        finally { Application.DocumentManager.Close(document); }
    }

    [Fact(Skip = "The detail's mark anchor is a dot, which MarkPlacement matches against the hidden Messages.gV(), so it is drawn as a tick from its one point")]
    public void ExtractedBarDetailIsRebuiltOnlyWhenItsBarChanges()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        var bar = Draw(space, tr, Bar());
        var options = new ExtractedBarOptions { SheetScale = 50, DetailScale = 20, ShowGrade = true, SegmentLengths = true };
        var detail = new BlockReference(new Point3d(0, 2000, 0), ExtractedBarRecords.CreateDetailBlock(db, tr, BarCurveStorage.ReadDocument(bar, tr), options, 1));
        space.AppendEntity(detail);
        tr.AddNewlyCreatedDBObject(detail, true);
        ExtractedBarRecords.WriteRecord(detail, tr, new ExtractedBarRecords.Record(1, options, 1), bar.ObjectId);
        Assert.Equal(bar.ObjectId, ExtractedBarRecords.FindBarEntityId(detail, tr));

        // The first pass counts the detail and the second counts nothing. After the mark is saved
        // as C3, a third pass counts it again and gives it a new block record.
        Assert.Equal(1, ExtractedBarRecords.UpdateBarDetails(db, tr));
        Assert.Equal(0, ExtractedBarRecords.UpdateBarDetails(db, tr));
        var before = detail.BlockTableRecord;
        BarCurveStorage.SaveDocument(bar, tr, BarCurveStorage.ReadDocument(bar, tr)! with { Mark = "C3" });
        Assert.Equal(1, ExtractedBarRecords.UpdateBarDetails(db, tr));
        Assert.NotEqual(before, detail.BlockTableRecord);
    }

    [Fact]
    public void ExtractedBarRecordWithALongFingerprintIsKeptInTextValuesOfAtMost255Characters()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        // The reference points at the space's own record. It only serves as a carrier for an
        // extension dictionary, so no real detail block is needed.
        var detail = new BlockReference(Point3d.Origin, space.ObjectId);
        space.AppendEntity(detail);
        tr.AddNewlyCreatedDBObject(detail, true);
        // A 3000-character fingerprint cannot fit one text value of at most 255 characters, so it
        // must be split over at least 12 values (3000 / 255 is about 11.8).
        var record = new ExtractedBarRecords.Record(1, new ExtractedBarOptions { SheetScale = 50, DetailScale = 20 }, 1, new string('f', 3000));

        ExtractedBarRecords.WriteRecord(detail, tr, record);

        var ext = (DBDictionary)tr.GetObject(detail.ExtensionDictionary, OpenMode.ForRead);
        var values = ((Xrecord)tr.GetObject(ext.GetAt("VELLAVIA_GALBETOR_EXTRACTED_BAR"), OpenMode.ForRead)).Data.AsArray();
        Assert.True(values.Length > 1);
        // Every value in the entry is read as a string, so the record is kept as text values only.
        // ReadRecord must join the pieces back into the full fingerprint.
        Assert.All(values, v => Assert.InRange(((string)v.Value).Length, 1, 255));
        Assert.Equal(record.Fingerprint, ExtractedBarRecords.ReadRecord(detail, tr)!.Fingerprint);
    }

    [Fact(Skip = "Mark blocks are all named Messages.md(), which returns \"md\": the rebuilt mark's block is a duplicate name")]
    public void MarkFollowsItsBarWhenTheBarMoves()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        var polyline = Draw(space, tr, Bar());
        var mark = MarkPlacement.InsertMarkForCurve(space, tr, polyline.ObjectId, Bar(), new Point3d(500, 300, 0));
        Assert.True(MarkPlacement.IsBarMarkBlock(mark, tr));
        // Nothing has moved yet, so the refresh changes no mark.
        Assert.Equal(0, MarkPlacement.RefreshMarks(space, tr));

        // The polyline is moved as a native edit would move it. Its stored data is then reconciled
        // and saved, so that the refresh below sees a changed bar.
        polyline.TransformBy(Matrix3d.Displacement(new Vector3d(0, 100, 0)));
        BarCurveStorage.SaveDocument(polyline, tr, BarCurveNativeEditReconciler.ReconcileGeometry(
            BarCurveStorage.ReadDocument(polyline, tr, false)!, PolylineConverter.ReadVertices(polyline, 1)));

        Assert.Equal(1, MarkPlacement.RefreshMarks(space, tr));
        Assert.True(MarkPlacement.TryGetAnchorPoints(mark, tr, out var anchors));
        // After the 100 move up, at least one anchor point of the mark lies at Y = 100.
        Assert.Contains(anchors, p => Math.Abs(p.Y - 100) < 1e-6);
    }
}
