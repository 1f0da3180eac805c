/*
 * Stores a detail scale plan and its pivot as JSON text in an Xrecord under a block reference's
 * extension dictionary, and turns that record into a uniform scaling about the pivot. The private
 * reader and writer form a round trip: the writer splits the JSON into 200-character text entries,
 * and the reader joins them and validates the result. Applying a plan first undoes the stored
 * scaling with the inverse matrix, writes the new placement, scales again and regenerates slab
 * rebar in the reference's owner block. Copying moves a placement onto another reference, and
 * pivot transformation keeps the stored pivot in step when the reference moves.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Localization;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Detailing;
using GalbeTor.Geometry;
using System.Text.Json;
using GalbeTor.UI.Settings;
using System;
using System.Linq;

namespace App.BeamOutlines;

internal static class DetailScaling
{
    private const string Key = "VELLAVIA_GALBETOR_SLAB_PRESENTATION_SCALE";

    private static DetailScalePlacement Placement(BlockReference reference, Transaction transaction)
    {
        // A null result means no placement exists, and callers treat that as an unscaled
        // reference.
        if (reference.ExtensionDictionary.IsNull) return null;
        var dictionary = (DBDictionary)transaction.GetObject(reference.ExtensionDictionary, OpenMode.ForRead);
        if (!dictionary.Contains(Messages.Nu())) return null;
        ResultBuffer data = ((Xrecord)transaction.GetObject(dictionary.GetAt(Messages.Nu()), OpenMode.ForRead)).Data;
        try
        {
            // Entries are joined in stored order, which rebuilds the JSON string that Set split
            // into chunks.
            var placement = JsonSerializer.Deserialize<DetailScalePlacement>(string.Concat(data.AsArray().Select(value => (string)value.Value)));
            // Validation runs only when deserialization produced an object; JSON text "null"
            // yields a null placement.
            placement?.Validate();
            return placement;
        }
        finally { data?.Dispose(); }
    }

    internal static DetailScalePlan ReadScalePlan(BlockReference reference, Transaction transaction) => Placement(reference, transaction)?.Plan;

    internal static Matrix3d GetScaleMatrix(BlockReference reference, Transaction transaction)
    {
        DetailScalePlacement placement = Placement(reference, transaction);
        // Scales in the XY plane about the pivot at z 0; with factor 2 and pivot (10,0), the point
        // (15,0) maps to (20,0).
        return placement is null ? Matrix3d.Identity : Matrix3d.Scaling(placement.Plan.Factor, new Point3d(placement.Pivot.X, placement.Pivot.Y, 0));
    }

    private static void Set(BlockReference reference, Transaction transaction, DetailScalePlacement placement)
    {
        // Creating an extension dictionary requires the reference to be open for write.
        if (!reference.IsWriteEnabled) reference.UpgradeOpen();
        if (reference.ExtensionDictionary.IsNull) reference.CreateExtensionDictionary();
        var dictionary = (DBDictionary)transaction.GetObject(reference.ExtensionDictionary, OpenMode.ForWrite);
        string json = JsonSerializer.Serialize(placement);
        // The chunk count is a ceiling division: 450 characters give (450+199)/200 = 3 entries of
        // 200, 200 and 50.
        using var data = new ResultBuffer(Enumerable.Range(0, (json.Length + 199) / 200).Select(i => new TypedValue((int)DxfCode.Text, json.Substring(i * 200, Math.Min(200, json.Length - i * 200)))).ToArray());
        if (dictionary.Contains(Messages.Nu()))
            ((Xrecord)transaction.GetObject(dictionary.GetAt(Messages.Nu()), OpenMode.ForWrite)).Data = data;
        else
        {
            var xrecord = new Xrecord { Data = data };
            dictionary.SetAt(Messages.Nu(), xrecord);
            transaction.AddNewlyCreatedDBObject(xrecord, true);
        }
    }

    internal static void ApplyScalePlan(BlockReference reference, Transaction transaction, DetailScalePlan plan, GalbeTorSettings settings)
    {
        plan.Validate();
        // The outline is read before the reference is transformed, and the same outline drives
        // rebar placement below.
        Polyline outline = SlabRebarPlacement.GetBoundaryPolyline(reference, transaction) ?? throw new ArgumentException(Messages.Nq());
        if (((LayerTableRecord)transaction.GetObject(reference.LayerId, OpenMode.ForRead)).IsLocked) throw new ArgumentException(Messages.NV());
        DetailScalePlacement current = Placement(reference, transaction);
        // An existing pivot is kept so repeated plans scale about one point; the first plan uses
        // the lower-left corner of the outline's extents.
        Point3d pivot = current is null ? outline.GeometricExtents.MinPoint : new Point3d(current.Pivot.X, current.Pivot.Y, 0);
        if (!reference.IsWriteEnabled) reference.UpgradeOpen();
        // Undoing the old scaling makes factors replace each other rather than compound: old 2 and
        // new 3 give 1/2 then 3.
        reference.TransformBy(GetScaleMatrix(reference, transaction).Inverse());
        Set(reference, transaction, new DetailScalePlacement(plan, new Point2(pivot.X, pivot.Y)));
        // GetScaleMatrix re-reads the placement just written, so this applies the new factor.
        reference.TransformBy(GetScaleMatrix(reference, transaction));
        SlabRebarPlacement.PlaceSlabRebar((BlockTableRecord)transaction.GetObject(reference.OwnerId, OpenMode.ForWrite), transaction, outline, settings);
        reference.RecordGraphicsModified(true);
    }

    internal static void CopyScalePlacement(BlockReference previous, BlockReference current, Transaction transaction, GalbeTorSettings settings)
    {
        // When the source has no placement, the target is left untouched and no rebar is placed.
        DetailScalePlacement placement = Placement(previous, transaction);
        if (placement is null) return;
        Set(current, transaction, placement);
        current.TransformBy(GetScaleMatrix(current, transaction));
        Polyline outline = SlabRebarPlacement.GetBoundaryPolyline(current, transaction);
        SlabRebarPlacement.PlaceSlabRebar((BlockTableRecord)transaction.GetObject(current.OwnerId, OpenMode.ForWrite), transaction, outline, settings);
    }

    internal static void TransformScalePivot(BlockReference reference, Transaction transaction, Matrix3d matrix)
    {
        DetailScalePlacement placement = Placement(reference, transaction);
        if (placement is null) return;
        Point3d pivot = new Point3d(placement.Pivot.X, placement.Pivot.Y, 0).TransformBy(matrix);
        // Only the pivot changes and the factor is kept, so a later inverse scaling undoes the
        // scaling about the moved point.
        Set(reference, transaction, placement with { Pivot = new Point2(pivot.X, pivot.Y) });
    }
}
