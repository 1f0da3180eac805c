using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core.Detailing;
using GalbeTor.Geometry;

namespace GalbeTor.UI.Forms;

/// <summary>
/// Chooses the bar to distribute and edits its plan along the axis from startMm to endMm. A bar
/// that already has a plan starts from it; the axis is always the one given.
/// </summary>
public sealed class StirrupDistributionForm : Form
{
    private readonly IReadOnlyList<BarDistributionChoice> choices;
    private readonly Point2 startMm;
    private readonly Point2 endMm;
    private readonly ComboBox bar;
    private readonly DistributionFields plan;

    public StirrupDistributionForm(IReadOnlyList<BarDistributionChoice> choices, Point2 startMm, Point2 endMm, string lengthUnit)
    {
        this.choices = choices;
        this.startMm = startMm;
        this.endMm = endMm;
        TableLayoutPanel table = DialogLayout.Begin(this, "Distribution");
        bar = DialogLayout.Row(table, "Bar", DialogLayout.Choice(
            choices.Select(c => $"{c.Mark}  Ø{c.DiameterMm:0.#}{(c.IsStirrup ? "  (stirrup)" : string.Empty)}"), null));
        plan = new DistributionFields(table, lengthUnit, true);
        DialogLayout.Buttons(this, table, Accept);
        bar.SelectedIndexChanged += (_, _) => plan.Show(PlanOf(Selected));
        plan.Show(PlanOf(Selected));
    }

    /// <summary>The Id of the bar accepted with OK.</summary>
    public string? SelectedBarId { get; private set; }

    /// <summary>The plan accepted with OK.</summary>
    public StirrupDistribution? AcceptedPlan { get; private set; }

    private BarDistributionChoice Selected => choices[bar.SelectedIndex];

    private StirrupDistribution PlanOf(BarDistributionChoice choice) =>
        (choice.Distribution ?? new StirrupDistribution { StartMm = startMm, EndMm = endMm }) with { StartMm = startMm, EndMm = endMm };

    private void Accept()
    {
        AcceptedPlan = plan.Apply(PlanOf(Selected));
        SelectedBarId = Selected.Id;
    }
}
