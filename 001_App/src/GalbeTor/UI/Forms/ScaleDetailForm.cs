/*
 * Shows the sheet scale and lets the user choose a detail scale, with a preview panel that paints
 * the given outlines. On OK the plan is copied with the chosen scale and validated. Result is set
 * only after that validation.
 */
using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core.Detailing;
using GalbeTor.Geometry;

namespace GalbeTor.UI.Forms;

/// <summary>
/// Chooses the detail scale the selected objects are drawn at, against the sheet scale of the
/// drawing, with an outline view of what is scaled.
/// </summary>
public sealed class ScaleDetailForm : Form
{
    private readonly DetailScalePlan plan;
    private readonly List<IReadOnlyList<Point2>> outlines;
    private readonly ComboBox detailScale;

    public ScaleDetailForm(DetailScalePlan plan, List<IReadOnlyList<Point2>> outlines, int selectedCount, bool hasExisting)
    {
        this.plan = plan;
        this.outlines = outlines;
        TableLayoutPanel table = DialogLayout.Begin(this, "Detail scale");
        DialogLayout.Row(table, "Selection", new System.Windows.Forms.Label
        {
            AutoSize = true,
            Text = selectedCount + " objects" + (hasExisting ? ", some already scaled" : ""),
        });
        DialogLayout.Row(table, "Sheet scale", new System.Windows.Forms.Label { AutoSize = true, Text = "1:" + plan.SheetScale });
        detailScale = DialogLayout.Row(table, "Detail scale 1:", DialogLayout.Choice(DetailScalePlan.Choices.Cast<object>(), plan.DetailScale));
        var view = DialogLayout.Wide(table, new Panel { Size = new Size(300, 200), BorderStyle = BorderStyle.FixedSingle });
        view.Paint += (_, e) => DrawOutlines(e.Graphics, view.ClientSize);
        DialogLayout.Buttons(this, table, Accept);
    }

    /// <summary>The plan accepted with OK.</summary>
    public DetailScalePlan Result { get; private set; }

    /// <summary>Draws the outlines fitted into the view, Y pointing up.</summary>
    private void DrawOutlines(Graphics graphics, Size size)
    {
        Point2[] all = outlines.SelectMany(o => o).ToArray();
        if (all.Length == 0) return;
        double minX = all.Min(p => p.X), minY = all.Min(p => p.Y);
        // The outlines are scaled by one factor for both axes, leaving a 5-pixel margin on each
        // side. For example, a client area of 290 by 190 and a span of 100 by 40 gives
        // min(280/100, 180/40) = 2.8. The 1e-9 floor keeps a zero span from dividing by zero.
        double fit = Math.Min((size.Width - 10) / Math.Max(1e-9, all.Max(p => p.X) - minX), (size.Height - 10) / Math.Max(1e-9, all.Max(p => p.Y) - minY));
        // DrawLines needs at least two points, so one-point outlines are skipped, although they
        // still count toward the fit.
        foreach (IReadOnlyList<Point2> outline in outlines.Where(o => o.Count > 1))
            graphics.DrawLines(Pens.Black, outline.Select(p => new PointF((float)(5 + (p.X - minX) * fit), (float)(size.Height - 5 - (p.Y - minY) * fit))).ToArray());
    }

    private void Accept()
    {
        DetailScalePlan result = plan with { DetailScale = (int)detailScale.SelectedItem! };
        // Result is assigned only after Validate returns, so a plan that fails validation never
        // becomes Result.
        result.Validate();
        Result = result;
    }
}
