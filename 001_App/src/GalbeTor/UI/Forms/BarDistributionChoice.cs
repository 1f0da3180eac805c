using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;

namespace GalbeTor.UI.Forms;

/// <summary>
/// A bar offered in the distribution dialog: its drawing handle as Id, what identifies it, its
/// current plan if any, and for a stirrup the height and cover a side is picked with.
/// </summary>
public sealed record BarDistributionChoice(
    string Id,
    string Mark,
    double DiameterMm,
    IReadOnlyList<BarPathSegment> Segments,
    StirrupDistribution? Distribution,
    bool IsStirrup,
    double HeightMm,
    double CoverMm,
    BarBendingScheduleRow ScheduleRow,
    double DrawingUnitMm);
