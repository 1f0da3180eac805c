using System;
using System.Collections.Generic;
using System.Linq;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>A section-cut marker drawn across a beam's elevation at the cut's station,
/// with the cut's name label centred just above it.</summary>
public sealed record BeamSectionCutLayout(SectionCalloutLayout Marker, Point2 LabelCentre)
{
    /// <summary>
    /// Builds the cut's marker and label in beam-elevation coordinates, with x as the station and y
    /// as height above the soffit.
    /// </summary>
    public static BeamSectionCutLayout Create(
        BeamCut cut, double beamHeightMm, SectionCalloutStyle style)
    {
        // A NaN or infinite station or height, or a zero or negative height, is rejected before
        // any geometry is built.
        if (!double.IsFinite(cut.StationMm) || !double.IsFinite(beamHeightMm) || beamHeightMm <= 0)
            throw new ArgumentException(DetailingText.BeamSectionGeometryMustBeFinite);
        // The style is validated before its sizes feed the offset below.
        style.Validate();

        // Keep the chain's head outside the cut plane: the name label then
        // reads at the cut station, so "which cut is this view cutting?" is
        // answered at the one place it can be misread — the view, not the
        // bubble its marker happens to pass.
        double off = 1.5 * Math.Max(style.ArrowSizeMm, style.TextHeightMm);
        // The chain runs vertically through the cut station from below the soffit to above the top
        // face, so it crosses the whole depth.
        var marker = SectionCalloutLayout.Create(
            new EquatableArray<Point2>(new[]
            {
                new Point2(cut.StationMm, -off),
                new Point2(cut.StationMm, beamHeightMm + off),
            }),
            new SectionCalloutOptions { Label = cut.Name },
            style);

        // The label sits 1.25 text heights above the marker's top end, e.g. with height 500,
        // offset 15 and text 4 it centres at y = 520.
        var label = new Point2(cut.StationMm, beamHeightMm + off + 1.25 * style.TextHeightMm);
        return new BeamSectionCutLayout(marker, label);
    }
}

/// <summary>One zone within which a continuous face's bars lie. Stacked bar layers of equal length
/// occupy the same zone with different <c>Face</c> keys — each layer has its own bond stress and
/// splice verdict, so the budget must count the bars at the <i>same</i> station by layer and must not
/// lap-charge one layer against another. For a single-layer beam <c>Face</c> is <c>bottom</c> or
/// <c>top</c>.</summary>
public sealed record BeamLapZone(string Face, double StartMm, double EndMm)
{
    /// <summary>The zone's identity: a fresh id per zone unless the caller stamps one. It takes part
    /// in equality, so two zones with the same geometry but different ids are distinct.</summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
}

/// <summary>
/// One beam's detailing criteria for cutting bars from stock and lapping them. <see cref="Zones"/> are
/// the continuous layers whose laps are budgeted. Nothing here is computed and no criterion is inferred.
/// </summary>
public sealed record BeamStockOptions
{
    /// <summary>
    /// Left null unless the caller supplies it; no default is set here.
    /// </summary>
    public RegulationBondDefaults AnchorageInputs { get; init; }
    public double? AnchorageStressMpa { get; init; }
    /// <summary>
    /// Stock bar length in millimetres from which parts are cut, 12 m unless set.
    /// </summary>
    public double StockLengthMm { get; init; } = 12000;
    public double AllowanceMm { get; init; }
    // Regulation defaults for the bond check.
    public double ConcreteFckMpa { get; init; } = 25;        // f_ck
    /// <summary>
    /// Design yield stress: 500 / 1.15 ≈ 434.8 MPa.
    /// </summary>
    public double BarStressMpa { get; init; } = 500 / 1.15;  // fy_d = f_yk / γ_s
    public double GammaC { get; init; } = 1.5;               // γ_c
    public double AlphaCt { get; init; } = 1;                // α_ct
    // Good (true) vs Poor/BelowFortyFiveDegrees (false) per face. Default Good+Stagger matches every prior test.
    public bool BottomGoodBond { get; init; } = true;
    public bool TopGoodBond { get; init; } = true;
    /// <summary>
    /// Defaults to staggered laps; together with good bond on both faces this is the default case.
    /// </summary>
    public bool Stagger { get; init; } = true;
    // Whether THIS Solve's lap verdict is PROPOSED; JsonIgnore'd so the serialized contract is unchanged.
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool ProposedLapZones { get; init; }
    // The authorized lap declaration's context hash, or null when no lap is answered. JsonIgnore matches
    // ProposedLapZones: this is a KEY into the revision's declaration map, not a property of THIS Solve.
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string ApprovedLapContext { get; init; }
    /// <summary>
    /// Empty unless set, in which case no lap budget applies to any layer.
    /// </summary>
    public IReadOnlyList<BeamLapZone> Zones { get; init; } = Array.Empty<BeamLapZone>();
}

/// <summary>
/// One stock part cut from a bar run: the source it belongs to, the run's assembly slot, the range of
/// lanes it occupies (<c>FirstLane</c> and <c>LaneCount</c>), and the batch it was cut in
/// (<c>-1</c> when unbatched).
/// </summary>
public sealed record BeamStockPart(
    BeamSource Source,
    string ParentSlot,
    int FirstLane,
    int LaneCount,
    int Batch = -1);

/// <summary>
/// One rendered lap between stock parts of a slot's batch: where it starts and ends, and the lap
/// length it is required to provide.
/// </summary>
public sealed record BeamLap(string ParentSlot, int Batch, double StartMm, double EndMm, double RequiredMm);
