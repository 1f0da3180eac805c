/*
 * Drives the bar commands' helper chains directly against a drawing database: placing, splitting,
 * joining, extending, hooking, editing, changing positions, checking bends and repairing copied
 * identities. Place, Rewrite and Read are the shared steps. Place creates or reshapes a polyline,
 * stores the bar data and runs the refresh chain. Rewrite reshapes a bar and saves over its data.
 * Read loads the stored document in a fresh transaction. Each helper opens and commits its own
 * transaction. Tests that drag a jig add their database to the host's document manager, queue the
 * point on the editor's Answers before each Drag, and close the document in finally.
 */
using App.BeamOutlines;
using App.BlockOverrules;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Cad;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
using Host = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GalbeTor.Tests.App;

using Database = Autodesk.AutoCAD.DatabaseServices.Database;

/// <summary>
/// The bar commands behind the licence check: their helpers called in the commands' order. The jigs
/// need a drawing in the host's process-wide document manager, so these run apart.
/// </summary>
[Collection(nameof(RuntimeTests))]
public class BarJobsTests
{
    /// <summary>
    /// One settings instance serves both Place and the assertions, so the bar layer the bars are
    /// put on is the same name the first test checks.
    /// </summary>
    private static readonly GalbeTor.UI.Settings.GalbeTorSettings Settings = new();

    /// <summary>PlaceBar: a new polyline, or the picked one reshaped, on the bar layer, stored, then the refresh chain.</summary>
    private static ObjectId Place(Database db, BarCurveDocument bar, ObjectId existingId = default)
    {
        // The transaction is disposed when the method returns. Without the Commit further down,
        // the new layer, the polyline and its stored data would all be rolled back.
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
        // The bar layer is added only on first use. LayerTable.Has keeps a later Place from adding
        // a second record with the same name.
        if (!layers.Has(Settings.BarLayer)) { var layer = new LayerTableRecord { Name = Settings.BarLayer }; layers.Add(layer); tr.AddNewlyCreatedDBObject(layer, true); }
        // The default ObjectId is null, which means a new polyline is made. Otherwise the picked
        // polyline is opened and reshaped in place, so its ObjectId is kept and the first test
        // checks this against plainId.
        var polyline = existingId.IsNull ? PolylineConverter.CreatePolyline(bar) : (Polyline)tr.GetObject(existingId, OpenMode.ForWrite);
        if (existingId.IsNull) { polyline.SetDatabaseDefaults(); space.AppendEntity(polyline); tr.AddNewlyCreatedDBObject(polyline, true); }
        else PolylineConverter.ApplyToPolyline(polyline, bar);
        // With true, placed bars end up on the bar layer, as the first test asserts. The edit test
        // passes false and the hand-set layer "0" survives.
        GalbeTorCommands.ApplyBarStyle(polyline, Settings, true, bar.ReinforcementRole);
        // The bar data is written before the outline and the refresh chain. This follows the
        // command's order, so those later steps work from the stored bar.
        BarCurveStorage.WriteDocument(polyline, tr, bar);
        // For the stirrup with ShowBeamOutline set, this leaves exactly one extra entity, and that
        // entity reports the stirrup as its owner.
        BeamOutlineHelper.UpsertOutline(polyline, tr, bar);
        // The section and stirrup refreshes run over the whole space, not just this bar, just as
        // they do after the command places a bar.
        SectionBarSynchronizer.SyncSectionBars(space, tr); BarSectionDrawing.RefreshSectionBlocks(db, tr);
        StirrupDistributor.DistributeStirrups(space, tr); BarDistributionOps.UpdateBarDistributions(space, tr, null);
        MarkPlacement.RefreshMarks(space, tr, null);
        tr.Commit();
        // The id is read after Commit, and it stays valid for the Read and Length calls that
        // follow in the tests.
        return polyline.ObjectId;
    }

    /// <summary>The write the bar edits share: the picked polyline reshaped and its data saved over.</summary>
    private static void Rewrite(Database db, ObjectId id, BarCurveDocument bar, bool refreshGeometry = true)
    {
        // Unlike Place, Rewrite sets no style, layer or outline and runs no refresh chain: only
        // the shape and the stored data change.
        using var tr = db.TransactionManager.StartTransaction();
        var polyline = (Polyline)tr.GetObject(id, OpenMode.ForWrite);
        PolylineConverter.ApplyToPolyline(polyline, bar);
        // refreshGeometry is passed straight through. Callers pass false to save a position
        // change, or to store a bar that breaks the bend rule, as in the BarInfo test.
        BarCurveStorage.SaveDocument(polyline, tr, bar, refreshGeometry, true);
        tr.Commit();
    }

