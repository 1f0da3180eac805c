using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>One bar mark callout in model coordinates (<c>MARKCOUNT</c>).
/// <paramref name="CutParameter"/> is the parameter the callouts are ordered by.
/// <paramref name="Role"/> is the reinforcement role (bar or stirrup).</summary>
public sealed record MultiBarMarkHit(
    string SourceKey,
    string Mark,
    double DiameterMm,
    string SteelGrade,
    int Quantity,
    Point2 AnchorMm,
    double CutParameter,
    string Role = "Bar");

/// <summary>Callouts with the same mark, diameter, steel grade and reinforcement role.
/// The sources in such a group may still differ in the rest of their specification.</summary>
public sealed record MultiBarMarkGroup(IReadOnlyList<MultiBarMarkHit> Sources)
{
    public MultiBarMarkHit Primary => Sources[0];

    /// <summary>The number of bars covered by one group of callouts.</summary>
    public int Quantity => Sources.Sum(s => s.Quantity);
}

/// <summary>Placement of one callout in <c>MARKCOUNT</c> mode.</summary>
public sealed record MultiBarMarkPlacement(MultiBarMarkGroup Group, Point2 KneeMm, Point2 DirectionMm);

/// <summary>Deterministic rules of the multi-mark <c>MARKCOUNT</c> mode, kept apart from
/// AutoCAD: one group per mark, diameter, steel grade and reinforcement role; the callouts
/// of one group get one repeated layout, and the groups are placed without overlapping.</summary>
public static class MultiBarMarkLayout
{
    public static IReadOnlyList<MultiBarMarkGroup> Group(IEnumerable<MultiBarMarkHit> hits)
    {
        var values = hits.ToArray();
        // The number of callouts and groups is capped so that a large drawing cannot hang AutoCAD.
        if (values.Length > 20000) throw new ArgumentException(S.MarkCount_TooMany);
        if (values.Any(h => string.IsNullOrWhiteSpace(h.SourceKey) || string.IsNullOrWhiteSpace(h.Mark)
            || h.Mark.Length > 128 || !double.IsFinite(h.DiameterMm)
            || h.DiameterMm <= 0 || h.Quantity <= 0 || h.Role is not (ReinforcementRole.Bar or ReinforcementRole.Stirrup)
            || !double.IsFinite(h.AnchorMm.X) || !double.IsFinite(h.AnchorMm.Y) || !double.IsFinite(h.CutParameter)))
            throw new ArgumentException(S.MarkCount_HitData);
        // Order by cut parameter, keep the first hit for each source key, then group by
        // case-insensitive mark, diameter, grade and role, with groups ordered by their first hit.
        var groups = values.OrderBy(h => h.CutParameter).GroupBy(h => h.SourceKey, StringComparer.Ordinal).Select(g => g.First())
            .GroupBy(h => (h.Mark.ToUpperInvariant(), h.DiameterMm, h.SteelGrade, h.Role)).Select(g => new MultiBarMarkGroup(
                [.. g.OrderBy(h => h.CutParameter)])).OrderBy(g => g.Primary.CutParameter).ToArray();
        // The group limit is checked after merging, so 20000 hits may still give at most 200
        // groups.
        if (groups.Length > 200) throw new ArgumentException(S.MarkCount_TooManyGroups);
        // The summed quantities must cover the full specification without overflowing.
        foreach (var group in groups) _ = checked(group.Quantity);
        return groups;
    }

    /// <summary>The total quantity of a compatible mark series. Grouping by SourceKey does not merge
    /// different variants of one specification; when there are few copies but compatible
    /// sources carry a larger block, MARKCOUNT continues from the summed quantity.</summary>
    public static int CompatibleQuantity(BarCurveDocument primary, IEnumerable<BarCurveDocument> sources)
    {
        // Sum the quantities of sources matching the primary by mark (case-insensitive), diameter,
        // grade and role; the result is never below the primary's own quantity.
        int runtime = 0;
        foreach (var source in sources)
            if (string.Equals(source.Mark, primary.Mark, StringComparison.OrdinalIgnoreCase)
                && source.DiameterMm == primary.DiameterMm && source.SteelGrade == primary.SteelGrade
                && source.ReinforcementRole == primary.ReinforcementRole)
                runtime = checked(runtime + Quantity(source));
        return Math.Max(Quantity(primary), runtime);
    }

    public static IReadOnlyList<MultiBarMarkPlacement> Place(
        IReadOnlyList<MultiBarMarkGroup> groups, Point2 positionMm, BarMarkStyle style)
    {
        style.Validate();
        if (!double.IsFinite(positionMm.X) || !double.IsFinite(positionMm.Y)) throw new ArgumentException(S.MarkCount_Position);
        if (groups.Count == 0) return [];
        // Callouts point left when the position lies left of the average anchor and right
        // otherwise.
        double side = positionMm.X < groups.Average(g => g.Primary.AnchorMm.X) ? -1 : 1;
        // One pitch, the largest circle diameter plus text height over all groups, is used so
        // every stacked callout fits without overlap.
        double pitch = groups.Max(group =>
            BarMarkLayout.Create(group.Primary.Mark, group.Primary.DiameterMm, group.Quantity,
                group.Primary.AnchorMm, positionMm, style).CircleRadius * 2 + style.TextHeightMm);
        return [.. groups.Select((group, i) =>
        {
            // The knees go downward from the position, with group i placed i pitches below it.
            var knee = new Point2(positionMm.X, positionMm.Y - i * pitch);
            return new MultiBarMarkPlacement(group, knee, new Point2(knee.X + side, knee.Y));
        })];
    }

    internal static int Quantity(BarCurveDocument curve)
    {
        var distribution = curve.Distribution;
        // Quantity takes the station count of the distribution, then of the bar distribution, and
        // only then the stored quantity.
        return distribution is null ? curve.BarDistribution?.StationsMm().Count ?? curve.Quantity
            : distribution.StationsMm().Count;
    }
}
