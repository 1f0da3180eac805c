using System;
using System.Text.Json;

namespace GalbeTor.Core.Detailing;

/// <summary>A committed copy of the source scope captured for scale review.</summary>
public sealed record DetailScaleSourceRecord(
    int Version,
    DetailScalePlan Plan,
    int SourceCount,
    int GeometrySourceCount,
    int GeometryCount,
    string Fingerprint)
{
    /// <summary>Assigned during an explicit schema load when older sidecars complete the root set.</summary>
    public int? RootSourceCount { get; init; }

    /// <summary>Additive in-place scope.</summary>
    public bool InPlace { get; init; }
    /// <summary>
    /// Falls back to the geometry source count when no root count was assigned, so version 1
    /// records still get a root count.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public int RootCount => RootSourceCount ?? GeometrySourceCount;

    public void Validate()
    {
        // Version 2 requires an explicit root count; the root count must lie between 1 and the
        // source count.
        if (Version is < 1 or > 2
            || SourceCount is < 1 or > 500
            || GeometrySourceCount is < 0
            || GeometrySourceCount > SourceCount
            || GeometryCount is < 1 or > 20000
            || RootCount is < 1 || RootCount > SourceCount
            || (Version == 2 && !RootSourceCount.HasValue))
            throw new ArgumentException(Prompt.Phase4bScaleStateInvalid);
        // The plan and fingerprint get their own message, and the plan is checked only after the
        // counts pass.
        if (Plan is null || string.IsNullOrWhiteSpace(Fingerprint) || Fingerprint.Length > 128)
            throw new ArgumentException(Prompt.Phase4bScaleVersionInvalid);
        Plan.Validate();
    }
}
