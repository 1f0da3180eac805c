/*
 * Mirrors a polyline into a real drawing entity in the current space, keeping the same entity
 * across repeated calls. The first SyncVertices call creates and appends the entity and remembers
 * its id. Later calls open it by that id, trim surplus vertices and rewrite points and bulges,
 * each call in its own committed transaction. Dispose erases the entity if it still exists.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace App.BlockOverrules;

internal sealed class PolylineWriter : IDisposable
{
    private Database _database;
    private ObjectId _id;

    public PolylineWriter(Database database)
    {
        _database = database;
    }

    public void SyncVertices(Polyline source)
    {
        // The source's last vertex is not copied, so a five-vertex source yields four vertices; if
        // fewer than two would be copied, nothing is written.
        int count = source.NumberOfVertices - 1;
        if (count < 2) return; using (var transaction = _database.TransactionManager.StartTransaction()) {
            Polyline? target;
            if (_id.IsNull) {
                target = new Polyline();
                target.SetDatabaseDefaults(_database);
                target.Color = source.Color;
                ((BlockTableRecord)transaction.GetObject(_database.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(target);
                transaction.AddNewlyCreatedDBObject(target, true);
                _id = target.ObjectId;
            }
            else
            {
                target = (Polyline)transaction.GetObject(_id, OpenMode.ForWrite);
                while (target.NumberOfVertices > count) target.RemoveVertexAt(target.NumberOfVertices - 1);
            }
            for (int index = 0; index < count; index++)
            {
                Point2d point = source.GetPoint2dAt(index);
                // The final copied vertex always gets bulge 0, because the segment from it to the
                // dropped vertex is not copied.
                double bulge = index == count - 1 ? 0 : source.GetBulgeAt(index);
                if (index < target.NumberOfVertices)
                {
                    target.SetPointAt(index, point);
                    target.SetBulgeAt(index, bulge);
                }
                else
                {
                    target.AddVertexAt(index, new Point2d(point.X, point.Y), bulge, 0, 0);
                }
            }
            transaction.Commit();
            // Queues a graphics flush so the changed entity is redrawn.
            _database.TransactionManager.QueueForGraphicsFlush();
        }
    }

    public void Dispose()
    {
        // Skips erasing when nothing was created, or when the object is no longer valid or is
        // already erased.
        if (_id.IsNull || !_id.IsValid || _id.IsErased) return; using (var transaction = _database.TransactionManager.StartTransaction()) {
            transaction.GetObject(_id, OpenMode.ForWrite).Erase();
            transaction.Commit();
            _id = ObjectId.Null;
        }
    }
}
