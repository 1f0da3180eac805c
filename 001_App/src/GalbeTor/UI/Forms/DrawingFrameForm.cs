/*
 * Edits a copy of drawing frame options. Each box starts from the given frame, and OK rebuilds the
 * frame with a with-expression and runs its Validate before Result is set. A failure raised as an
 * argument or invalid-operation exception is shown by DialogLayout and keeps the dialog open.
 * unitRate and unitLabel only feed the read-only unit row, and paperLayout only disables the two
 * model-scale controls.
 */
using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core.Detailing;

namespace GalbeTor.UI.Forms;

/// <summary>
/// Sets a drawing frame: paper format and orientation, margins, the model scale and fold marks.
/// All sizes are in millimetres of paper. OK is taken only when the frame validates.
/// </summary>
public sealed class DrawingFrameForm : Form
{
    private readonly DrawingFrameOptions frame;
    private readonly ComboBox format;
    private readonly ComboBox orientation;
    private readonly NumericUpDown customWidth;
    private readonly NumericUpDown customHeight;
    private readonly NumericUpDown left;
    private readonly NumericUpDown right;
    private readonly NumericUpDown top;
    private readonly NumericUpDown bottom;
    private readonly CheckBox useModelScale;
    private readonly NumericUpDown modelScale;
    private readonly CheckBox foldMarks;
    private readonly NumericUpDown foldWidth;
    private readonly NumericUpDown foldHeight;

    public DrawingFrameForm(DrawingFrameOptions frame, bool paperLayout, string lengthUnit, double unitRate, string unitLabel)
    {
        this.frame = frame;
        TableLayoutPanel table = DialogLayout.Begin(this, "Drawing frame");
        // The 0.### format drops trailing zeros, so a rate of 0.5 shows "(0.5 mm)" and a rate of 1
        // shows "(1 mm)".
        DialogLayout.Row(table, "Drawing unit", new System.Windows.Forms.Label { AutoSize = true, Text = $"{unitLabel} ({unitRate:0.###} mm)" });
        // A stored format not in the list opens as A0, the first item, because Choice falls back
        // to index 0. The orientation likewise falls back to Landscape.
        format = DialogLayout.Row(table, "Format", DialogLayout.Choice(["A0", "A1", "A2", "A3", "A4", "Custom"], frame.Format));
        orientation = DialogLayout.Row(table, "Orientation", DialogLayout.Choice(["Landscape", "Portrait"], frame.Orientation));
        // The custom width and height stay editable and are saved whatever format is chosen.
        customWidth = DialogLayout.Row(table, "Custom width (mm)", DialogLayout.Number(frame.CustomWidthMm, 1));
        customHeight = DialogLayout.Row(table, "Custom height (mm)", DialogLayout.Number(frame.CustomHeightMm, 1));
        left = DialogLayout.Row(table, "Left margin (mm)", DialogLayout.Number(frame.LeftMm, 1));
        right = DialogLayout.Row(table, "Right margin (mm)", DialogLayout.Number(frame.RightMm, 1));
        top = DialogLayout.Row(table, "Top margin (mm)", DialogLayout.Number(frame.TopMm, 1));
        bottom = DialogLayout.Row(table, "Bottom margin (mm)", DialogLayout.Number(frame.BottomMm, 1));
        // A frame in a paper layout is drawn 1:1, so the model scale applies in model space only.
        useModelScale = DialogLayout.Wide(table, new CheckBox { Text = "Scale to the model", AutoSize = true, Checked = frame.UseModelScale, Enabled = !paperLayout });
        // The model scale takes whole numbers from 1 to 10000. A stored scale of 0 opens as 1
        // because Number clamps it.
        modelScale = DialogLayout.Row(table, "Model scale 1:", DialogLayout.Number(frame.ModelScale, 0, 1, 10000));
        // When disabled, this box and the check box above still hand their opening values back
        // through CreateFrame.
        modelScale.Enabled = !paperLayout;
        foldMarks = DialogLayout.Wide(table, new CheckBox { Text = "Fold marks", AutoSize = true, Checked = frame.FoldMarks });
        // The fold sizes use Number's default range of 0 to 10 000 000 mm, with one decimal.
        foldWidth = DialogLayout.Row(table, "Fold width (mm)", DialogLayout.Number(frame.FoldWidthMm, 1));
        foldHeight = DialogLayout.Row(table, "Fold height (mm)", DialogLayout.Number(frame.FoldHeightMm, 1));
        DialogLayout.Buttons(this, table, Accept);
    }

    /// <summary>The frame accepted with OK.</summary>
    public DrawingFrameOptions Result { get; private set; }

    private DrawingFrameOptions CreateFrame() => frame with
    {
        Format = (string)format.SelectedItem!,
        Orientation = (string)orientation.SelectedItem!,
        CustomWidthMm = (double)customWidth.Value,
        CustomHeightMm = (double)customHeight.Value,
        LeftMm = (double)left.Value,
        RightMm = (double)right.Value,
        TopMm = (double)top.Value,
        BottomMm = (double)bottom.Value,
        UseModelScale = useModelScale.Checked,
        ModelScale = (double)modelScale.Value,
        FoldMarks = foldMarks.Checked,
        FoldWidthMm = (double)foldWidth.Value,
        FoldHeightMm = (double)foldHeight.Value,
    };

    /// <summary>
    /// Result is assigned only after Validate returns, so a rejected frame never reaches it.
    /// </summary>
    private void Accept()
    {
        DrawingFrameOptions result = CreateFrame();
        result.Validate();
        Result = result;
    }
}
