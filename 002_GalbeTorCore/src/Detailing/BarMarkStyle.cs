/*
 * Validates a bar-mark legend style and computes plan-space layout points for one bar-shape
 * legend, in millimetres. A style is either read from stored JSON or built directly, and Validate
 * runs on both paths and again at the start of Create. Create estimates text widths to size the
 * mark circle and the landing line. It places the circle and the suffix along a reading direction
 * folded so text never runs upside down, and it puts a tick across the bar foot.
 */
using System.Runtime.CompilerServices;

using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>Individual bar/shear legend settings with a strict legacy reader.</summary>
public sealed record BarMarkStyle
{
    /// <summary>Mark AnnotationFont.</summary>
    public AnnotationFont Font { get; init; } = new();
    /// <summary>Mark DistributionMarkFormat.</summary>
    public DistributionMarkFormat Distribution { get; init; } = new();
    /// <summary>BarMarkStyle FormatVersion.</summary>
    public int FormatVersion { get; init; } = 1;
    /// <summary>Mark TextHeightMm.</summary>
    public double TextHeightMm { get; init; } = 35;
    /// <summary>BarMarkStyle CircleMark.</summary>
    public bool CircleMark { get; init; } = true;
    /// <summary>BarMarkStyle ShowDiameter.</summary>
    public bool ShowDiameter { get; init; } = true;
    /// <summary>BarMarkStyle ShowQuantity.</summary>
    public bool ShowQuantity { get; init; } = true;
    /// <summary>BarMarkStyle CirclePaddingFactor.</summary>
    public double CirclePaddingFactor { get; init; } = 0.2;
    /// <summary>BarMarkStyle AnchorSymbol.</summary>
    public string AnchorSymbol { get; init; } = "filled";
    /// <summary>BarMarkStyle TickLengthFactor.</summary>
    public double TickLengthFactor { get; init; } = 0.7;
    /// <summary>BarMarkStyle TextColor.</summary>
    public string TextColor { get; init; } = "#112233";
    /// <summary>BarMarkStyle CircleColor.</summary>
    public string CircleColor { get; init; } = "#112233";
    /// <summary>BarMarkStyle LeaderColor.</summary>
    public string LeaderColor { get; init; } = "#223344";

    /// <summary>Reads absent legacy ShowQuantity as true; invalid strict fields fail.</summary>
    public static BarMarkStyle FromStoredJson(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) throw new JsonException("Bar mark style JSON must be an object");
        var style = JsonSerializer.Deserialize<BarMarkStyle>(value) ?? throw new JsonException("Bar mark style JSON must be an object");
        // Makes sure a stored style with no ShowQuantity property comes back with quantities
        // shown.
        if (!value.TryGetProperty("ShowQuantity", out _)) style = style with { ShowQuantity = true };
        // Range and enum checks run only after deserialization, so out-of-range stored values fail
        // here instead of surviving into layout.
        style.Validate();
        return style;
    }

    /// <summary>Validates legend safety and deterministic v1 limits.</summary>
    public void Validate()
    {
        if (Font is null) throw new ArgumentException("Bar mark style Font is required");
        Font.Validate();
        if (Distribution is null) throw new ArgumentException("Bar mark style Distribution is required");
        Distribution.Validate();
        // Only these four symbol names are accepted, and the match is exact and case-sensitive.
        if (AnchorSymbol is not ("filled" or "open" or "tick" or "dot")) throw new ArgumentException("Bar mark style AnchorSymbol is unsupported");
        if (FormatVersion != 1) throw new ArgumentException("Bar mark style FormatVersion must be 1");
        // Bounds are inclusive, so 0.1 and 10000 both pass, while NaN or infinity are rejected
        // before the range test.
        if (!double.IsFinite(TextHeightMm) || TextHeightMm is < 0.1 or > 10000) throw new ArgumentException("Bar mark style TextHeightMm is invalid");
        if (!double.IsFinite(CirclePaddingFactor) || CirclePaddingFactor is < 0.05 or > 2 ||
            !double.IsFinite(TickLengthFactor) || TickLengthFactor is < 0 or > 3) throw new ArgumentException("Bar mark style geometry factor is invalid");
        // Each colour must be #RRGGBB with exactly six hex digits, so a short form such as #123 or
        // a null colour fails.
        foreach (var color in new[] { TextColor, CircleColor, LeaderColor })
            if (color is null || !Regex.IsMatch(color, "^#[0-9a-fA-F]{6}$")) throw new ArgumentException("Bar mark style color is invalid");
    }
}

