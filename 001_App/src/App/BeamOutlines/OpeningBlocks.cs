/*
 * Builds and recognizes opening blocks: a closed outline plus diagonal lines in a uniquely named
 * definition, inserted into the current space and tagged by an entry in the reference's extension
 * dictionary. ResolveBoundaryPolyline returns a world-space copy of the outline from either a
 * plain polyline or a tagged block. CreateOpeningBlock maps the outline into its own plane with
 * the first vertex at the origin, builds the definition there, and places the reference back with
 * the inverse mapping. Layer and color go on the reference, while the child entities use color 0
 * so that they follow it.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Localization;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Detailing;
using GalbeTor.UI.Settings;
using App.BlockOverrules;
using System;
using System.Linq;

namespace App.BeamOutlines;

internal static class OpeningBlocks
{
    private const string Key = "VELLAVIA_GALBETOR_OPENING_V1";
    /// <summary>
    /// An entity counts as an opening only when it has an extension dictionary that contains the
    /// tag entry.
    /// </summary>
    internal static bool HasOpeningMark(Entity entity, Transaction transaction) => !entity.ExtensionDictionary.IsNull &&
        ((DBDictionary)transaction.GetObject(entity.ExtensionDictionary, OpenMode.ForRead)).Contains(Messages.Nr());
    internal static Polyline ResolveBoundaryPolyline(Entity entity, Transaction transaction)
    {
        Transaction tr = transaction;
        // A polyline is returned as a clone, so the caller owns the result in every case and needs
        // no tag check.
        if (entity is Polyline outline) return (Polyline)outline.Clone();
        if (entity is not BlockReference block || !HasOpeningMark(block, tr)) throw new ArgumentException(Messages.NS());
        var definition = (BlockTableRecord)tr.GetObject(block.BlockTableRecord, OpenMode.ForRead);
        // Only closed polylines count, and exactly one is required; open polylines in the
        // definition are ignored.
        Polyline[] outlines = [.. definition.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Polyline>().Where(p => p.Closed)];
        if (outlines.Length != 1) throw new ArgumentException(Messages.Ns());
        Polyline copy = (Polyline)outlines[0].Clone();
        // Definition geometry is in block space, so the block transform brings the copy into world
        // coordinates.
        copy.TransformBy(block.BlockTransform);
        return copy;
    }
    internal static ObjectId CreateOpeningBlock(Database database, Transaction transaction, Polyline outline, double factor, GalbeTorSettings settings)
    {
        Point3d origin = outline.GetPoint3dAt(0);
        Vector3d normal = outline.Normal;
        // Rotates into the outline's plane and moves the first vertex to the origin, which makes
        // the definition geometry local and flat.
        Matrix3d toPlane = Matrix3d.WorldToPlane(normal) * Matrix3d.Displacement(Point3d.Origin - origin);
        // Diagonal coordinates are divided by factor when the lines are built; for example, a wire
        // end at 2500 with factor 1000 lands at 2.5.
        System.Collections.Generic.IReadOnlyList<MeshWire> diagonals = SlabOpeningGeometry.Diagonals(PolylineApproximator.ApproximatePolyline(outline, toPlane, factor, 0));
        var table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForWrite);
        // A new GUID in the name gives each opening its own definition.
        using var definition = new BlockTableRecord { Name = Messages.NT() + System.Guid.NewGuid().ToString(Messages.t()), Explodable = false };
        table.Add(definition); transaction.AddNewlyCreatedDBObject(definition, true);
        using var boundary = (Polyline)outline.Clone();
        boundary.TransformBy(toPlane); boundary.Thickness = 0; boundary.ConstantWidth = 0;
        // Widths and thickness are zeroed, so the boundary is drawn as a plain outline whatever
        // the source polyline carried.
        for (int i = 0; i < boundary.NumberOfVertices; i++) { boundary.SetStartWidthAt(i, 0); boundary.SetEndWidthAt(i, 0); }
        Configure(boundary, LineWeight.LineWeight025, database, transaction, definition);
        foreach (MeshWire wire in diagonals)
        {
            using var line = new Line(new Point3d(wire.Start.X / factor, wire.Start.Y / factor, 0), new Point3d(wire.End.X / factor, wire.End.Y / factor, 0));
            Configure(line, LineWeight.LineWeight013, database, transaction, definition);
        }
        var current = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
        using var reference = new BlockReference(Point3d.Origin, definition.ObjectId);
        // Inserting at the origin, rotating with PlaneToWorld and then setting the position to the
        // first vertex reverses toPlane.
        reference.SetDatabaseDefaults(database); reference.TransformBy(Matrix3d.PlaneToWorld(normal)); reference.Position = origin;
        current.AppendEntity(reference); transaction.AddNewlyCreatedDBObject(reference, true);
        // The new reference has no dictionary yet; the tag written here makes HasOpeningMark
        // return true.
        reference.CreateExtensionDictionary();
        var dictionary = (DBDictionary)transaction.GetObject(reference.ExtensionDictionary, OpenMode.ForWrite);
        using var data = new ResultBuffer(new TypedValue((int)DxfCode.Text, Messages.Nt()));
        using var xrecord = new Xrecord { Data = data };
        dictionary.SetAt(Messages.Nr(), xrecord); transaction.AddNewlyCreatedDBObject(xrecord, true);
        ApplyLayerAndColor(reference, transaction, settings);
        return reference.ObjectId;
    }
    internal static void ApplyLayerAndColor(BlockReference reference, Transaction transaction, GalbeTorSettings settings)
    {
        if (!reference.IsWriteEnabled) reference.UpgradeOpen();
        var layers = (LayerTable)transaction.GetObject(reference.Database.LayerTableId, OpenMode.ForRead);
        // The layer is created on first use, and the table is upgraded to write only in that case.
        if (!layers.Has(Messages.NU()))
        {
            layers.UpgradeOpen();
            using var layer = new LayerTableRecord { Name = Messages.NU() };
            layers.Add(layer); transaction.AddNewlyCreatedDBObject(layer, true);
        }
        reference.Layer = Messages.NU();
        // The settings color is parsed as an HTML color string, with a fixed default when settings
        // return null.
        System.Drawing.Color color = System.Drawing.ColorTranslator.FromHtml(settings.ColorFor(Messages.cZ()) ?? Messages.FB());
        reference.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(color.R, color.G, color.B);
    }
    private static void Configure(Entity entity, LineWeight lineWeight, Database database, Transaction transaction, BlockTableRecord definition)
    {
        // ColorIndex 0 is ByBlock, so the lines take the color set on the reference.
        entity.SetDatabaseDefaults(database); entity.Layer = Messages.GN(); entity.ColorIndex = 0; entity.LineWeight = lineWeight; entity.Linetype = Messages.Fd();
        definition.AppendEntity(entity); transaction.AddNewlyCreatedDBObject(entity, true);
    }
}