    /// <summary>
    /// The null-forgiving read assumes the polyline carries bar data. A plain polyline reads back
    /// null (see the last test), so Read is used only on stored bars.
    /// </summary>
    private static BarCurveDocument Read(Database db, ObjectId id)
    {
        using var tr = db.TransactionManager.StartTransaction();
        return BarCurveStorage.ReadDocument((Polyline)tr.GetObject(id, OpenMode.ForRead), tr)!;
    }

    /// <summary>
    /// The length comes from the stored document's centreline in millimetres, not from the
    /// polyline's drawn geometry.
    /// </summary>
    private static double Length(Database db, ObjectId id) => BarPathMeasurements.CenterlineLengthMm(Read(db, id));

    /// <summary>
    /// Exactly one point is queued per call, and it must be queued before Drag runs. The jig is
    /// returned so the caller can read Position, Result or Candidates from it.
    /// </summary>
    private static T Drag<T>(Document document, T jig, double x, double y) where T : Jig
    {
        // The queued point is taken by the jig as the cursor position in place of user input.
        document.Editor.Answers.Enqueue(new Point3d(x, y, 0));
        Assert.Equal(PromptStatus.OK, document.Editor.Drag(jig).Status);
        return jig;
    }

    /// <summary>
    /// Builds and appends a polyline from the shape but stores no bar data, so ReadDocument returns
    /// null for it.
    /// </summary>
    private static Polyline Plain(Database db, Transaction tr, BarCurveDocument shape)
    {
        var plain = PolylineConverter.CreatePolyline(shape);
        ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(plain);
        tr.AddNewlyCreatedDBObject(plain, true);
        return plain;
    }

    /// <summary>An L of 12 mm whose bend, 10 mm inside, is tighter than the mandrel allows.</summary>
    private static BarCurveDocument Tight() => BarCurveDocumentFactory.Create("A1", 12, "B500B", 2, BarShapeNames.L, 1000, 400, 0, 10);

