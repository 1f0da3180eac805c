/*
 * Applies a detail scale plan to a line and a rotated dimension twice, and checks that the
 * geometry is scaled only once, the dimension's measured value is kept, and the plan is read back
 * from the line.
 */
using App.BlockOverrules;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Detailing;

namespace GalbeTor.Tests.App;

using Database = Autodesk.AutoCAD.DatabaseServices.Database;

public class DetailScaleStorageTests
{
    [Fact]
    public void ScalePlanScalesGeometryOnceKeepsDimensionReadingsAndIsReadBack()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        var line = new Line(new Point3d(10, 0, 0), new Point3d(110, 0, 0));
        var dimension = new RotatedDimension(0, new Point3d(10, 0, 0), new Point3d(110, 0, 0), new Point3d(60, 10, 0), "", db.Dimstyle);
        foreach (Entity entity in new Entity[] { line, dimension })
        {
            space.AppendEntity(entity);
            tr.AddNewlyCreatedDBObject(entity, true);
        }
        // A sheet scale of 100 against a detail scale of 50 doubles the geometry about the origin:
        // the line's end at (110, 0) moves to (220, 0).
        var plan = new DetailScalePlan { SheetScale = 100, DetailScale = 50 };

        // The second pass must change nothing. Otherwise the line would end at (440, 0).
        foreach (int pass in new[] { 1, 2 })
        {
            DetailScaleStorage.ApplyScalePlan(line, tr, plan, Point3d.Origin);
            DetailScaleStorage.ApplyScalePlan(dimension, tr, plan, Point3d.Origin);
        }

        Assert.Equal(new Point3d(220, 0, 0), line.EndPoint);
        // The dimension measured 110 - 10 = 100 before scaling and must still read 100.
        Assert.Equal(100, dimension.Measurement, 9);
        Assert.Equal(plan, DetailScaleStorage.ReadScalePlan(line, tr));
        tr.Commit();
    }
}
