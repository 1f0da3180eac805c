/*
 * Holds the outer contour and hole contours of a mesh area as plane points. ZoneMask is left out
 * of the JSON while null.
 */
#nullable enable

using System;
using System.Text.Json.Serialization;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

public sealed record MeshBoundary
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Point2[]? ZoneMask { get; init; }

    public Point2[] Outer { get; init; } = Array.Empty<Point2>();
    public Point2[][] Holes { get; init; } = Array.Empty<Point2[]>();
}
