/*
 * Edits a copy of a constructive rebar run. Each control starts from the given options, and OK
 * rebuilds them with a with-expression, so members without a control carry over unchanged. The new
 * run goes through its own Validate before Result is set. If that throws an argument or
 * invalid-operation exception, DialogLayout shows the message and the dialog stays open with
 * Result still null. The unit text appears only in the title, and every length box is labelled and
 * stored in millimetres.
 */
using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core.Detailing;
using GalbeTor.Domain.Reports;

namespace GalbeTor.UI.Forms;

/// <summary>
/// Edits a constructive rebar run: steel and diameter, bar length, the range it covers, spacing
/// or count, faces, waste, comment and element. Lengths are in millimetres.
/// </summary>
public sealed class ConstructiveRebarForm : Form
{
    /// <summary>
    /// This is the run the dialog opened with, and CreateRebar uses it as the base for the result.
    /// </summary>
    private readonly ConstructiveRebar options;
    private readonly ComboBox grade;
    private readonly NumericUpDown diameter;
    private readonly NumericUpDown barLength;
    private readonly NumericUpDown range;
    private readonly CheckBox byCount;
    private readonly NumericUpDown maximumSpacing;
    private readonly NumericUpDown count;
    private readonly CheckBox bothFaces;
    private readonly CheckBox includeInMaterials;
    private readonly NumericUpDown waste;
    private readonly TextBox comment;
    private readonly ElementPicker element;

    public ConstructiveRebarForm(ConstructiveRebar options, string unitText)
    {
        this.options = options;
        TableLayoutPanel table = DialogLayout.Begin(this, $"Constructive rebar ({unitText})");
        // Only the three listed grades can be chosen. A stored grade outside them opens as
        // RebarSteelGrades.CA25, because Choice picks index 0 when the value is not in the list.
        grade = DialogLayout.Row(table, "Steel", DialogLayout.Choice([RebarSteelGrades.CA25, RebarSteelGrades.CA50, RebarSteelGrades.CA60], options.SteelGrade));
        diameter = DialogLayout.Row(table, "Diameter (mm)", DialogLayout.Number(options.DiameterMm, 1, 0, 100));
        // No maximum is passed, so this box takes Number's default range of 0 to 10 000 000 mm,
        // and a larger stored length opens clamped.
        barLength = DialogLayout.Row(table, "Bar length (mm)", DialogLayout.Number(options.BarLengthMm, 1));
        range = DialogLayout.Row(table, "Range (mm)", DialogLayout.Number(options.RangeMm, 1, 0, 100_000_000));
        // This check box does not disable the spacing or count boxes, and both values are saved
        // whichever way it is set.
        byCount = DialogLayout.Wide(table, new CheckBox { Text = "By count", AutoSize = true, Checked = options.ByCount });
        maximumSpacing = DialogLayout.Row(table, "Maximum spacing (mm)", DialogLayout.Number(options.MaximumSpacingMm, 1));
        count = DialogLayout.Row(table, "Count", DialogLayout.Number(options.Count, 0, 0, 100_000));
        bothFaces = DialogLayout.Wide(table, new CheckBox { Text = "Both faces", AutoSize = true, Checked = options.BothFaces });
        includeInMaterials = DialogLayout.Wide(table, new CheckBox { Text = "Include in materials", AutoSize = true, Checked = options.IncludeInMaterials });
        waste = DialogLayout.Row(table, "Waste (%)", DialogLayout.Number(options.WastePercent, 1, 0, 100));
        comment = DialogLayout.Row(table, "Comment", new TextBox { Text = options.Comment });
        element = new ElementPicker(table, options.ElementId);
        DialogLayout.Buttons(this, table, Accept);
    }

    /// <summary>The run accepted with OK.</summary>
    public ConstructiveRebar? Result { get; private set; }

    public void ConfigureElements(ElementCatalogue catalogue, Func<ElementCatalogue> pickCatalogue) =>
        element.Configure(catalogue, pickCatalogue);

    /// <summary>
    /// With no element selected, ElementId becomes null and ElementName an empty string.
    /// </summary>
    private ConstructiveRebar CreateRebar() => options with
    {
        SteelGrade = (string)grade.SelectedItem!,
        DiameterMm = (double)diameter.Value,
        BarLengthMm = (double)barLength.Value,
        RangeMm = (double)range.Value,
        ByCount = byCount.Checked,
        MaximumSpacingMm = (double)maximumSpacing.Value,
        Count = (int)count.Value,
        BothFaces = bothFaces.Checked,
        IncludeInMaterials = includeInMaterials.Checked,
        WastePercent = (double)waste.Value,
        Comment = comment.Text,
        ElementId = element.Selected?.Id,
        ElementName = element.Selected?.Name ?? "",
    };

    /// <summary>
    /// Result is assigned only after Validate returns.
    /// </summary>
    private void Accept()
    {
        ConstructiveRebar result = CreateRebar();
        result.Validate();
        Result = result;
    }
}