    [Fact]
    public void APlainPolylineAStandardShapeAndAStirrupArePlacedAsStoredBars()
    {
        var db = new Database();
        // The drags below need a real document in the host's manager. It is closed in finally even
        // if an assertion fails.
        var document = Host.DocumentManager.Add(db, "bars.dwg");
        try
        {
            // POLYLINETOBAR: a plain polyline is read as a path and reshaped in place as a bar.
            ObjectId plainId;
            IReadOnlyList<BarPathSegment> imported;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var plain = Plain(db, tr, BarDrawingTests.Bar());
                (plainId, imported) = (plain.ObjectId, BarPolylineImport.Read(PolylineConverter.ReadVertices(plain, 1)));
                tr.Commit();
            }
            // For a 12 mm bar this throws ArgumentException when a bend is too tight, as the last
            // test shows. The standard bar passes.
            BarPolylineImport.ValidateRadii(imported, 12);
            // Passing plainId reshapes the picked polyline rather than making a new one, so the
            // returned id must equal plainId.
            Assert.Equal(plainId, Place(db, BarDrawingTests.Bar("1") with { Segments = imported }, plainId));

            // BARSHAPES: the chosen shape is dragged into place.
            var shape = BarCurveDocumentFactory.Create("2", 16, "B500B", 4, BarShapeNames.U, 800, 300, 0, 64);
            // The U shape is dragged with the cursor at (2000, 500).
            var cursor = Drag(document, new PositionDrawJig(PolylineConverter.CreatePolyline(shape), 1), 2000, 500);
            // With rotation 0 the segments are only moved, which puts the first segment's start at
            // the cursor: the assertion below expects (2000, 500).
            var shapeId = Place(db, shape with { Segments = StirrupShapeFactory.Transform(shape.Segments, new Point2(cursor.Position.X, cursor.Position.Y), 0) });

            // NEWSTIRRUP: the stirrup is dragged by its anchor and gets its beam outline.
            var link = DistributionTests.Link() with { Mark = "3", ShowBeamOutline = true };
            // The anchor is the point the stirrup jig drags by. PlaceAt later moves the link so
            // that this anchor lands on the jig's final position.
            var anchor = StirrupPlacement.AnchorMm(link);
            // The jig also carries the beam outline polyline, so the preview moves the outline
            // together with the stirrup.
            var jig = Drag(document, new StirrupDragJig(PolylineConverter.CreatePolyline(link), new Point3d(anchor.X, anchor.Y, 0), BeamOutlineHelper.CreateOutlinePolyline(link)), 0, 1500);
            // The stirrup is placed so that its stored anchor reads back as (0, 1500).
            var stirrupId = Place(db, StirrupPlacement.PlaceAt(link, new Point2(jig.Position.X, jig.Position.Y)));

            // The plain path read back must keep the standard bar's centreline length to 6 decimal
            // places.
            Assert.Equal(BarPathMeasurements.CenterlineLengthMm(BarDrawingTests.Bar()), Length(db, plainId), 6);
            Assert.Equal(new Point2(2000, 500), Read(db, shapeId).Segments[0].StartMm);
            Assert.Equal(new Point2(0, 1500), StirrupPlacement.AnchorMm(Read(db, stirrupId)));
            using var check = db.TransactionManager.StartTransaction();
            // Every entity in the current space is collected, so the bars and their outline are
            // all included.
            var entities = ((BlockTableRecord)check.GetObject(db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>().Select(id => (Entity)check.GetObject(id, OpenMode.ForRead)).ToList();
            ObjectId[] bars = [plainId, shapeId, stirrupId];
            // All three placed bars, including the reshaped plain polyline, must be on the bar
            // layer.
            Assert.All(entities.Where(e => bars.Contains(e.ObjectId)), e => Assert.Equal(Settings.BarLayer, e.Layer));
            // Apart from the bars, exactly one entity exists: the stirrup's beam outline, which is
            // owned by the stirrup.
            Assert.Equal(stirrupId, BeamOutlineHelper.GetOwnerId(Assert.Single(entities, e => !bars.Contains(e.ObjectId)), check));
        }
        finally { Host.DocumentManager.Close(document); }
    }

    [Fact]
    public void SplitJoinExtendAndHookReshapeTheBarInPlace()
    {
        var db = new Database();
        var document = Host.DocumentManager.Add(db, "edits.dwg");
        try
        {
            // The standard bar starts at (0, 0) and runs along X; the extend step below relies on
            // this when it expects a start at (-250, 0).
            var barId = Place(db, BarDrawingTests.Bar());
            var original = Read(db, barId);
            double total = Length(db, barId);

            // SPLITBAR: a pick beyond the bar's start gives no pieces but the reason; the pick at
            // (500, 0) cuts there, into marks 1 and 2: the source keeps piece 1, piece 2 is new.
            using var split = new BarSplitJig("", 1, p =>
            {
                // The pick is turned into the nearest body station, and the bar is split there
                // into pieces marked "1" and "2".
                var pieces = BarBodyOperations.Split(original, BarBodyOperations.ClosestBodyStation(original, p), 0, "1", "2");
                return [pieces.First, pieces.Second];
            }, _ => { }, null);
            Assert.Null(Drag(document, split, -300, 0).Candidates);
            Assert.Equal(BarEditingText.SplitInvalid, split.Error);
            // Candidates[1] is the new second piece. Candidates[0] replaces the source bar.
            var second = Drag(document, split, 500, 0).Candidates![1];
            Rewrite(db, barId, split.Candidates[0]);
            ObjectId secondId;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var right = PolylineConverter.CreatePolyline(second);
                right.SetDatabaseDefaults();
                // The new piece copies the source's entity properties, such as its layer, before
                // it is appended.
                right.SetPropertiesFrom((Entity)tr.GetObject(barId, OpenMode.ForRead));
                secondId = ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(right);
                tr.AddNewlyCreatedDBObject(right, true);
                // The new piece gets its own stored data.
                BarCurveStorage.WriteDocument(right, tr, second);
                // A source row is recorded that ties the new polyline and its EntityId back to the
                // source bar.
                CrossSectionLinks.AppendSourceRow(db, tr, barId, secondId, second.EntityId);
                tr.Commit();
            }
            // The cut at (500, 0) lies 500 mm from the start at (0, 0). Piece 1 is therefore 500
            // mm long, and piece 2 holds what is left of the total.
            Assert.Equal(500, Length(db, barId), 6);
            Assert.Equal(total - 500, Length(db, secondId), 6);

            // JOINBARS: the first bar takes the joined path, the second goes.
            Rewrite(db, barId, BarJoinOperations.Join(Read(db, barId), Read(db, secondId)));
            // The second polyline is erased in its own transaction once the join has been saved.
            using (var tr = db.TransactionManager.StartTransaction()) { tr.GetObject(secondId, OpenMode.ForWrite).Erase(); tr.Commit(); }
            // The joined bar keeps the first piece's mark, and its length returns to the original
            // total.
            Assert.Equal("1", Read(db, barId).Mark);
            Assert.Equal(total, Length(db, barId), 6);

            // EXTENDBAR: a typed length lengthens the end nearest the pick.
            var model = Read(db, barId);
            // A pick at (10, 0) is nearest the start. Extending there by 250 mm moves the start
            // from (0, 0) to (-250, 0).
            Rewrite(db, barId, BarBodyOperations.Extend(model, BarBodyOperations.SelectStart(model, new Point2(10, 0)), 250));
            Assert.Equal(new Point2(-250, 0), Read(db, barId).Segments[0].StartMm);

            // ENDHOOK: a 90 degree hook on the start, turned toward the cursor.
            Rewrite(db, barId, Drag(document, new BarEndpointJig(Read(db, barId), true, 90, _ => { }), -250, -100).Result);
            Assert.Equal(90, Read(db, barId).StartHookDegrees);
            Assert.True(Read(db, barId).Segments[0].StartMm.Y < 0);
        }
        finally { Host.DocumentManager.Close(document); }
    }

