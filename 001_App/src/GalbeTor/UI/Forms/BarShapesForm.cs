/*
 * Builds one standard-shape bar. Choosing a library recipe fills the four dimension boxes and the
 * angle, and leaves editable only as many boxes as the recipe's kind uses. On OK every box is
 * copied back onto the recipe, and BarShapeLibrary.Create builds the bar with the diameter, the
 * trimmed mark and grade, the quantity, the rotation and the mirroring. The element picker then
 * applies its choice to that bar. If building throws an argument or invalid-operation exception,
 * DialogLayout shows it, the dialog stays open and AcceptedDocument keeps its previous value.
 */
using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;

namespace GalbeTor.UI.Forms;

/// <summary>
/// Picks one of the library's standard shapes, sets its dimensions and the bar, and builds the bar
/// through BarShapeLibrary.Create, which checks the shape against the detailing rules.
/// </summary>
public sealed class BarShapesForm : Form
{
    private readonly ComboBox recipe;
    private readonly TextBox mark;
    private readonly NumericUpDown diameter;
    private readonly ComboBox grade;
    private readonly NumericUpDown quantity;
    /// <summary>
    /// These are boxes A to D in order; ShowRecipe and CreateBar match them to the recipe's A, B, C
    /// and D by position.
    /// </summary>
    private readonly NumericUpDown[] dimensions;
    private readonly NumericUpDown angle;
    private readonly NumericUpDown rotation;
    private readonly CheckBox mirrored;
    private readonly ElementPicker element;

    public BarShapesForm(string mark)
    {
        TableLayoutPanel table = DialogLayout.Begin(this, "Standard bar shapes");
        recipe = DialogLayout.Row(table, "Shape", DialogLayout.Choice(BarShapeLibrary.Defaults.Select(r => r.Name), null));
        this.mark = DialogLayout.Row(table, "Mark", new TextBox { Text = mark });
        diameter = DialogLayout.Row(table, "Diameter (mm)", DialogLayout.Number(12, 1, 0, 100));
        grade = DialogLayout.Row(table, "Steel grade", DialogLayout.Grades(BarShapeLibrary.DefaultBendType));
        quantity = DialogLayout.Row(table, "Quantity", DialogLayout.Number(1, 0, 0, 100_000));
        dimensions = new[] { "A", "B", "C", "D" }.Select(name => DialogLayout.Row(table, name + " (mm)", DialogLayout.Number(0, 1, 0, 100_000))).ToArray();
        angle = DialogLayout.Row(table, "Angle (°)", DialogLayout.Number(45, 1, 0, 360));
        rotation = DialogLayout.Row(table, "Rotation (°)", DialogLayout.Number(0, 1, -360, 360));
        mirrored = DialogLayout.Wide(table, new CheckBox { Text = "Mirrored", AutoSize = true });
        element = new ElementPicker(table, null);
        DialogLayout.Buttons(this, table, () => AcceptedDocument = CreateBar());
        // ShowRecipe runs once below for the recipe that Choice selects at start, which is index 0
        // since none is passed, and again after each later pick.
        recipe.SelectedIndexChanged += (_, _) => ShowRecipe();
        ShowRecipe();
    }

    /// <summary>The bar accepted with OK, drawn from the origin.</summary>
    public BarCurveDocument AcceptedDocument { get; private set; }

    public void ConfigureElements(ElementCatalogue catalogue, Func<ElementCatalogue> pickCatalogue) =>
        element.Configure(catalogue, pickCatalogue);

    /// <summary>
    /// The combo was filled from Defaults in the same order and takes no typed text, so its index
    /// maps straight onto the list.
    /// </summary>
    private BarShapeRecipe Selected => BarShapeLibrary.Defaults[recipe.SelectedIndex];

    /// <summary>Shows the chosen shape's dimensions; only those its kind uses can be edited.</summary>
    private void ShowRecipe()
    {
        BarShapeRecipe shape = Selected;
        double[] values = [shape.A, shape.B, shape.C, shape.D];
        // For example, a kind with two dimension names keeps A and B editable and disables C and
        // D.
        int used = BarShapeLibrary.Dimensions(shape.Kind).Count;
        for (int i = 0; i < dimensions.Length; i++)
        {
            dimensions[i].Value = (decimal)values[i];
            dimensions[i].Enabled = i < used;
        }
        angle.Value = (decimal)shape.AngleDegrees;
    }

    private BarCurveDocument CreateBar()
    {
        // Disabled boxes still hold the recipe's own values, so those values pass back unchanged.
        BarShapeRecipe shape = Selected with
        {
            A = (double)dimensions[0].Value,
            B = (double)dimensions[1].Value,
            C = (double)dimensions[2].Value,
            D = (double)dimensions[3].Value,
            AngleDegrees = (double)angle.Value,
        };
        // The grade may be any typed text, because the Grades box is an editable drop-down.
        BarCurveDocument bar = BarShapeLibrary.Create(shape, (double)diameter.Value, mark.Text.Trim(), grade.Text.Trim(),
            (int)quantity.Value, (double)rotation.Value, mirrored.Checked);
        return element.Apply(bar);
    }
}
