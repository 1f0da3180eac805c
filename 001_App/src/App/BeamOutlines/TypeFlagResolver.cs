/*
 * Reduces a combination of feature flags to the single kind with the highest priority, as set by
 * the array order.
 */
namespace App.BeamOutlines;

internal static class TypeFlagResolver
{
    internal static ElementFeatures ResolveKind(ElementFeatures t)
    {
        // The first listed flag present wins, so Beam | Bar yields Beam. A value that shares no
        // listed flag yields Unsupported.
        foreach (ElementFeatures u in new[]
            {
                ElementFeatures.Spiral,
                ElementFeatures.Constructive,
                ElementFeatures.NativeGrips,
                ElementFeatures.SlabBars,
                ElementFeatures.Mesh,
                ElementFeatures.Beam,
                ElementFeatures.Column,
                ElementFeatures.SectionCallout,
                ElementFeatures.SectionRow,
                ElementFeatures.TrapezoidalDistribution,
                ElementFeatures.Distribution,
                ElementFeatures.Bar,
            })
            if ((t & u) != 0) return u;
        return ElementFeatures.Unsupported;
    }
}
