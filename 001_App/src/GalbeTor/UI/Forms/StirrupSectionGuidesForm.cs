using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;

namespace GalbeTor.UI.Forms;

/// <summary>
/// Sets the guide points inside a host stirrup: rows and points on each side, row spacing and
/// clearances. OK is taken only when the Core can place the points in the stirrup.
/// </summary>
public sealed class StirrupSectionGuidesForm : Form
{
    private readonly BarCurveDocument host;
    private readonly double diameterMm;
    private readonly StirrupSectionGuides current;
    private readonly (NumericUpDown Rows, NumericUpDown Points)[] sides;
    private readonly NumericUpDown rowSpacing;
    private readonly NumericUpDown extraClearance;
    private readonly NumericUpDown aggregate;
    private readonly NumericUpDown k1;
    private readonly NumericUpDown k2;

    public StirrupSectionGuidesForm(BarCurveDocument host, double diameterMm, string unitLabel, StirrupSectionGuides? settings)
    {
        this.host = host;
        this.diameterMm = diameterMm;
        current = settings ?? new StirrupSectionGuides();
        TableLayoutPanel table = DialogLayout.Begin(this, $"Guide points in stirrup {host.Mark} ({unitLabel})");
        sides = new[] { ("Top", current.Top), ("Bottom", current.Bottom), ("Left", current.Left), ("Right", current.Right) }
            .Select(side => (DialogLayout.Row(table, side.Item1 + " rows", DialogLayout.Number(side.Item2.Rows, 0, 0, 8)),
                DialogLayout.Row(table, side.Item1 + " points", DialogLayout.Number(side.Item2.Points, 0, 1, 40))))
            .ToArray();
        rowSpacing = DialogLayout.Row(table, "Row spacing (mm)", DialogLayout.Number(current.RowSpacingMm, 1));
        extraClearance = DialogLayout.Row(table, "Extra clearance (mm)", DialogLayout.Number(current.ExtraClearanceMm, 1));
        aggregate = DialogLayout.Row(table, "Maximum aggregate (mm)", DialogLayout.Number(current.MaximumAggregateMm, 1));
        k1 = DialogLayout.Row(table, "Spacing k1", DialogLayout.Number(current.SpacingK1, 2));
        k2 = DialogLayout.Row(table, "Spacing k2 (mm)", DialogLayout.Number(current.SpacingK2Mm, 1));
        DialogLayout.Buttons(this, table, Accept);
    }

    /// <summary>The guides accepted with OK.</summary>
    public StirrupSectionGuides? Result { get; private set; }

    private SectionGuideSide Side(int index) => new((int)sides[index].Rows.Value, (int)sides[index].Points.Value);

    private StirrupSectionGuides CreateGuides() => current with
    {
        Top = Side(0),
        Bottom = Side(1),
        Left = Side(2),
        Right = Side(3),
        RowSpacingMm = (double)rowSpacing.Value,
        ExtraClearanceMm = (double)extraClearance.Value,
        MaximumAggregateMm = (double)aggregate.Value,
        SpacingK1 = (double)k1.Value,
        SpacingK2Mm = (double)k2.Value,
    };

    private void Accept()
    {
        StirrupSectionGuides guides = CreateGuides();
        guides.Points(host, diameterMm);
        Result = guides;
    }
}
