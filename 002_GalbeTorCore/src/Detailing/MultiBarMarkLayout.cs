using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>Одна выноска бирки стержня в координатах модели (<c>MARKCOUNT</c>, REQ-0063.13).
/// <paramref name="CutParameter"/> — параметр, по которому упорядочиваются выноски.
/// <paramref name="Role"/> — роль арматуры (стержень или хомут).</summary>
public sealed record MultiBarMarkHit(
    string SourceKey,
    string Mark,
    double DiameterMm,
    string SteelGrade,
    int Quantity,
    Point2 AnchorMm,
    double CutParameter,
    string Role = "Bar");

/// <summary>Бирки с одним обозначением, диаметром, классом и ролью арматуры.
/// Неравная спецификация внутри такой группы лежит в границах REQ-0063.14.</summary>
public sealed record MultiBarMarkGroup(IReadOnlyList<MultiBarMarkHit> Sources)
{
    public MultiBarMarkHit Primary => Sources[0];

    /// <summary>Число условных стержней, покрытых одной группой выносок.</summary>
    public int Quantity => Sources.Sum(s => s.Quantity);
}

/// <summary>Размещение одной выноски в режиме <c>MARKCOUNT</c>.</summary>
public sealed record MultiBarMarkPlacement(MultiBarMarkGroup Group, Point2 KneeMm, Point2 DirectionMm);

/// <summary>Детерминированные, изолированные от AutoCAD правила многобиркового режима
/// <c>MARKCOUNT</c> (REQ-0063.13/.14): одна группа на обозначение, диаметр, класс и
/// роль арматуры, бирки одной группы получают одну
/// повторяющуюся компоновку, а группы располагаются без перекрытия.</summary>
public static class MultiBarMarkLayout
{
    public static IReadOnlyList<MultiBarMarkGroup> Group(IEnumerable<MultiBarMarkHit> hits)
    {
        var values = hits.ToArray();
        // REQ-0116.7: число выносок и групп ограничено, чтобы большой чертёж не подвесил AutoCAD.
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
        // REQ-0117.2a/.9: сумма количеств обязана покрывать полную спецификацию без переполнения.
        foreach (var group in groups) _ = checked(group.Quantity);
        return groups;
    }

    /// <summary>Общее количество совместимой бирочной серии. Группировка по SourceKey не объединяет
    /// разные исполнения одной спецификации; если копий мало, но есть совместимые
    /// носители с большим блоком, MARKCOUNT продолжает от суммарного количества (REQ-0063.14).</summary>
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
