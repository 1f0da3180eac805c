/*
 * Shows a section callout's options and style as rows of one dialog, with a read-only summary of
 * the cut line's point count and length, and on OK copies the edited values back into new records.
 * The constructor fills each control from the given options and style. CreateOptions and
 * CreateStyle then copy those same records with the control values, so members that have no
 * control, such as the title, pass through unchanged. Accept builds both copies, validates them,
 * and only then publishes them through ResultOptions and ResultStyle.
 */
using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core.Detailing;
using GalbeTor.Geometry;

namespace GalbeTor.UI.Forms;

/// <summary>
/// Edits a section callout: its label, scale and which ends show and turn, and its style: text
/// and arrow sizes, linetype, dashes and colours. OK is taken only when both validate.
/// </summary>
public sealed class SectionCalloutForm : Form
{
    /// <summary>
    /// The records passed in are kept as the bases that CreateOptions and CreateStyle copy with
    /// `with`, so the dialog's results are new records built from them.
    /// </summary>
    private readonly SectionCalloutOptions options;
    private readonly SectionCalloutStyle style;
    private readonly TextBox label;
    private readonly NumericUpDown scale;
    private readonly CheckBox showStart;
    private readonly CheckBox showEnd;
    private readonly CheckBox reverseStart;
    private readonly CheckBox reverseEnd;
    private readonly CheckBox alignEndText;
    private readonly NumericUpDown textHeight;
    private readonly NumericUpDown arrowSize;
    private readonly ComboBox linetype;
    private readonly NumericUpDown linetypeScale;
    private readonly ComboBox sequence;
    private readonly NumericUpDown dash;
    private readonly NumericUpDown gap;
    private readonly TextBox lineColor;
    private readonly TextBox textColor;
    private readonly TextBox arrowColor;

    public SectionCalloutForm(SectionCalloutOptions options, SectionCalloutStyle style, string lengthUnit, Point2[] points, IReadOnlyDictionary<string, double[]> linetypes)
    {
        this.options = options;
        this.style = style;
        TableLayoutPanel table = DialogLayout.Begin(this, "Section callout " + options.Title);
        // Sums the distances between consecutive points (Zip pairs each point with the next) and
        // divides by the unit factor. For example, points (0,0), (3000,0), (3000,4000) sum to 3000
        // + 4000 = 7000, which shows as 7 with a factor of 1000. One point or none gives 0.
        double length = points.Zip(points.Skip(1), (a, b) => a.DistanceTo(b)).Sum() / DrawingUnits.Factor(lengthUnit);
        DialogLayout.Row(table, "Cut line", new System.Windows.Forms.Label { AutoSize = true, Text = $"{points.Length} points, {length:0.##} {lengthUnit}" });
        label = DialogLayout.Row(table, "Label", new TextBox { Text = options.Label });
        // Whole numbers only (0 decimals), between 1 and 10000, so the int cast in CreateOptions
        // loses nothing.
        scale = DialogLayout.Row(table, "Scale 1:", DialogLayout.Number(options.ScaleDenominator, 0, 1, 10000));
        showStart = DialogLayout.Wide(table, new CheckBox { Text = "Show the start", AutoSize = true, Checked = options.ShowStart });
        showEnd = DialogLayout.Wide(table, new CheckBox { Text = "Show the end", AutoSize = true, Checked = options.ShowEnd });
        reverseStart = DialogLayout.Wide(table, new CheckBox { Text = "Reverse the start arrow", AutoSize = true, Checked = options.ReverseStart });
        reverseEnd = DialogLayout.Wide(table, new CheckBox { Text = "Reverse the end arrow", AutoSize = true, Checked = options.ReverseEnd });
        alignEndText = DialogLayout.Wide(table, new CheckBox { Text = "Align the end text", AutoSize = true, Checked = options.AlignEndText });
        // The style's sizes are in millimetres and are shown with one decimal.
        textHeight = DialogLayout.Row(table, "Text height (mm)", DialogLayout.Number(style.TextHeightMm, 1));
        arrowSize = DialogLayout.Row(table, "Arrow size (mm)", DialogLayout.Number(style.ArrowSizeMm, 1));
        // The list starts with the built-in dashed linetype, then the style's current linetype,
        // then the names of the given linetypes. Distinct drops repeats, so a current name that is
        // also built in or in the dictionary appears once, and the current name is always in the
        // list to be preselected.
        linetype = DialogLayout.Row(table, "Linetype", DialogLayout.Choice(new[] { SectionCalloutStyle.BuiltInDashed, style.LinetypeName }.Concat(linetypes.Keys).Distinct(), style.LinetypeName));
        linetypeScale = DialogLayout.Row(table, "Linetype scale", DialogLayout.Number(style.LinetypeScale, 3, 0, 1000));
        sequence = DialogLayout.Row(table, "Label sequence", DialogLayout.Choice(["AZ", "ZA"], style.LabelSequence));
        dash = DialogLayout.Row(table, "Dash (mm)", DialogLayout.Number(style.DashMm, 1));
        gap = DialogLayout.Row(table, "Gap (mm)", DialogLayout.Number(style.GapMm, 1));
        lineColor = DialogLayout.Row(table, "Line colour", new TextBox { Text = style.LineColor });
        textColor = DialogLayout.Row(table, "Text colour", new TextBox { Text = style.TextColor });
        arrowColor = DialogLayout.Row(table, "Arrow colour", new TextBox { Text = style.ArrowColor });
        DialogLayout.Buttons(this, table, Accept);
    }

    /// <summary>The callout options accepted with OK.</summary>
    public SectionCalloutOptions ResultOptions { get; private set; }

    /// <summary>The callout style accepted with OK.</summary>
    public SectionCalloutStyle ResultStyle { get; private set; }

    /// <summary>
    /// Copies the incoming options and replaces only the members that have a control.
    /// </summary>
    private SectionCalloutOptions CreateOptions() => options with
    {
        Label = label.Text,
        ScaleDenominator = (int)scale.Value,
        ShowStart = showStart.Checked,
        ShowEnd = showEnd.Checked,
        ReverseStart = reverseStart.Checked,
        ReverseEnd = reverseEnd.Checked,
        AlignEndText = alignEndText.Checked,
    };

    /// <summary>
    /// SelectedItem is cast directly, so both combo boxes are expected to hold a selection when OK
    /// is pressed. The linetype name is whichever list entry was chosen.
    /// </summary>
    private SectionCalloutStyle CreateStyle() => style with
    {
        TextHeightMm = (double)textHeight.Value,
        ArrowSizeMm = (double)arrowSize.Value,
        LinetypeName = (string)linetype.SelectedItem!,
        LinetypeScale = (double)linetypeScale.Value,
        LabelSequence = (string)sequence.SelectedItem!,
        DashMm = (double)dash.Value,
        GapMm = (double)gap.Value,
        LineColor = lineColor.Text,
        TextColor = textColor.Text,
        ArrowColor = arrowColor.Text,
    };

    /// <summary>
    /// Both records are built before either is validated, and the Result properties are set only
    /// after both Validate calls return. If either call throws, ResultOptions and ResultStyle keep
    /// their earlier values.
    /// </summary>
    private void Accept()
    {
        SectionCalloutOptions resultOptions = CreateOptions();
        SectionCalloutStyle resultStyle = CreateStyle();
        resultOptions.Validate();
        resultStyle.Validate();
        ResultOptions = resultOptions;
        ResultStyle = resultStyle;
    }
}
