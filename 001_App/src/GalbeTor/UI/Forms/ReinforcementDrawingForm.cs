using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core.Detailing;
using GalbeTor.UI.Settings;

namespace GalbeTor.UI.Forms;

/// <summary>
/// Sets the labels of a bar's bending sketch: their text height, in the drawing's length unit,
/// and the unit the lengths are written in.
/// </summary>
public sealed class ReinforcementDrawingForm : Form
{
    private readonly BarBendingScheduleRow row;
    private readonly string lengthUnit;
    private readonly NumericUpDown textHeight;
    private readonly ComboBox dimensionUnit;

    public ReinforcementDrawingForm(BarBendingScheduleRow row, string lengthUnit)
    {
        this.row = row;
        this.lengthUnit = lengthUnit;
        TableLayoutPanel table = DialogLayout.Begin(this, $"Bending sketch of {row.Mark}  Ø{row.DiameterMm:0.#}  {row.Shape}");
        // It starts at the dimension text height of the settings, brought to model size.
        GalbeTorSettings settings = GalbeTorSettingsStore.Load();
        double modelMm = settings.DrawingPresentation.ModelSize(settings.Dimensions.TextHeightPaperMm);
        textHeight = DialogLayout.Row(table, $"Text height ({lengthUnit})", DialogLayout.Number(modelMm / DrawingUnits.Factor(lengthUnit), 3, 0.001, 100_000));
        dimensionUnit = DialogLayout.Row(table, "Dimension unit", DialogLayout.Choice([DrawingUnit.Millimetre, DrawingUnit.Centimetre, DrawingUnit.Metre], lengthUnit));
        DialogLayout.Buttons(this, table, Accept);
    }

    /// <summary>The label height accepted with OK, in the drawing's length unit.</summary>
    public double TextHeight { get; private set; }

    /// <summary>The unit the sketch's lengths are written in.</summary>
    public string DimensionUnit { get; private set; } = DrawingUnit.Millimetre;

    private void Accept()
    {
        double height = (double)textHeight.Value;
        string unit = (string)dimensionUnit.SelectedItem!;
        // The sketch's labels, laid out as the command lays them out, so what the Core refuses is
        // refused here.
        ReinforcementDrawingLayout.Labels(row, height * DrawingUnits.Factor(lengthUnit) * 2.5, unit);
        TextHeight = height;
        DimensionUnit = unit;
    }
}
