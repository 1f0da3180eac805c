/*
 * Round-trips bar data through drawing entities. A polyline built from an L bar must read back the
 * same vertices and bulges and pass ValidatePolyline. Straight bar data saved on a Line loads back
 * with its EntityId, and a second save on that line is refused.
 */
using App.BlockOverrules;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Tests.App;

using Database = Autodesk.AutoCAD.DatabaseServices.Database;

public class BarWritersTests
{
    [Fact]
    public void BarWrittenAsPolylineReadsBackItsVerticesAndBulges()
    {
        var bar = BarCurveDocumentFactory.Create("A1", 12, "B500B", 4, BarShapeNames.L, 1000, 400, 0, 24);
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        using var polyline = PolylineConverter.CreatePolyline(bar);
        space.AppendEntity(polyline);
        tr.AddNewlyCreatedDBObject(polyline, true);

        // The polyline is reopened through the transaction and read with the bar's drawing unit,
        // so the vertices come back in millimetres.
        var read = PolylineConverter.ReadVertices((Polyline)tr.GetObject(polyline.ObjectId, OpenMode.ForRead), bar.DrawingUnitMm);

        // The expected vertices and bulges are computed straight from the bar document,
        // independently of the polyline.
        Assert.Equal(BarPolylineBulgeGeometry.Convert(bar), read);
        // Validation throws on a mismatch, so reaching Commit means the polyline fits the bar.
        PolylineConverter.ValidatePolyline(polyline, bar);
        tr.Commit();
    }

    [Fact]
    public void StraightBarDataSavedOnALineLoadsBackAndRefusesASecondSave()
    {
        var data = BarEntityData.CreateStraight("B2", 16, "A500HW", 3, new Point2(0, 0), new Point2(2000, 0));
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        using var line = new Line(new Point3d(0, 0, 0), new Point3d(2000, 0, 0));
        space.AppendEntity(line);
        tr.AddNewlyCreatedDBObject(line, true);

        LineDataStore.SaveData(line, tr, data);

        Assert.True(LineDataStore.HasData(line, tr));
        Assert.Equal(data.EntityId, LineDataStore.LoadData(line, tr)!.EntityId);
        // The line already holds data, so saving again throws instead of overwriting it.
        Assert.Throws<InvalidOperationException>(() => LineDataStore.SaveData(line, tr, data));
        tr.Commit();
    }
}
