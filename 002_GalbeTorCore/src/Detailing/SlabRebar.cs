/*
 * Holds the settings for drawing slab rebar, checks them, and picks which bar members to draw.
 * Full-mesh mode draws every member, while the representative modes sample a few stations per
 * direction. SlabRebarFrame moves a saved slab document onto a boundary read from a drawing. It
 * rotates about the first vertex by the angle between the first edges, then shifts onto the
 * observed first vertex. It checks every vertex before it changes the holes, the placement and the
 * bar directions.
 */
using System.Text.RegularExpressions;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

public sealed record SlabRebarDisplayStyle
{
    public const string FullPath = MeshAreaPlanner.DisplayFullMesh;
    public string Mode { get; init; } = MeshAreaPlanner.DisplayFullMesh;
    public bool ShowExtent { get; init; } = true;
    public bool ShowDirectionArrows { get; init; } = true;
    public bool ShowTags { get; init; } = true;
    public bool ShowQuantity { get; init; } = true;
    public bool ShowPositions { get; init; } = true;
    public bool ShowLayer { get; init; } = true;
    public AnnotationFont TagFont { get; init; } = new();
    public double TagHeightPaperMm { get; init; } = AnnotationStyle.DefaultHeightMm;
    public string TextColor { get; init; } = AnnotationStyle.DefaultColor;
    public string GuideColor { get; init; } = AnnotationStyle.DefaultGuideColor;
    /// <summary>
    /// This is the number of stations sampled per direction in representative mode; the single mode
    /// ignores it and uses one.
    /// </summary>
    public int RepresentativeStations { get; init; } = 3;
    public string RepresentativeColor { get; init; } = AnnotationStyle.DefaultGuideColor;
    public bool RepresentativeTrueDiameter { get; init; } = true;
    public bool UseBarsColor { get; init; }
    public string Direction2Color { get; init; } = SlabRebarRenderer.DefaultDirection2Color;
    /// <summary>
    /// Null leaves the lineweight unset; otherwise Validate accepts only the listed
    /// hundredths-of-a-millimetre values.
    /// </summary>
    public int? LineweightHundredthsMm { get; init; }
    public bool ShowBoundary { get; init; } = true;
    public bool ShowOpenings { get; init; } = true;
    public string BoundaryColor { get; init; } = WorkDrawingLayers.EmbedColor;

    public void Validate()
    {
        // The 1 to 20 station range is enforced even in full-mesh mode, where the count is unused.
        if (Mode is not (MeshAreaPlanner.DisplayFullMesh or MeshAreaPlanner.DisplayRepresentative or MeshAreaPlanner.DisplayRepresentativeSingle) ||
            RepresentativeStations is < 1 or > 20)
        {
            throw new ArgumentException("Invalid slab rebar display settings.");
        }
        // Null colors pass the pattern test here and are rejected below with their own messages,
        // except Direction2Color, which may stay null.
        if (new[] { BoundaryColor, Direction2Color, TextColor, GuideColor, RepresentativeColor }
            .Any(c => c is not null && !Regex.IsMatch(c, AnnotationViewStyle.ColorPattern)))
        {
            throw new ArgumentException("Invalid color.");
        }
        if (TagFont is null)
        {
            throw new ArgumentException("Slab rebar tag font is required.");
        }
        TagFont.Validate();
        if (!double.IsFinite(TagHeightPaperMm) || TagHeightPaperMm is < .1 or > 10 ||
            TextColor is null || GuideColor is null)
        {
            throw new ArgumentException("Slab rebar tag style is required.");
        }
        if (RepresentativeColor is null)
        {
            throw new ArgumentException("Slab rebar representative color is required.");
        }
        if (BoundaryColor is null)
        {
            throw new ArgumentException("Slab rebar boundary color is required.");
        }
        if (LineweightHundredthsMm is { } weight &&
            weight is not (0 or 13 or 18 or 25 or 30 or 35 or 40 or 50 or 53 or 60 or 70 or 80 or 90
                or 100 or 106 or 120 or 140 or 158 or 200 or 211))
        {
            throw new ArgumentException("Invalid boundary lineweight.");
        }
    }

