/*
 * Builds a slab rebar dialog from the shared slab rows, a steel grade, the direction laid nearest
 * the face, two direction blocks and an element picker, all filled from the initial record. On OK
 * the shared rows are applied first. The grade, nearest direction, both directions and element are
 * then set on that same copy, and the result is planned. Each DirectionFields instance reads and
 * writes one SlabRebarDirection in the same way that SlabFields does for the slab.
 */
using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core.Detailing;

namespace GalbeTor.UI.Forms;

/// <summary>
/// Edits a slab rebar area laid out in two directions: name, grade, layer, slab, both directions
/// and element. Lengths are millimetres. OK plans the area, which runs the document's own checks.
/// </summary>
public sealed class SlabRebarForm : Form
{
    private readonly SlabRebarDocument initial;
    private readonly SlabFields slab;
    private readonly ComboBox grade;
    private readonly ComboBox closest;
    private readonly DirectionFields direction1;
    private readonly DirectionFields direction2;
    private readonly ElementPicker element;

    public SlabRebarForm(SlabRebarDocument initial, ElementCatalogue elements, bool edit)
    {
        this.initial = initial;
        TableLayoutPanel table = DialogLayout.Begin(this, edit ? "Edit slab rebar" : "Slab rebar");
        slab = new SlabFields(table, initial);
        grade = DialogLayout.Row(table, "Steel grade", DialogLayout.Choice(["Fe 250", "Fe 500", "Fe 550"], initial.SteelGrade));
        // Offers the integers 1 and 2 as boxed items, so Accept casts the selected item back to
        // int.
        closest = DialogLayout.Row(table, "Direction next to the face", DialogLayout.Choice([1, 2], initial.ClosestDirection));
        direction1 = new DirectionFields(table, "Direction 1", initial.Direction1);
        direction2 = new DirectionFields(table, "Direction 2", initial.Direction2);
        element = new ElementPicker(table, initial.ElementId);
        DialogLayout.Buttons(this, table, Accept);
    }

    /// <summary>The slab rebar accepted with OK.</summary>
    public SlabRebarDocument? Result { get; private set; }

    /// <summary>The planned bars of <see cref="Result"/>.</summary>
    public SlabRebarLayout? AcceptedLayout { get; private set; }

    public void ConfigureElements(ElementCatalogue catalogue, Func<ElementCatalogue> pickCatalogue) =>
        element.Configure(catalogue, pickCatalogue);

    private void Accept()
    {
        // Each direction is applied onto the initial record's direction, so its members without a
        // control carry over.
        SlabRebarDocument document = slab.Apply(initial) with
        {
            SteelGrade = (string)grade.SelectedItem!,
            ClosestDirection = (int)closest.SelectedItem!,
            Direction1 = direction1.Apply(initial.Direction1),
            Direction2 = direction2.Apply(initial.Direction2),
            ElementId = element.Selected?.Id,
        };
        // Plan runs before Result is set. If planning throws, neither AcceptedLayout nor Result
        // changes, so a stored Result always comes with its layout.
        AcceptedLayout = SlabRebarPlanner.Plan(document);
        Result = document;
    }

    /// <summary>The rows of one bar direction: on or off, diameter, maximum spacing and angle.</summary>
    private sealed class DirectionFields
    {
        private readonly CheckBox enabled;
        private readonly NumericUpDown diameter;
        private readonly NumericUpDown spacing;
        private readonly NumericUpDown angle;

        /// <summary>
        /// Adds a check box named after the direction and three numeric rows. Clearing the box
        /// keeps the diameter, spacing and angle values, which Apply still copies.
        /// </summary>
        internal DirectionFields(TableLayoutPanel table, string name, SlabRebarDirection direction)
        {
            enabled = DialogLayout.Wide(table, new CheckBox { Text = name, AutoSize = true, Checked = direction.Enabled });
            diameter = DialogLayout.Row(table, "Diameter (mm)", DialogLayout.Number(direction.DiameterMm, 1, 0, 100));
            spacing = DialogLayout.Row(table, "Maximum spacing (mm)", DialogLayout.Number(direction.MaximumSpacingMm, 1, 0, 10_000));
            // Takes two decimals within ±36000 degrees, so angles beyond one turn are kept as
            // entered.
            angle = DialogLayout.Row(table, "Angle (°)", DialogLayout.Number(direction.AngleDegrees, 2, -36_000, 36_000));
        }

        internal SlabRebarDirection Apply(SlabRebarDirection direction) => direction with
        {
            Enabled = enabled.Checked,
            DiameterMm = (double)diameter.Value,
            MaximumSpacingMm = (double)spacing.Value,
            AngleDegrees = (double)angle.Value,
        };
    }
}
