/*
 * Keeps a closed outline polyline in step with a beam entity, taking its corners from
 * StirrupBeamEnvelope and scaling them from millimetres into drawing units. The beam and its
 * outline point at each other through single-entry xrecords in their extension dictionaries, which
 * GetLinkedId, SetLinkedId and RemoveLinkedId read, write and clear. UpsertOutline is the entry
 * point: it follows the link, checks that the link still pairs back, then erases, creates or
 * reshapes the outline. Every method works inside the caller's transaction.
 */
#pragma warning disable CA1416
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Localization;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace App.BeamOutlines;

/// <summary>The outer outline of a beam; its geometry is rebuilt from <see cref="StirrupBeamEnvelope"/>
/// and linked both ways to the source object through the extension dictionary.</summary>
internal static class BeamOutlineHelper
{
    private const string OutlineKey = "PNZ_GALBETOR_BEAM_OUTLINE";
    private const string OwnerKey = "PNZ_GALBETOR_BEAM_OWNER";
    private const string LayerName = "GALBETOR_BEAM";
    /// <summary>The source object this outline belongs to.</summary>
    internal static ObjectId GetOwnerId(Entity envelope, Transaction transaction) => GetLinkedId(envelope, transaction, Messages.OwnerKey());
    /// <summary>
    /// Returns null when no envelope can be built for the element; the polyline is not added to any
    /// database, so the caller must append or dispose it.
    /// </summary>
    internal static Polyline CreateOutlinePolyline(BarCurveDocument element)
    {
        var environment = StirrupBeamEnvelope.Create(element);
        if (environment is null) return null;
        var polyline = new Polyline(4);
        polyline.SetDatabaseDefaults();
        Update(polyline, environment, element.DrawingUnitMm);
        polyline.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(0x96, 0xA0, 0xB0);
        polyline.LineWeight = LineWeight.LineWeight013;
        return polyline;
    }

    internal static void UpsertOutline(Polyline envelope, Transaction transaction, BarCurveDocument element)
    {
        var linkedElement = GetLinkedId(envelope, transaction, Messages.OutlineKey());
        Polyline linkedEnvelope = null;
        // An existing outline is reused only if its id still resolves, it sits in the same block
        // table record as the source, and its owner link points back to this source; a stale or
        // foreign link falls through to creating a new outline, whose link then overwrites the old
        // one.
        if (!linkedElement.IsNull && linkedElement.IsValid && !linkedElement.IsErased
                                  && transaction.GetObject(linkedElement, OpenMode.ForRead) is Polyline linked
                                  && linked.OwnerId == envelope.OwnerId
                                  && GetLinkedId(linked, transaction, Messages.OwnerKey()) == envelope.ObjectId)
            linkedEnvelope = linked;

        var environment = StirrupBeamEnvelope.Create(element);
        // With no envelope, any paired outline is erased and the source's link removed, so a later
        // upsert starts clean.
        if (environment is null)
        {
            if (linkedEnvelope is not null) { linkedEnvelope.UpgradeOpen(); linkedEnvelope.Erase(); }
            RemoveLinkedId(envelope, transaction, Messages.OutlineKey());
            return;
        }
        if (linkedEnvelope is null)
        {
            var database = envelope.Database;
            var layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
            // The layer is created on first use, and the layer table is upgraded to write only in
            // that case.
            if (!layers.Has(Messages.LayerName()))
            {
                layers.UpgradeOpen();
                var beamLayer = new LayerTableRecord { Name = Messages.LayerName() }; layers.Add(beamLayer);
                transaction.AddNewlyCreatedDBObject(beamLayer, true);
            }
            linkedEnvelope = CreateOutlinePolyline(element);
            linkedEnvelope.Layer = Messages.LayerName();
            ((BlockTableRecord)transaction.GetObject(envelope.OwnerId, OpenMode.ForWrite)).AppendEntity(linkedEnvelope);
            transaction.AddNewlyCreatedDBObject(linkedEnvelope, true);
            // Links are written only after the outline is appended, when it has an ObjectId; both
            // directions are set so either side can find the other.
            SetLinkedId(envelope, transaction, Messages.OutlineKey(), linkedEnvelope.ObjectId);
            SetLinkedId(linkedEnvelope, transaction, Messages.OwnerKey(), envelope.ObjectId);
            return;
        }
        // An existing outline is reshaped in place, keeping its ObjectId, layer and links.
        linkedEnvelope.UpgradeOpen();
        Update(linkedEnvelope, environment, element.DrawingUnitMm);
    }