    public IReadOnlyList<SlabRebarMember> DisplayMembers(SlabRebarLayout layout)
    {
        // Validating on every call makes an invalid style throw before any selection, even when
        // all members would be returned.
        Validate();
        if (Mode == MeshAreaPlanner.DisplayFullMesh)
        {
            // This returns the layout's own member list rather than a new one.
            return layout.Members;
        }
        List<SlabRebarMember> result = new();
        // Sorting directions and stations by key keeps the output ordered by direction, then by
        // sampled station.
        foreach (var direction in layout.Members.GroupBy(m => m.Direction).OrderBy(g => g.Key))
        {
            var stations = direction.GroupBy(m => m.Station).OrderBy(g => g.Key).ToArray();
            int count = Math.Min(Mode == MeshAreaPlanner.DisplayRepresentativeSingle ? 1 : RepresentativeStations,
                stations.Length);
            for (int i = 0; i < count; i++)
            {
                // With one sample this takes the middle station; for 6 stations, (6 - 1) / 2 gives
                // index 2. Otherwise samples spread evenly from the first station to the last: 7
                // stations and 3 samples give indices 0, 3 and 6. Math.Round rounds halves to
                // even, so 6 stations and 3 samples give 0, 2 and 5. The single-sample branch also
                // avoids dividing by count - 1 = 0.
                int sample = count == 1 ? (stations.Length - 1) / 2 :
                    (int)Math.Round(i * (stations.Length - 1.0) / (count - 1));
                result.AddRange(stations[sample]);
            }
        }
        return result;
    }
}

public static class SlabRebarFrame
{
    public static SlabRebarDocument Reframe(SlabRebarDocument saved, Point2[] observed)
    {
        var original = saved.Boundary.Outer;
        if (original.Length < 3 || observed.Length != original.Length)
        {
            throw new ArgumentException("The get1 slab boundary is invalid.");
        }
        // An unchanged boundary returns the same document instance.
        if (original.AsSpan().SequenceEqual(observed))
        {
            return saved;
        }
        double length = original[0].DistanceTo(original[1]), observedLength = observed[0].DistanceTo(observed[1]);
        // The first edge must be at least 0.001 long, because the angle comes from it, and must
        // match the observed edge within 0.01.
        if (length < 1E-3 || Math.Abs(length - observedLength) > 1E-2)
        {
            throw new ArgumentException("The get1 slab frame has mismatched geometry.");
        }
        // For example, an original first edge along +X and an observed one along +Y give 90
        // degrees.
        double angle = (Math.Atan2(observed[1].Y - observed[0].Y, observed[1].X - observed[0].X) -
            Math.Atan2(original[1].Y - original[0].Y, original[1].X - original[0].X)) * 180 / Math.PI;
        Point2 Map(Point2 p)
        {
            var r = MeshAreaPlanner.Rotate(new(p.X - original[0].X, p.Y - original[0].Y), angle);
            return new(r.X + observed[0].X, r.Y + observed[0].Y);
        }
        // Every vertex must land within 0.01 of its observed partner, so a mirrored, scaled or
        // reordered boundary throws.
        if (original.Select((p, i) => Map(p).DistanceTo(observed[i])).Any(d => d > .01))
        {
            throw new ArgumentException("The get1 slab frame origin invariance check failed.");
        }
        return saved with
        {
            SourcePlacement = saved.SourcePlacement?.Reframe(Map),
            Boundary = new MeshBoundary { Outer = observed, Holes = saved.Boundary.Holes.Select(r => r.Select(Map).ToArray()).ToArray() },
            Direction1 = saved.Direction1 with { AngleDegrees = saved.Direction1.AngleDegrees + angle },
            Direction2 = saved.Direction2 with { AngleDegrees = saved.Direction2.AngleDegrees + angle }
        };
    }
}
