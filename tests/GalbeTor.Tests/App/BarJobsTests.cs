using App.BeamOutlines;
using App.BlockOverrules;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Cad;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
using GalbeTor.UI.Settings;
using Host = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GalbeTor.Tests.App;

using Database = Autodesk.AutoCAD.DatabaseServices.Database;

/// <summary>The bar commands behind the licence check: their helpers called in the commands' order.</summary>
public class BarJobsTests
{
    private static readonly GalbeTorSettings Settings = new();

    /// <summary>What PlaceBar does with an accepted bar: a new polyline, or the picked one rewritten.</summary>
    private static ObjectId Place(Database db, BarCurveDocument bar, ObjectId existingId = default)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
        if (!layers.Has(Settings.BarLayer)) { var layer = new LayerTableRecord { Name = Settings.BarLayer }; layers.Add(layer); tr.AddNewlyCreatedDBObject(layer, true); }
        var polyline = existingId.IsNull ? PolylineConverter.CreatePolyline(bar) : (Polyline)tr.GetObject(existingId, OpenMode.ForWrite);
        if (existingId.IsNull) { polyline.SetDatabaseDefaults(); space.AppendEntity(polyline); tr.AddNewlyCreatedDBObject(polyline, true); }
        else PolylineConverter.ApplyToPolyline(polyline, bar);
        GalbeTorCommands.ApplyBarStyle(polyline, Settings, true, bar.ReinforcementRole);
        BarCurveStorage.WriteDocument(polyline, tr, bar);
        BeamOutlineHelper.UpsertOutline(polyline, tr, bar);
        SectionBarSynchronizer.SyncSectionBars(space, tr);
        BarSectionDrawing.RefreshSectionBlocks(db, tr);
        StirrupDistributor.DistributeStirrups(space, tr);
        BarDistributionOps.UpdateBarDistributions(space, tr, null);
        MarkPlacement.RefreshMarks(space, tr, null);
        tr.Commit();
        return polyline.ObjectId;
    }

    private static T Drag<T>(Autodesk.AutoCAD.ApplicationServices.Document document, T jig, double x, double y) where T : Autodesk.AutoCAD.EditorInput.Jig
    {
        document.Editor.Answers.Enqueue(new Point3d(x, y, 0));
        Assert.Equal(Autodesk.AutoCAD.EditorInput.PromptStatus.OK, document.Editor.Drag(jig).Status);
        return jig;
    }

    private static BarCurveDocument Read(Database db, ObjectId id)
    {
        using var tr = db.TransactionManager.StartTransaction();
        return BarCurveStorage.ReadDocument((Polyline)tr.GetObject(id, OpenMode.ForRead), tr)!;
    }

    [Fact]
    public void APlainPolylineAStandardShapeAndAStirrupArePlacedAsStoredBars()
    {
        var db = new Database();
        var document = Host.DocumentManager.Add(db, "bars.dwg");
        try
        {
            // POLYLINETOBAR: a plain polyline is read as a path and rewritten in place as a bar.
            ObjectId plainId;
            IReadOnlyList<BarPathSegment> imported;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var plain = PolylineConverter.CreatePolyline(BarDrawingTests.Bar());
                ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(plain);
                tr.AddNewlyCreatedDBObject(plain, true);
                plainId = plain.ObjectId;
                imported = BarPolylineImport.Read(PolylineConverter.ReadVertices(plain, 1));
                tr.Commit();
            }
            var converted = BarDrawingTests.Bar("1") with { Segments = imported };
            BarPolylineImport.ValidateRadii(converted.Segments, converted.DiameterMm);
            Assert.Equal(plainId, Place(db, converted, plainId));

            // BARSHAPES: the chosen shape is dragged into place.
            var shape = BarCurveDocumentFactory.Create("2", 16, "B500B", 4, BarShapeNames.U, 800, 300, 0, 64);
            var cursor = Drag(document, new PositionDrawJig(PolylineConverter.CreatePolyline(shape), 1), 2000, 500);
            var shapeId = Place(db, shape with { Segments = StirrupShapeFactory.Transform(shape.Segments, new Point2(cursor.Position.X, cursor.Position.Y), 0) });

            // NEWSTIRRUP: the stirrup is dragged by its anchor and gets its beam outline.
            var link = DistributionTests.Link() with { Mark = "3", ShowBeamOutline = true };
            var anchor = StirrupPlacement.AnchorMm(link);
            var jig = Drag(document, new StirrupPlacementJig2(PolylineConverter.CreatePolyline(link), new Point3d(anchor.X, anchor.Y, 0), BeamOutlineHelper.CreateOutlinePolyline(link)), 0, 1500);
            var stirrupId = Place(db, StirrupPlacement.PlaceAt(link, new Point2(jig.Position.X, jig.Position.Y)));

            Assert.Equal(3, Read(db, plainId).Segments.Count);
            Assert.Equal(new Point2(2000, 500), Read(db, shapeId).Segments[0].StartMm);
            Assert.Equal(new Point2(0, 1500), StirrupPlacement.AnchorMm(Read(db, stirrupId)));
            using var check = db.TransactionManager.StartTransaction();
            var entities = ((BlockTableRecord)check.GetObject(db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>().Select(id => (Entity)check.GetObject(id, OpenMode.ForRead)).ToList();
            Assert.All(new[] { plainId, shapeId, stirrupId }, id => Assert.Equal(Settings.BarLayer, entities.Single(e => e.ObjectId == id).Layer));
            Assert.Equal(stirrupId, BeamOutlineHelper.GetOwnerId(Assert.Single(entities, e => e.ObjectId != plainId && e.ObjectId != shapeId && e.ObjectId != stirrupId), check));
        }
        finally { Host.DocumentManager.Close(document); }
    }
}
