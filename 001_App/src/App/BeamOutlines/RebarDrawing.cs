/*
 * Builds one slab bar member as a display polyline. It applies the placement template with the
 * member's display path, then picks the colour from representative or per-direction settings and
 * sets the width. The caller owns the returned polyline; if any step throws, the polyline is
 * disposed and the exception rethrown.
 */
using Autodesk.AutoCAD.DatabaseServices;
using AutoCADColors = Autodesk.AutoCAD.Colors;
using App.BlockOverrules;
using Localization;
using GalbeTor.Core.Detailing;
using GalbeTor.UI.Settings;

namespace App.BeamOutlines;

internal static class RebarDrawing
{
    internal static Polyline CreateBarPolyline(SlabRebarDocument document, SlabRebarMember member,
        GalbeTorSettings settings, Database database, bool representative)
    {
        var source = new Polyline();
        try
        {
            source.SetDatabaseDefaults(database);
            // The `with` copy swaps in the document's drawing unit and this member's path, so the
            // shared placement template itself is left as it was for other members.
            PolylineConverter.ApplyToPolyline(source, document.SourcePlacement.Template with
            {
                DrawingUnitMm = document.DrawingUnitMm,
                Segments = SlabBarRepresentative.DisplayPath(document.SourcePlacement, member, representative)
            });
            var display = document.SourcePlacement.Presentation(settings.SlabBars);
            var color = representative ? display.RepresentativeColor : settings.SlabBarColor(member.Direction);
            // A null colour from either source falls back to the ACI index in the settings.
            source.Color = color is null ? AutoCADColors.Color.FromColorIndex(
                AutoCADColors.ColorMethod.ByAci, (short)settings.BarColorAci) : LayoutUnits.ToColor(color);
            source.LineWeight = LineWeight.LineWeight000;
            source.ConstantWidth = settings.DisplayWidth(Messages.BarDisplayWidthKey(), document.DrawingUnitMm);
            if (representative && display.RepresentativeTrueDiameter)
            {
                // True-diameter display replaces the settings width with the bar diameter in
                // drawing units; for example, a 12 mm bar at 10 mm per unit gives a width of 1.2.
                source.ConstantWidth = member.DiameterMm / document.DrawingUnitMm;
                source.LineWeight = LineWeight.LineWeight000;
            }

            return source;
        }
        catch
        {
            // On failure the caller never receives the polyline, so it is disposed here before the
            // exception goes on.
            source.Dispose();
            throw;
        }
    }

}
