/*
 * Records describing a stair reinforcement plan (geometry, view options and an array of bar
 * families) and the bars generated for one family. The plan derives its run, height and total
 * length from the step count and dimensions, and Defaults seeds its eight families.
 */
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

public sealed record StairBarFamily
{
    public string Slot { get; init; } = "Top";
    /// <summary>
    /// Each new instance gets a fresh 32-hex-digit id from the Guid "N" format unless an
    /// initializer sets one.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Mark { get; init; } = "1";
    public bool Enabled { get; init; } = true;
    public double DiameterMm { get; init; } = 12;
    public double SpacingMm { get; init; } = 150;
    public double FlightExtensionMm { get; init; } = 900;
    public bool Continuous { get; init; } = true;
}

public sealed record StairReinforcementPlan
{
    public int Version { get; init; } = 1;
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Name { get; init; } = "Stair reinforcement";
    /// <summary>
    /// ElementId has no default, so it stays null unless set.
    /// </summary>
    public string ElementId { get; init; }
    public string SteelGrade { get; init; } = "B500B";
    public int Steps { get; init; } = 12;
    public double RiseMm { get; init; } = 175;
    public double GoingMm { get; init; } = 280;
    public double WidthMm { get; init; } = 1200;
    public double WaistMm { get; init; } = 180;
    public double LowerLandingMm { get; init; } = 1200;
    public double UpperLandingMm { get; init; } = 1200;
    public double LowerThicknessMm { get; init; } = 180;
    public double UpperThicknessMm { get; init; } = 180;
    public double CoverMm { get; init; } = 30;
    public bool Reverse { get; init; }
    public bool PlanView { get; init; } = true;
    public bool ShowMarks { get; init; } = true;
    public bool ShowDimensions { get; init; } = true;
    public double ViewGapMm { get; init; } = 900;
    public StairBarFamily[] Families { get; init; } = Defaults();
    /// <summary>
    /// There is one fewer going than risers. With the defaults, the run is 11 × 280 = 3080 mm, the
    /// height is 12 × 175 = 2100 mm, and the total is 1200 + 3080 + 1200 = 5480 mm.
    /// </summary>
    public double RunMm => (Steps - 1) * GoingMm;
    public double HeightMm => Steps * RiseMm;
    public double TotalMm => LowerLandingMm + RunMm + UpperLandingMm;

    /// <summary>
    /// Marks are numbered 1 to 8 by position. The first six slots get 12 mm bars at 150 mm and the
    /// last two get 8 mm bars at 200 mm. Only Top, Cross top, Cross bottom and Distribution start
    /// enabled.
    /// </summary>
    public static StairBarFamily[] Defaults() => new[] { "Top", "Bottom", "Cross top", "Cross bottom", "Landing top", "Landing bottom", "Distribution", "Cheek" }
        .Select((slot, i) => new StairBarFamily
        {
            Slot = slot, Mark = (i + 1).ToString(), DiameterMm = i < 6 ? 12 : 8, SpacingMm = i < 6 ? 150 : 200,
            Enabled = i is 0 or 2 or 3 or 6,
        }).ToArray();
}

public sealed record StairGeneratedBar(
    StairBarFamily Family,
    BarCurveDocument Source,
    IReadOnlyList<Point2[]> PlanLines,
    double ActualSpacingMm,
    double AreaMm2PerM);
