using GalbeTor.Core.Detailing;

namespace GalbeTor.Core.Persistence;

/// <summary>
/// The persisted record of one bar: identity, size, grade, its path as line and arc segments, end
/// hooks, role, stirrup shape, distribution and the links to elements, slabs and sections.
/// </summary>
public sealed record BarCurveDocument
{
    /// <summary>Payloads with any other version are rejected by Validate and by the codec probe.</summary>
    public const int CurrentSchemaVersion = 2;

    /// <summary>
    /// Reinforcement roles: a main (longitudinal) bar or a link. They are the roles the hook rules
    /// take (Ec2EndHookRules2004), since a bar without its own hook-detailing role is detailed by
    /// its reinforcement role.
    /// </summary>
    public const string ReinforcementRoleMain = "Rebar";
    public const string LongitudinalRole = ReinforcementRoleMain;
    public const string TransverseRole = "Link";

    public const string SegmentLine = BarPathSegment.KindLine;
    public const string SegmentArc = BarPathSegment.KindArc;

    /// <summary>Layer of bar entities, and the settings key of their colour.</summary>
    public const string LayerName = "GalbeTor-Bars";
    public const string Color = "Bar";

    public required int SchemaVersion { get; init; }
    public required string EntityId { get; init; }
    public required string Mark { get; init; }
    public required double DiameterMm { get; init; }
    public required string SteelGrade { get; init; }
    public required int Quantity { get; set; }
    public required IReadOnlyList<BarPathSegment> Segments { get; set; }
    public string? StandardProfileId { get; init; }
    public string? StandardEdition { get; init; }
    public string? StandardJurisdiction { get; init; }
    public string? RegulationsRevision { get; init; }
    public double? NominalCoverMm { get; init; }
    public double DrawingUnitMm { get; set; } = 1;
    public string? Description { get; set; }
    public string? BarSetMark { get; init; }
    public string ReinforcementRole { get; init; } = ReinforcementRoleMain;
    public string? HookDetailingRole { get; init; }
    public int? StartHookDegrees { get; set; }
    public int? FinishHookDegrees { get; set; }
    public double? StartHookTailMm { get; set; }
    public double? FinishHookTailMm { get; set; }
    public string? ShapeRecipeId { get; init; }
    public StirrupShapeParameters? StirrupShape { get; init; }
    public StirrupDistribution? Distribution { get; set; }
    public StirrupDistribution? BarDistribution { get; set; }
    public BeamSectionParameters? BeamSection { get; init; }
    public bool ShowBeamOutline { get; init; }
    public double SectionClearGapMm { get; set; }
    public SectionBarReference? SectionReference { get; set; }
    public IReadOnlyList<SectionBarSource> SectionBars { get; set; } = [];
    public string? SlabRebarAreaId { get; init; }
    public string? ElementId { get; init; }
    public string ElementGroup { get; init; } = "";

    /// <summary>
    /// Checks run in this order and stop at the first failure; the schema version is checked before
    /// any field so an unsupported format never reports a field error.
    /// </summary>
    public void Validate()
    {
        if (SchemaVersion != CurrentSchemaVersion) throw new NotSupportedException("Bar-curve schema version not supported.");
        if (!Guid.TryParse(EntityId, out _)) throw new ArgumentException("EntityId must be a valid GUID.");
        if (string.IsNullOrWhiteSpace(Mark) || Mark.Length > 100) throw new ArgumentException("Mark must be 1 to 100 characters.");
        if (string.IsNullOrWhiteSpace(SteelGrade)) throw new ArgumentException("Steel grade is required.");
        if (!double.IsFinite(DiameterMm) || DiameterMm <= 0 || DiameterMm > 100) throw new ArgumentOutOfRangeException(nameof(DiameterMm));
        if (Quantity <= 0) throw new ArgumentOutOfRangeException(nameof(Quantity));
        if (!double.IsFinite(DrawingUnitMm) || DrawingUnitMm <= 0) throw new ArgumentOutOfRangeException(nameof(DrawingUnitMm));
        if (Segments is null || Segments.Count == 0 || Segments.Any(s => s is null)) throw new ArgumentException("A bar needs at least one path segment.");
        // Each segment must start where the previous one ended, so the path is one open curve.
        for (int i = 0; i < Segments.Count; i++)
        {
            Segments[i].Validate();
            if (i > 0 && Segments[i - 1].EndMm.DistanceTo(Segments[i].StartMm) > 1e-5) throw new ArgumentException("Bar path segments must be continuous.");
        }
        if (StartHookDegrees is not (null or 0 or 90 or 135 or 180) || FinishHookDegrees is not (null or 0 or 90 or 135 or 180)) throw new ArgumentOutOfRangeException("Hook angles must be 0, 90, 135 or 180 degrees.");
        foreach (var tail in new[] { StartHookTailMm, FinishHookTailMm })
            if (tail is { } mm && (!double.IsFinite(mm) || mm <= 0)) throw new ArgumentOutOfRangeException("Hook tails must be positive and finite.");
        if (NominalCoverMm is < 0) throw new ArgumentOutOfRangeException(nameof(NominalCoverMm));
        if (!double.IsFinite(SectionClearGapMm) || SectionClearGapMm < 0) throw new ArgumentOutOfRangeException(nameof(SectionClearGapMm));
        StirrupShape?.Validate();
        Distribution?.StationsMm();
        BarDistribution?.StationsMm();
        SectionReference?.Validate();
        if (SectionBars is null) throw new ArgumentException("Section bars must not be null.");
        foreach (var bar in SectionBars) bar.Validate();
        if (StandardProfileId is { Length: > 128 }) throw new ArgumentException("Standard profile identifier is too long.");
    }

    /// <summary>Extends the bar at its start or finish with segments drawn outward from that end.</summary>
    public BarCurveDocument Continue(bool start, IReadOnlyList<BarPathSegment> segments) =>
        BarBodyOperations.Continue(this, start, segments);
}