    [Fact]
    public void EditAndPositionChangeSaveTheDialogsResultOnTheirBarOnly()
    {
        // No jig is used here, so the database needs no document.
        using var db = new Database();
        var barId = Place(db, BarDrawingTests.Bar());
        // B2 is a copy of the standard bar moved 3000 mm up, so it stays apart from A1.
        var otherId = Place(db, BarDrawingTests.Bar("B2") with { Segments = StirrupShapeFactory.Transform(BarDrawingTests.Bar().Segments, new Point2(0, 3000), 0) });
        BarCurveDocument original;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // Moved by hand to another layer, and its leg (ending at 430) stretched with a grip.
            var polyline = (Polyline)tr.GetObject(barId, OpenMode.ForWrite);
            polyline.Layer = "0";
            // The bar's last vertex is moved to (1030, 630). The stored bar data is not touched,
            // to match a grip edit made outside the bar editor.
            polyline.SetPointAt(polyline.NumberOfVertices - 1, new Point2d(1030, 630));
            // EDIT/EDITBAR: the picked bar is routed to the bar editor, which takes the stretch
            // into the data before the dialog opens...
            var (features, _, target) = GalbeTorCommands.ClassifyEntity(polyline, tr);
            Assert.Equal((ElementFeatures.Bar, barId), (TypeFlagResolver.ResolveKind(features), target));
            original = BarCurveStorage.ReadDocument(polyline, tr, false)!;
            // After the grip edit, the polyline no longer matches its stored data, and
            // ValidatePolyline throws.
            Assert.Throws<InvalidOperationException>(() => PolylineConverter.ValidatePolyline(polyline, original));
            // Reconciling takes the stretched vertices into the document, so the saved last
            // segment ends at Y = 630.
            original = BarCurveNativeEditReconciler.ReconcileGeometry(original, PolylineConverter.ReadVertices(polyline, original.DrawingUnitMm));
            BarCurveStorage.SaveDocument(polyline, tr, original, true, true);
            // ...and the dialog's bar keeps the bar's identity and its layer.
            var updated = BarEditLinkPreservation.Apply(original, original with { Quantity = 5, EntityId = Guid.NewGuid().ToString() });
            PolylineConverter.ApplyToPolyline(polyline, updated);
            // Passing false leaves the hand-set layer "0" in place.
            GalbeTorCommands.ApplyBarStyle(polyline, Settings, false, updated.ReinforcementRole);
            BarCurveStorage.SaveDocument(polyline, tr, updated, true, true);
            Assert.Equal("0", polyline.Layer);
            tr.Commit();
        }
        var saved = Read(db, barId);
        Assert.Equal((5, original.EntityId, 630d), (saved.Quantity, saved.EntityId, saved.Segments[^1].EndMm.Y));

