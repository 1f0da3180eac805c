/*
 * Styles a distribution block reference and its definition so they match the settings. The
 * reference gets the settings colour and lineweight, then each entity in its block definition is
 * made to inherit from it: polylines get the display width, zero lineweight and ByBlock colour,
 * and other entities get ByBlock colour and lineweight. Entities on locked layers are left alone,
 * and the returned flag reports whether anything was written.
 */
using System;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Localization;
using GalbeTor.UI.Settings;

namespace App.BlockOverrules;

internal static class DistributionStyler
{
    internal static bool ApplyDistributionStyle(
        BlockReference blockReference,
        Transaction tr,
        GalbeTorSettings settings,
        string canonicalBar)
    {
        // A locked layer on the reference stops all styling, including the definition's entities,
        // and reports no change.
        if (((LayerTableRecord)tr.GetObject(blockReference.LayerId, OpenMode.ForRead)).IsLocked) return false;

        // The entry's settings color (hex) or the stored ACI, combined with the distribution lineweight.
        string hex = settings.DistributionColorFor(canonicalBar);
        var rgbSource = hex != null ? System.Drawing.ColorTranslator.FromHtml(hex) : System.Drawing.Color.Empty;
        using var blockColor = hex != null
            ? Autodesk.AutoCAD.Colors.Color.FromRgb(rgbSource.R, rgbSource.G, rgbSource.B)
            : Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, (short)settings.BarColorAci);
        bool changed = false;
        // Comparing method and ARGB value means an already matching reference is not opened for
        // write or modified.
        if (blockReference.Color.ColorMethod != blockColor.ColorMethod
            || blockReference.Color.ColorValue.ToArgb() != blockColor.ColorValue.ToArgb()
            || (int)blockReference.LineWeight != settings.DistributionLineweight)
        {
            if (!blockReference.IsWriteEnabled) blockReference.UpgradeOpen();
            blockReference.Color = blockColor;
            blockReference.LineWeight = (LineWeight)settings.DistributionLineweight;
            changed = true;
        }

        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead))
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity glyph) continue;
            if (glyph is Polyline glyphLine)
            {
                if (!glyphLine.IsWriteEnabled && ((LayerTableRecord)tr.GetObject(glyphLine.LayerId, OpenMode.ForRead)).IsLocked) continue;
                // The width scale is 1000 or 10 for those two length units, otherwise 1.
                double unitScale = settings.LengthUnit == Messages.ag() ? 1000 : settings.LengthUnit == Messages.aH() ? 10 : 1;
                double dWidth = settings.DisplayWidth(Messages.cy(), unitScale);
                // The width and lineweight are rewritten only when some segment's width differs or
                // the lineweight is not zero.
                if (!ConstantWidthIs(glyphLine, dWidth) || glyphLine.LineWeight != LineWeight.LineWeight000)
                {
                    if (!glyphLine.IsWriteEnabled) glyphLine.UpgradeOpen();
                    glyphLine.ConstantWidth = dWidth;
                    glyphLine.LineWeight = LineWeight.LineWeight000;
                    changed = true;
                }

                if (glyphLine.Color.ColorMethod != ColorMethod.ByBlock)
                {
                    if (!glyphLine.IsWriteEnabled) glyphLine.UpgradeOpen();
                    // Colour index 0 is ByBlock, so the polyline shows the reference's colour.
                    glyphLine.ColorIndex = 0;
                    changed = true;
                }
                // Polylines are fully handled above and skip the general ByBlock path below.
                continue;
            }
            // Glyphs that already inherit both colour and lineweight ByBlock are skipped.
            if (glyph.Color.ColorMethod == ColorMethod.ByBlock && glyph.LineWeight == LineWeight.ByBlock) continue;

            if (((LayerTableRecord)tr.GetObject(glyph.LayerId, OpenMode.ForRead)).IsLocked) continue;
            glyph.UpgradeOpen();
            glyph.ColorIndex = 0;
            glyph.LineWeight = LineWeight.ByBlock;
            changed = true;
        }

        return changed;
    }

    /// <summary>Whether every vertex of the polyline has both widths equal to width.</summary>
    private static bool ConstantWidthIs(Polyline polyline, double width)
    {
        // An open polyline with 4 vertices has 3 segments to check, a closed one 4; with no
        // vertices n is 0 and the width counts as matching.
        int n = polyline.Closed ? polyline.NumberOfVertices : Math.Max(0, polyline.NumberOfVertices - 1);
        for (int i = 0; i < n; i++)
            if (Math.Abs(polyline.GetStartWidthAt(i) - width) > 1.0e-9
                || Math.Abs(polyline.GetEndWidthAt(i) - width) > 1.0e-9)
                return false;
        return true;
    }
}
