using GalbeTor.Core.Persistence;

namespace GalbeTor.UI.Forms;

/// <summary>A bar offered in the trapezoidal distribution dialog, by its drawing handle as Key.</summary>
public sealed record TrapezoidalBarChoice(string Key, BarCurveDocument Document);
