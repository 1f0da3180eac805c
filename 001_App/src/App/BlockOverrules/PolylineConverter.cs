/*
 * Converts between bar curve documents in millimetres and AutoCAD lightweight polylines in drawing
 * units, where one drawing unit equals DrawingUnitMm millimetres and arcs are stored as vertex
 * bulges. CreatePolyline builds a new open polyline, and ApplyToPolyline reshapes an existing one
 * in place. ReadVertices and ValidatePolyline read vertices back into millimetres from an open,
 * flat polyline in the world XY plane, and ValidatePolyline also compares them with the document
 * within 0.01 mm.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;

namespace App.BlockOverrules;

internal static class PolylineConverter
{
    /// <summary>
    /// Vertices get zero widths; a 1500 mm position with unit 10 is placed at 150.
    /// </summary>
    internal static Polyline CreatePolyline(BarCurveDocument document)
    {
        var vertices = BarPolylineBulgeGeometry.Convert(document);
        var polyline = new Polyline(vertices.Count);
        for (int index = 0; index < vertices.Count; index++)
        {
            var vertex = vertices[index];
            polyline.AddVertexAt(index, new Point2d(
                vertex.PositionMm.X / document.DrawingUnitMm,
                vertex.PositionMm.Y / document.DrawingUnitMm),
                vertex.Bulge, 0, 0);
        }
        polyline.Closed = false;
        return polyline;
    }

    internal static void ApplyToPolyline(Polyline polyline, BarCurveDocument document)
    {
        var vertices = BarPolylineBulgeGeometry.Convert(document);
        // Keeps the widest existing segment width as the constant width, so widths 0, 2 and 5 give
        // a constant width of 5.
        double width = 0;
        for (int i = 0; i < polyline.NumberOfVertices; i++)
            width = Math.Max(width, Math.Max(
                polyline.GetStartWidthAt(i), polyline.GetEndWidthAt(i)));
        // Extra trailing vertices are removed first; the loop then overwrites the remaining ones
        // and appends any that are missing.
        while (polyline.NumberOfVertices > vertices.Count)
            polyline.RemoveVertexAt(polyline.NumberOfVertices - 1);
        for (int index = 0; index < vertices.Count; index++)
        {
            var vertex = vertices[index];
            var point = new Point2d(
                vertex.PositionMm.X / document.DrawingUnitMm,
                vertex.PositionMm.Y / document.DrawingUnitMm);
            if (index >= polyline.NumberOfVertices)
                polyline.AddVertexAt(index, point, vertex.Bulge, 0, 0);
            else
            {
                polyline.SetPointAt(index, point);
                polyline.SetBulgeAt(index, vertex.Bulge);
            }
        }
        polyline.Closed = false;
        polyline.ConstantWidth = width;
        // The reshaped polyline is checked against the document, and a mismatch throws after the
        // changes were made.
        ValidatePolyline(polyline, document);
    }

    /// <summary>
    /// Has the same shape rules as ValidatePolyline but throws a different message and makes no
    /// comparison with a document.
    /// </summary>
    internal static IReadOnlyList<BarPolylineBulgeGeometry.Vertex> ReadVertices(
        Polyline polyline, double drawingUnitMm)
    {
        var pl = polyline; double unit = drawingUnitMm;
        // Elevation is converted to millimetres and must be within 0.01, and the normal must be +Z
        // within 1e-8 per component.
        if (pl.Closed || pl.NumberOfVertices < 2 ||
            Math.Abs(pl.Elevation * unit) > .01 ||
            Math.Abs(pl.Normal.X) > 1e-8 || Math.Abs(pl.Normal.Y) > 1e-8 ||
            Math.Abs(pl.Normal.Z - 1) > 1e-8)
            throw new InvalidOperationException(Localization.Messages.NativeRejected());
        return Enumerable.Range(0, pl.NumberOfVertices).Select(i =>
        {
            var point = pl.GetPoint2dAt(i);
            return new BarPolylineBulgeGeometry.Vertex(
                new GalbeTor.Geometry.Point2(point.X * unit, point.Y * unit), pl.GetBulgeAt(i));
        }).ToArray();
    }

    internal static void ValidatePolyline(Polyline polyline, BarCurveDocument document)
    {
        if (polyline.Closed || polyline.NumberOfVertices < 2 ||
            Math.Abs(polyline.Elevation * document.DrawingUnitMm) > .01 ||
            Math.Abs(polyline.Normal.X) > 1e-8 || Math.Abs(polyline.Normal.Y) > 1e-8 ||
            Math.Abs(polyline.Normal.Z - 1) > 1e-8)
            throw new InvalidOperationException(Localization.Messages.Divergence());
        var vertices = new List<BarPolylineBulgeGeometry.Vertex>();
        for (int i = 0; i < polyline.NumberOfVertices; i++)
        {
            var point = polyline.GetPoint2dAt(i);
            vertices.Add(new BarPolylineBulgeGeometry.Vertex(new GalbeTor.Geometry.Point2(
                point.X * document.DrawingUnitMm, point.Y * document.DrawingUnitMm),
                polyline.GetBulgeAt(i)));
        }
        // Vertex positions and bulges are compared with the document's geometry at a 0.01 mm
        // tolerance.
        BarPolylineBulgeGeometry.ValidateAgainst(document, vertices, 0.01);
    }
}