/// <summary>Deterministic plan-space geometry for one bar-shape legend.</summary>
public sealed record BarMarkLayout(
    Point2 Anchor,
    Point2 Knee,
    Point2 LandingEnd,
    Point2 CircleCentre,
    double CircleRadius,
    Point2 SuffixOrigin,
    Point2 TickStart,
    Point2 TickEnd,
    double TextHeight,
    string Mark,
    string Suffix)
{
    /// <summary>Measured left-to-right text angle; 0 matches the historical layout.</summary>
    public double TextAngleRadians { get; init; }

    /// <summary>Builds a simplified summary/detailed legend; the first point is exactly the bar foot.</summary>
    public static BarMarkLayout Create(
        string mark,
        double diameterMm,
        int quantity,
        Point2 anchorMm,
        Point2 kneeMm,
        BarMarkStyle style,
        Point2? textDirectionMm = null)
    {
        style.Validate();
        // Mark text is limited to 128 characters with no control characters, so a newline cannot
        // split the label.
        if (string.IsNullOrWhiteSpace(mark) || mark.Length > 128 || mark.Any(char.IsControl))
            throw new ArgumentException("Mark must be single-line text with visible content");
        if (!double.IsFinite(diameterMm) || diameterMm <= 0 || quantity < 1 ||
            new[] { anchorMm.X, anchorMm.Y, kneeMm.X, kneeMm.Y }.Any(v => !double.IsFinite(v)))
            throw new ArgumentException("Bar mark layout coordinates are invalid");

        var height = style.TextHeightMm;
        // Invariant culture keeps the decimal point independent of locale: 12.0 gives Ø12, and
        // 12.5 gives Ø12.5.
        var diameterText = $"Ø{diameterMm.ToString("0.##", CultureInfo.InvariantCulture)}";
        // The quantity comes before the diameter, so quantity 4 and diameter 12 give the suffix
        // 4Ø12. With both turned off the suffix is empty.
        var suffix = style.ShowQuantity ? quantity.ToString(CultureInfo.InvariantCulture) : "";
        if (style.ShowDiameter) suffix += diameterText;
        // For height 35 and mark A1, the width is 41.3, so the radius is max(24.5, 20.65 + 7) =
        // 27.65.
        var radius = Math.Max(height * 0.7, TextWidth(mark, height) / 2 + height * style.CirclePaddingFactor);
        var circleDiameter = radius * 2;
        // Continuing that example with suffix 4Ø12 (width 95.9), the length is max(105, 55.3 + 6.3
        // + 95.9) = 157.5.
        var length = Math.Max(3 * height, circleDiameter + (suffix.Length > 0 ? height * 0.18 + TextWidth(suffix, height) : 0));

        // Raises the circle centre by one radius plus a 0.15-height gap, so the circle sits just
        // clear of the landing line.
        var lift = height * 0.15 + radius;

        // Without an explicit direction, the landing runs horizontally away from the anchor side
        // of the knee.
        var dx = kneeMm.X < anchorMm.X ? -1.0 : 1.0;
        var dy = 0.0;
        if (textDirectionMm is { } direction)
        {
            if (!double.IsFinite(direction.X) || !double.IsFinite(direction.Y)) throw new ArgumentException("Bar mark text direction is invalid");
            dx = direction.X - kneeMm.X;
            dy = direction.Y - kneeMm.Y;
            var length2 = Math.Sqrt(dx * dx + dy * dy);
            // A direction point at the knee itself gives no usable direction and is rejected.
            if (!double.IsFinite(length2) || length2 < 1e-9) throw new ArgumentException("Bar mark text direction must differ from its landing");
            dx /= length2;
            dy /= length2;
        }

        var rotation = Math.Atan2(dy, dx);
        // Folds the angle into [-π/2, π/2] so text always reads left to right; a direction of (-1,
        // 0) becomes angle 0.
        if (rotation > Math.PI / 2) rotation -= Math.PI;
        else if (rotation < -Math.PI / 2) rotation += Math.PI;
        var ux = Math.Cos(rotation);
        var uy = Math.Sin(rotation);
        var nx = -uy;
        var ny = ux;
        // This is true when the folded text direction points opposite to the landing, as in the
        // (-1, 0) case.
        var rightSide = dx * ux + dy * uy < 0;
        // In that case the text starts at the far end of the landing, so it still runs from that
        // end back toward the knee.
        var startX = kneeMm.X + (rightSide ? dx * length : 0);
        var startY = kneeMm.Y + (rightSide ? dy * length : 0);
        Point2 OnText(double along, double above) =>
            new(startX + ux * along + nx * above, startY + uy * along + ny * above);

        // The circle is tangent to the start of the landing along the text, and the suffix follows
        // it after a 0.18-height gap.
        var circle = OnText(radius, lift);

        var anchorDx = kneeMm.X - anchorMm.X;
        var anchorDy = kneeMm.Y - anchorMm.Y;
        var anchorLength = Math.Sqrt(anchorDx * anchorDx + anchorDy * anchorDy);
        // The tick runs perpendicular to the anchor-to-knee segment; if anchor and knee coincide,
        // it falls back to vertical.
        var perpX = anchorLength > 1e-9 ? -anchorDy / anchorLength : 0;
        var perpY = anchorLength > 1e-9 ? anchorDx / anchorLength : 1;
        // Half the tick length, so the full tick of height × TickLengthFactor is centred on the
        // anchor.
        var tick = height * style.TickLengthFactor / 2;
        return new BarMarkLayout(
            anchorMm,
            kneeMm,
            new Point2(kneeMm.X + dx * length, kneeMm.Y + dy * length),
            circle,
            radius,
            OnText(circleDiameter + height * 0.18, lift),
            new Point2(anchorMm.X - perpX * tick, anchorMm.Y - perpY * tick),
            new Point2(anchorMm.X + perpX * tick, anchorMm.Y + perpY * tick),
            height,
            mark,
            suffix)
        { TextAngleRadians = rotation };
    }

    /// <summary>
    /// Rough width estimate: the narrow glyphs 1, I, i, l and space count as 0.4 of the height, and
    /// every other character counts as 0.78.
    /// </summary>
    private static double TextWidth(string text, double height) => text.Sum(c => c is '1' or 'I' or 'i' or 'l' ? .4 : c == ' ' ? .4 : .78) * height;
}
