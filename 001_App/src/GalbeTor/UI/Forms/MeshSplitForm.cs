using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core.Detailing;
using GalbeTor.Geometry;

namespace GalbeTor.UI.Forms;

/// <summary>
/// Splits a mesh area in two along the axis through the two picked points, with the overlap the
/// two parts share across it. OK runs the splitter, which checks the axis and the overlap.
/// </summary>
public sealed class MeshSplitForm : Form
{
    private readonly NumericUpDown overlap;

    public MeshSplitForm(MeshAreaDocument source, Point2 first, Point2 second)
    {
        TableLayoutPanel table = DialogLayout.Begin(this, "Split mesh area");
        overlap = DialogLayout.Row(table, "Overlap (mm)", DialogLayout.Number(Math.Max(source.Options.LapXmm, source.Options.LapYmm), 1, 0, 20_000));
        DialogLayout.Buttons(this, table, () => Result = MeshAreaSplitter.Split(source, first, second, (double)overlap.Value));
    }

    /// <summary>The two parts accepted with OK.</summary>
    public (MeshAreaDocument First, MeshAreaDocument Second)? Result { get; private set; }
}
