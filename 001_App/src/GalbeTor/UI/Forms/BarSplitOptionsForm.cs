using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;

namespace GalbeTor.UI.Forms;

/// <summary>
/// Sets the overlap of the two pieces a bar is split into, in millimetres; zero cuts the bar
/// exactly. It starts at the lap length the regulations give for the bar's diameter and grade.
/// </summary>
public sealed class BarSplitOptionsForm : Form
{
    private readonly NumericUpDown overlap;

    public BarSplitOptionsForm(BarCurveDocument original)
    {
        TableLayoutPanel table = DialogLayout.Begin(this, "Split bar " + original.Mark);
        double lapMm = RegulationAuthority.Lap(original.DiameterMm, original.SteelGrade).RequiredLengthMm;
        overlap = DialogLayout.Row(table, "Overlap (mm)", DialogLayout.Number(Math.Ceiling(lapMm), 0));
        DialogLayout.Buttons(this, table, () => OverlapMm = (double)overlap.Value);
    }

    /// <summary>The overlap accepted with OK, in millimetres.</summary>
    public double OverlapMm { get; private set; }
}
