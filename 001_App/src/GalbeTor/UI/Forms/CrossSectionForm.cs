/*
 * Collects the label, scale, cover and view options for a cross-section cut between two plan
 * points through a link bar and the bars given. Option members without a control keep their
 * incoming values. On OK the options are rebuilt and RebarCrossSection.Build runs on the stored
 * link, bars and points purely as a check. Result is set only when Build returns without throwing.
 */
using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.UI.Forms;

/// <summary>
/// Sets a cross-section through the bars cut: its label, detail scale, cover and view direction.
/// OK is taken only when the Core can build the section from them.
/// </summary>
public sealed class CrossSectionForm : Form
{
    private readonly BarCurveDocument link;
    private readonly BarCurveDocument[] bars;
    private readonly Point2 start;
    private readonly Point2 end;
    private readonly CrossSectionOptions options;
    private readonly TextBox label;
    private readonly NumericUpDown detailScale;
    private readonly NumericUpDown cover;
    private readonly CheckBox reverse;
    private readonly CheckBox confirmed;

    public CrossSectionForm(BarCurveDocument link, BarCurveDocument[] bars, Point2 start, Point2 end, CrossSectionOptions options)
    {
        this.link = link;
        this.bars = bars;
        this.start = start;
        this.end = end;
        this.options = options;
        // The title counts the bars passed in; for example, a four-element array shows "(4 bars)".
        TableLayoutPanel table = DialogLayout.Begin(this, $"Cross-section through {link.Mark} ({bars.Length} bars)");
        label = DialogLayout.Row(table, "Label", new TextBox { Text = options.Label });
        // This box takes whole numbers from 1 to 1000, the n of 1:n, and the value is cast to int
        // on OK.
        detailScale = DialogLayout.Row(table, "Detail scale 1:", DialogLayout.Number(options.DetailScale, 0, 1, 1000));
        cover = DialogLayout.Row(table, "Cover (mm)", DialogLayout.Number(options.CoverMm, 1, 0, 500));
        reverse = DialogLayout.Wide(table, new CheckBox { Text = "Reverse the view", AutoSize = true, Checked = options.ReverseView });
        confirmed = DialogLayout.Wide(table, new CheckBox { Text = "This stirrup stands for the section", AutoSize = true, Checked = options.RepresentativeLinkConfirmed });
        DialogLayout.Buttons(this, table, Accept);
    }

    /// <summary>The options accepted with OK.</summary>
    public CrossSectionOptions? Result { get; private set; }

    private CrossSectionOptions CreateOptions() => options with
    {
        Label = label.Text,
        DetailScale = (int)detailScale.Value,
        CoverMm = (double)cover.Value,
        ReverseView = reverse.Checked,
        RepresentativeLinkConfirmed = confirmed.Checked,
    };

    private void Accept()
    {
        CrossSectionOptions result = CreateOptions();
        // The section Build returns is discarded, and only its success matters. An argument or
        // invalid-operation exception it raises is shown by DialogLayout, and Result stays unset.
        RebarCrossSection.Build(link, bars, start, end, result);
        Result = result;
    }
}
