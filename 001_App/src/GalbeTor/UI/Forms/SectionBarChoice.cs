using GalbeTor.Core.Detailing;

namespace GalbeTor.UI.Forms;

/// <summary>A bar offered in the section dialogs: its key (the source polyline's handle), its section projection and its schedule row.</summary>
public sealed record SectionBarChoice(string Key, BarSectionProjection Projection, BarBendingScheduleRow Schedule)
{
    /// <summary>The text the dialogs list the bar under.</summary>
    internal string Caption => $"{Projection.Mark}  Ø{Projection.DiameterMm:0.#}  {Schedule.ElementGroup}  ({Key})";
}
