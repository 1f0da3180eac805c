/*
 * Edits a spiral bar in one dialog and returns a copy of the initial record on OK. The spiral and
 * main bar diameters stay in millimetres. Column diameter, cover, height and pitch are shown in
 * the drawing's length unit: they are divided by the unit factor when shown and multiplied by it
 * when read back. CreateSpiral builds the copy and calls Runs for its checks before Result is set.
 */
using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core.Detailing;

namespace GalbeTor.UI.Forms;

/// <summary>
/// Edits a spiral for a circular column: mark, bar, column, pitch, ends and element. Bar diameters
/// are in millimetres and the column's lengths in the drawing's length unit. OK runs the spiral's
/// own checks through Runs.
/// </summary>
public sealed class SpiralBarForm : Form
{
    private readonly SpiralBar initial;
    private readonly double factor;
    private readonly TextBox mark;
    private readonly ComboBox grade;
    private readonly NumericUpDown quantity;
    private readonly NumericUpDown diameter;
    private readonly NumericUpDown columnDiameter;
    private readonly NumericUpDown cover;
    private readonly NumericUpDown height;
    private readonly NumericUpDown pitch;
    private readonly NumericUpDown longitudinalMin;
    private readonly NumericUpDown longitudinalMax;
    private readonly ComboBox startHook;
    private readonly ComboBox endHook;
    private readonly CheckBox denseEnds;
    private readonly CheckBox clockwise;
    private readonly ElementPicker element;

    public SpiralBarForm(SpiralBar initial, string lengthUnit)
    {
        this.initial = initial;
        // Read once and used both to show and to read back the four column lengths. With a factor
        // of 10, a 450 mm column diameter shows as 45, and an entry of 50 is stored as 500 mm.
        factor = DrawingUnits.Factor(lengthUnit);
        TableLayoutPanel table = DialogLayout.Begin(this, "Spiral " + initial.Mark);
        mark = DialogLayout.Row(table, "Mark", new TextBox { Text = initial.Mark });
        grade = DialogLayout.Row(table, "Steel grade", DialogLayout.Grades(initial.SteelGrade));
        quantity = DialogLayout.Row(table, "Quantity", DialogLayout.Number(initial.Quantity, 0, 0, 100_000));
        diameter = DialogLayout.Row(table, "Diameter (mm)", DialogLayout.Number(initial.DiameterMm, 1, 0, 100));
        // Shown with three decimals after the conversion.
        columnDiameter = DialogLayout.Row(table, $"Column diameter ({lengthUnit})", DialogLayout.Number(initial.ColumnDiameterMm / factor, 3));
        cover = DialogLayout.Row(table, $"Cover ({lengthUnit})", DialogLayout.Number(initial.CoverMm / factor, 3));
        height = DialogLayout.Row(table, $"Height ({lengthUnit})", DialogLayout.Number(initial.HeightMm / factor, 3));
        pitch = DialogLayout.Row(table, $"Maximum pitch ({lengthUnit})", DialogLayout.Number(initial.MaximumPitchMm / factor, 3));
        longitudinalMin = DialogLayout.Row(table, "Thinnest main bar (mm)", DialogLayout.Number(initial.LongitudinalMinMm, 1, 0, 100));
        longitudinalMax = DialogLayout.Row(table, "Thickest main bar (mm)", DialogLayout.Number(initial.LongitudinalMaxMm, 1, 0, 100));
        // Hooks are limited to 0, 90, 135 or 180 degrees, held as boxed ints and cast back in
        // CreateSpiral.
        startHook = DialogLayout.Row(table, "Start hook (°)", DialogLayout.Choice([0, 90, 135, 180], initial.StartHook));
        endHook = DialogLayout.Row(table, "End hook (°)", DialogLayout.Choice([0, 90, 135, 180], initial.EndHook));
        denseEnds = DialogLayout.Wide(table, new CheckBox { Text = "Denser pitch at the ends", AutoSize = true, Checked = initial.DenseEnds });
        clockwise = DialogLayout.Wide(table, new CheckBox { Text = "Clockwise", AutoSize = true, Checked = initial.Clockwise });
        element = new ElementPicker(table, initial.ElementId);
        // Result is assigned only when CreateSpiral returns. An exception from the spiral's checks
        // leaves it unchanged.
        DialogLayout.Buttons(this, table, () => Result = CreateSpiral());
    }

    /// <summary>The spiral accepted with OK.</summary>
    public SpiralBar? Result { get; private set; }

    public void ConfigureElements(ElementCatalogue catalogue, Func<ElementCatalogue> pickCatalogue) =>
        element.Configure(catalogue, pickCatalogue);

    private SpiralBar CreateSpiral()
    {
        // The grade is read from the box's text rather than its selected item, and is trimmed like
        // the mark.
        SpiralBar spiral = initial with
        {
            Mark = mark.Text.Trim(),
            SteelGrade = grade.Text.Trim(),
            Quantity = (int)quantity.Value,
            DiameterMm = (double)diameter.Value,
            ColumnDiameterMm = (double)columnDiameter.Value * factor,
            CoverMm = (double)cover.Value * factor,
            HeightMm = (double)height.Value * factor,
            MaximumPitchMm = (double)pitch.Value * factor,
            LongitudinalMinMm = (double)longitudinalMin.Value,
            LongitudinalMaxMm = (double)longitudinalMax.Value,
            StartHook = (int)startHook.SelectedItem!,
            EndHook = (int)endHook.SelectedItem!,
            DenseEnds = denseEnds.Checked,
            Clockwise = clockwise.Checked,
            ElementId = element.Selected?.Id,
            ElementName = element.Selected?.Name ?? initial.ElementName,
        };
        // Runs is called only for the checks it performs, and its result is discarded.
        _ = spiral.Runs();
        return spiral;
    }
}