    private static void Update(
        Polyline polyline, StirrupBeamEnvelope environment, double drawing
    )
    {
        // Extra vertices are trimmed from the end first, then each corner overwrites an existing
        // vertex or is appended, so the same polyline can follow a change in corner count.
        while (polyline.NumberOfVertices > environment.Corners.Count)
            polyline.RemoveVertexAt(polyline.NumberOfVertices - 1);
        for (var i = 0; i < environment.Corners.Count; i++)
        {
            var corner = environment.Corners[i];
            // Corners are in millimetres; dividing by the drawing unit gives drawing coordinates,
            // e.g. X = 500 with DrawingUnitMm = 10 becomes 50.
            var point = new Point2d(
                corner.X / drawing,
                corner.Y / drawing
            );
            // For a circular envelope every segment gets bulge tan(π/(2n)), a quarter of a 2π/n
            // sweep, so with n = 4 corners each bulge is tan(π/8) ≈ 0.414 and each segment is a
            // 90° arc; otherwise segments are straight.
            if (i >= polyline.NumberOfVertices)
                polyline.AddVertexAt(i, point,
                    environment.IsCircular ? Math.Tan(Math.PI / (2 * environment.Corners.Count)) : 0, 0, 0);
            else { polyline.SetPointAt(i, point);
                polyline.SetBulgeAt(i, environment.IsCircular ? Math.Tan(Math.PI / (2 * environment.Corners.Count)) : 0); }
        }
        // The polyline lies flat in the XY plane at elevation zero, and closing it adds the
        // segment from the last corner back to the first.
        polyline.Normal = Vector3d.ZAxis; polyline.Elevation = 0; polyline.Closed = true;
    }

    internal static ObjectId GetLinkedId(Entity entity, Transaction transaction, string key)
    {
        var id = entity.ExtensionDictionary;
        if (id.IsNull) return ObjectId.Null;
        var extensionDictionary = (DBDictionary)transaction.GetObject(entity.ExtensionDictionary, OpenMode.ForRead);
        if (!extensionDictionary.Contains(key)) return ObjectId.Null;
        using var result = ((Xrecord)transaction.GetObject(extensionDictionary.GetAt(key), OpenMode.ForRead)).Data;
        var values = result?.AsArray();
        // Only a record holding exactly one entry with DXF group code 330 (a soft-pointer id)
        // counts as a link; a missing dictionary, a missing key or any other content yields
        // ObjectId.Null.
        id = values is [{ TypeCode: 330, Value: ObjectId value }] ? value : ObjectId.Null;
        return id;
    }

    internal static void SetLinkedId(Entity entity, Transaction transaction, string key, ObjectId value)
    {
        // Creating an extension dictionary requires the entity to be open for write.
        if (!entity.IsWriteEnabled) entity.UpgradeOpen();
        if (entity.ExtensionDictionary.IsNull) entity.CreateExtensionDictionary();
        var dictionary = (DBDictionary)transaction.GetObject(entity.ExtensionDictionary, OpenMode.ForWrite);
        // An existing record under the key is reused; otherwise a new one is added to both the
        // dictionary and the transaction.
        var record = dictionary.Contains(key) ? (Xrecord)transaction.GetObject(dictionary.GetAt(key), OpenMode.ForWrite) : new Xrecord();
        if (!dictionary.Contains(key)) { dictionary.SetAt(key, record); transaction.AddNewlyCreatedDBObject(record, true); }
        // With XlateReferences set, the stored id can be remapped when the entity is deep-cloned.
        record.XlateReferences = true;
        using var data = new ResultBuffer(new TypedValue(330, value));
        record.Data = data;
    }

    internal static void RemoveLinkedId(Entity entity, Transaction transaction, string key)
    {
        if (entity.ExtensionDictionary.IsNull) return;
        var dictionary = (DBDictionary)transaction.GetObject(entity.ExtensionDictionary, OpenMode.ForRead);
        if (!dictionary.Contains(key)) return;
        // Removing the key only detaches the xrecord from the dictionary, so the record is opened
        // first and erased afterwards.
        var keep = transaction.GetObject(dictionary.GetAt(key), OpenMode.ForWrite);
        dictionary.UpgradeOpen();
        dictionary.Remove(key);
        keep.Erase();
    }
}
