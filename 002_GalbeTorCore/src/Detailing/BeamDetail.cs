/*
 * Immutable records describe a beam detail: span, support width, longitudinal bar groups, stirrup
 * zones, named section cuts, and a source pairing a curve document with stations. Groups, zones
 * and cuts each get a generated Id, which record equality also compares.
 */
using GalbeTor.Core.Persistence;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace GalbeTor.Core.Detailing;

public sealed record BeamSpan(double ClearLengthMm = 5000);

public sealed record BeamSupport(double WidthMm = 300);

public sealed record BeamBarGroup
{
    /// <summary>
    /// Each new instance gets 32 hex digits without hyphens; a with-expression copies the Id unless
    /// it is set.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    public string Mark { get; init; } = "1";

    public string Face { get; init; } = "bottom";

    public int Count { get; init; } = 3;

    public double DiameterMm { get; init; } = 16;

    public double StartMm { get; init; } = 30;

    /// <summary>
    /// With defaults, 5570 lies 30 below 5600, the default 5000 span plus two 300 supports.
    /// </summary>
    public double EndMm { get; init; } = 5570;

    public BeamBarReference Reference { get; init; }

    public string SectionRegion { get; init; } = "strip";

    public string SectionLayout { get; init; } = "line";

    public double SectionPitchMm { get; init; }

    public double SectionOffsetMm { get; init; }

    public double LayerOffsetMm { get; init; }

    public int StartHook { get; init; }

    public int EndHook { get; init; }

    public BarCurveDocument EditedShape { get; init; }
}

public sealed record BeamStirrupZone
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    public string Mark { get; init; } = "1";

    public double StartMm { get; init; } = 34;

    /// <summary>
    /// These defaults likewise sit 34 in from each end of 5600.
    /// </summary>
    public double EndMm { get; init; } = 5566;

    public double SpacingMm { get; init; } = 200;

    public double DiameterMm { get; init; } = 8;

    public int HookDegrees { get; init; } = 135;

    public BarCurveDocument EditedShape { get; init; }
}

public sealed record BeamCut
{
    public BeamCut(string Name, double StationMm)
    {
        this.Name = Name;
        this.StationMm = StationMm;
        Id = Guid.NewGuid().ToString("N");
    }

    public string Name { get; init; }

    public double StationMm { get; init; }

    public string Id { get; init; }

    /// <summary>
    /// Yields only Name and StationMm, so positional patterns ignore Id.
    /// </summary>
    public void Deconstruct(out string Name, out double StationMm)
    {
        Name = this.Name;
        StationMm = this.StationMm;
    }
}

public sealed record BeamSource(
    string Slot,
    BarCurveDocument Document,
    IReadOnlyList<double> StationsMm);
