using System.Drawing;
using System.Windows.Forms;
namespace GalbeTor.UI.Forms;

/// <summary>
/// The plain layout the bar and stirrup dialogs share: one column of labelled rows, then OK and
/// Cancel. OK runs the dialog's accept step and closes only when that step does not throw.
/// </summary>
internal static class DialogLayout
{
    /// <summary>Makes the form a fixed dialog holding one two-column table and returns the table.</summary>
    internal static TableLayoutPanel Begin(Form form, string title)
    {
        form.Text = title;
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.StartPosition = FormStartPosition.CenterParent;
        form.MaximizeBox = false;
        form.MinimizeBox = false;
        form.ShowInTaskbar = false;
        form.AutoSize = true;
        form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(8) };
        form.Controls.Add(table);
        return table;
    }

    /// <summary>Adds a row of a label and the control that edits it.</summary>
    internal static T Row<T>(TableLayoutPanel table, string label, T control) where T : Control
    {
        table.Controls.Add(new System.Windows.Forms.Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
        if (control is TextBoxBase or ListControl or UpDownBase) control.Width = 220;
        table.Controls.Add(control);
        return control;
    }

    /// <summary>Adds a control across both columns.</summary>
    internal static T Wide<T>(TableLayoutPanel table, T control) where T : Control
    {
        // Mono's table leaves spanning controls out of its column widths: a fixed-size one keeps the table as wide as itself.
        if (!control.AutoSize) table.MinimumSize = new Size(Math.Max(table.MinimumSize.Width, control.Width + control.Margin.Horizontal + table.Padding.Horizontal), 0);
        table.Controls.Add(control);
        table.SetColumnSpan(control, 2);
        return control;
    }

    /// <summary>
    /// Adds OK and Cancel. The accept step builds the dialog's result from its controls; the
    /// errors the Core's checks raise are shown and keep the dialog open.
    /// </summary>
    internal static void Buttons(Form form, TableLayoutPanel table, Action accept)
    {
        var ok = new Button { Text = "OK", AutoSize = true };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        ok.Click += (_, _) =>
        {
            try
            {
                accept();
                form.DialogResult = DialogResult.OK;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                MessageBox.Show(form, ex.Message, form.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        var panel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        panel.Controls.Add(cancel);
        panel.Controls.Add(ok);
        Wide(table, panel);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
    }

    /// <summary>A number box showing <paramref name="value"/>, kept within the box's range.</summary>
    internal static NumericUpDown Number(double value, int decimals = 0, double minimum = 0, double maximum = 10_000_000)
    {
        var box = new NumericUpDown { DecimalPlaces = decimals, Minimum = (decimal)minimum, Maximum = (decimal)maximum };
        Set(box, value);
        return box;
    }

    /// <summary>Shows <paramref name="value"/> in a number box, kept within the box's range.</summary>
    internal static void Set(NumericUpDown box, double value) =>
        box.Value = Math.Clamp((decimal)value, box.Minimum, box.Maximum);

    /// <summary>A drop-down list of fixed choices with <paramref name="selected"/> chosen when it is one of them.</summary>
    internal static ComboBox Choice(IEnumerable<object> items, object? selected)
    {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        box.Items.AddRange(items.ToArray());
        box.SelectedIndex = selected is not null && box.Items.Contains(selected) ? box.Items.IndexOf(selected) : 0;
        return box;
    }

    /// <summary>A drop-down list of steel grades that still takes a grade typed in.</summary>
    internal static ComboBox Grades(string selected)
    {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown };
        box.Items.AddRange(GalbeTor.Core.Detailing.AreaCatalog.SupportedSteelGrades.ToArray<object>());
        box.Text = selected;
        return box;
    }
}