        // BARPOSITION: a new position for A1 leaves B2 as it is.
        var changed = BarPositionChange.Manage([saved, Read(db, otherId)], "A1", "C3", GalbeTorStrings.BarPositionCreateAndAssign, new HashSet<string> { saved.EntityId });
        // The position change is saved with false, so the bar's geometry is left as it is.
        Rewrite(db, barId, changed[0], false);
        Assert.Equal(("C3", "B2"), (Read(db, barId).Mark, changed[1].Mark));
    }

    [Fact]
    public void BarPositionSplitsIntoANewMarkAndMergeMovesOnlyTheSelectedBars()
    {
        // With no selection given, the split still moves only A1 to C3 and leaves B2 as it is.
        var split = BarPositionChange.Manage([BarDrawingTests.Bar(), BarDrawingTests.Bar("B2")], "A1", "C3", GalbeTorStrings.SplitIntoNewBarPosition);
        Assert.Equal(("C3", "B2"), (split[0].Mark, split[1].Mark));

        var picked = BarDrawingTests.Bar();
        // picked and other share mark A1 but not EntityId, so only the selection set can tell them
        // apart.
        var other = BarDrawingTests.Bar() with { EntityId = Guid.NewGuid().ToString() };
        var target = BarDrawingTests.Bar("B2") with { EntityId = Guid.NewGuid().ToString() };
        // Only picked is selected. It moves to B2, other stays A1, and target remains B2.
        var merged = BarPositionChange.Manage([picked, other, target], "A1", "B2", GalbeTorStrings.MergeIntoExistingBarPosition, new HashSet<string> { picked.EntityId });
        Assert.Equal(("B2", "A1", "B2"), (merged[0].Mark, merged[1].Mark, merged[2].Mark));
    }

    [Fact]
    public void BarInfoReadsTheStoredBarAndFlagsABendTighterThanTheMandrel()
    {
        using var db = new Database();
        var barId = Place(db, BarDrawingTests.Bar());
        // A stored bar holds segments of kind PrivateRoll, and the bend check passes with no
        // violations.
        Assert.Contains(Read(db, barId).Segments, s => s.Kind == BarPathSegmentKinds.PrivateRoll);
        Assert.Empty(BarBendDetailingCheck2004.Check(Read(db, barId)));

        // A bar kept from before the rule: saved without the rules check, as a position change saves.
        Rewrite(db, barId, Tight(), false);
        // The tight L has a 10 mm inside radius. The check flags exactly one bend: segment 2 with
        // radius 10.
        var violation = Assert.Single(BarBendDetailingCheck2004.Check(Read(db, barId)));
        Assert.Equal((2, 10), (violation.SegmentNumber, Math.Round(violation.InsideRadiusMm, 6)));
    }

    [Fact]
    public void BarRepairGivesACopiedBarItsOwnIdentityAndKeepsTheRest()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        var bar = BarDrawingTests.Bar();
        // Drawing the same document twice gives two polylines that carry the same EntityId.
        BarDrawingTests.Draw(space, tr, bar);
        var copy = BarDrawingTests.Draw(space, tr, bar);
        var model = BarCurveStorage.ReadDocument(copy, tr)!;

        // The copy is saved with a new EntityId, which is the step the repair performs.
        BarCurveStorage.SaveDocument(copy, tr, model with { EntityId = Guid.NewGuid().ToString() }, true, true);

        var repaired = BarCurveStorage.ReadDocument(copy, tr)!;
        Assert.NotEqual(model.EntityId, repaired.EntityId);
        // Both documents are serialized with the EntityId aligned; equal output shows nothing else
        // changed.
        Assert.Equal(BarCurveCodec.Serialize(model with { EntityId = repaired.EntityId }), BarCurveCodec.Serialize(repaired));
    }

    [Fact]
    public void APlainPolylineHasNoBarDataAndOneBentTooTightIsNotConverted()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        // The tight L is drawn as a plain polyline, with no bar data stored on it.
        var plain = Plain(db, tr, Tight());
        Assert.Null(BarCurveStorage.ReadDocument(plain, tr));
        // POLYLINETOBAR reads the path but refuses the bend for the bar's diameter and asks again.
        Assert.Throws<ArgumentException>(() => BarPolylineImport.ValidateRadii(BarPolylineImport.Read(PolylineConverter.ReadVertices(plain, 1)), 12));
    }
}
