/*
 * Turns a stirrup distribution plan into drawing geometry: station ticks, one dimension line per
 * zone and one label per zone. Zones are walked in order while a running index consumes the plan's
 * stations, so each zone's computed station count must line up with the stations the plan reports.
 * Labels that would overlap are moved to further rows away from the bar.
 */
namespace GalbeTor.Core.Detailing;

using System.Globalization;
using GalbeTor.Geometry;

public sealed record DistributionMarkLayout(
    IReadOnlyList<(Point2 Start, Point2 End)> Lines,
    IReadOnlyList<DistributionZoneMark> Labels,
    double TextHeightMm)
{
    public static DistributionMarkLayout Create(
        StirrupDistribution plan,
        string mark,
        double diameterMm,
        double drawingUnitMm,
        BarMarkStyle style,
        int side = 1)
    {
        style.Validate();
        // side picks which side of the bar the labels go on (+1 or -1); only millimetre,
        // centimetre and metre drawing units are accepted, matching the unit text chosen below.
        if (side is not (-1 or 1) ||
            drawingUnitMm is not (1 or 10 or 1000) ||
            !double.IsFinite(diameterMm) || diameterMm <= 0 ||
            string.IsNullOrWhiteSpace(mark) || mark.Length > 128 ||
            mark.Any(char.IsControl))
        {
            throw new ArgumentException("Invalid distribution labelling.");
        }

        var stations = plan.StationsMm();
        var lines = new List<(Point2, Point2)>();
        foreach (var station in stations)
        {
            if (style.TickLengthFactor > 0 &&
                style.AnchorSymbol != AnchorSymbolOption.None)
            {
                // Ticks point away from the label side, with a length of the text height times
                // TickLengthFactor.
                lines.Add((new(station, 0), new(station, -side * style.TextHeightMm * style.TickLengthFactor)));
            }
        }

        // Modes other than EqualSpacing are handled as one zone over the usable length with the
        // plan's maximum spacing.
        var zones = plan.Mode == StirrupDistributionMode.EqualSpacing
            ? plan.Zones
            : new[] { new StirrupDistributionZone(plan.UsableLengthMm, plan.MaximumSpacingMm) };

        var labels = new List<DistributionZoneMark>();
        var start = plan.StartOffsetMm;
        var height = style.TextHeightMm;
        // Rough text width: narrow glyphs count as half a text height and all others as a full
        // height, so "10" is 1.5 heights wide.
        double Width(string value) => value.Sum(c =>
            c is '1' or 'I' or 'l' or 'i' ? .5 : 1) * height;

        var index = 0;
        var unit = drawingUnitMm == 1 ? "mm" : drawingUnitMm == 10 ? "CM" : "m";
        for (var zoneIndex = 0; zoneIndex < zones.Count; zoneIndex++)
        {
            var end = zoneIndex == zones.Count - 1
                ? plan.LengthMm - plan.EndOffsetMm
                : start + zones[zoneIndex].LengthMm;
            // Fixed count gives Count - 1 bays; otherwise the bay count is rounded up so spacing
            // never exceeds the maximum, e.g. 1000 mm at 150 mm maximum gives 7 bays of about
            // 142.86 mm.
            var baySpans = plan.Mode == StirrupDistributionMode.FixedCount
                ? plan.Count - 1
                : (int)Math.Ceiling((end - start) / zones[zoneIndex].MaximumSpacingMm);
            // Only the first zone counts its starting station; each later zone shares its start
            // station with the previous zone's end.
            var stationCount = baySpans + (zoneIndex == 0 ? 1 : 0);
            var spacingMm = (end - start) / baySpans;
            var quantity = style.ShowQuantity
                ? $"{stationCount}{style.Distribution.QuantitySuffix}"
                : "";
            var diameterText = style.ShowDiameter ? "⌀" + Number(diameterMm) : "";
            var text = quantity +
                       diameterText +
                       (style.Distribution.ShowSpacing
                           ? $"@{Number(spacingMm / drawingUnitMm)}" +
                             (style.Distribution.ShowSpacingUnit ? $" {unit}" : "")
                           : "");
            var pad = Math.Max(.7 * height, Width(mark) / 2 + height * style.CirclePaddingFactor);
            var markWidth = style.CircleMark ? 2 * pad : Width(mark);
            var gap = text.Length > 0 ? .18 * height : 0;
            var width = markWidth + gap + Width(text);
            var firstStation = stations[index];
            var lastStation = stations[index + stationCount - 1];
            // A single-station zone gets a short extension on both ends so its dimension line has
            // visible length.
            var endPad = stationCount == 1 ? .2 * height : 0;
            lines.Add((new(firstStation - endPad, 0), new(lastStation + endPad, 0)));
            var x = (firstStation + lastStation - width) / 2;
            var row = 0;
            // Moves the label up a row while it overlaps any label already in that row, keeping
            // half a text height of clearance.
            while (labels.Any(z => z.Row == row && x < z.MaxX + .5 * height && x + width > z.MinX - .5 * height))
            {
                row++;
            }

            // Rows stack outward on the label side, each row taking a circle diameter plus one
            // text height.
            var y = side * (height * style.Distribution.TextGapFactor + pad + row * (2 * pad + height));
            labels.Add(new DistributionZoneMark(
                zoneIndex, stationCount, spacingMm,
                firstStation, lastStation,
                new(x + markWidth / 2, y), pad,
                new(x + markWidth + gap, y), text, x, x + width, row));

            index += stationCount;
            start = end;
        }

        return new DistributionMarkLayout(lines, labels, height);

        // Invariant culture keeps a dot decimal separator whatever the machine locale.
        static string Number(double value) =>
            value.ToString(CultureInfo.InvariantCulture);
    }
}
