using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core.Detailing;

namespace GalbeTor.UI.Forms;

/// <summary>
/// Sets a row of section symbols along the dragged line: the bar, and how many symbols or how far
/// apart, inset from both ends. OK places the row; Retry asks the command for a new start point.
/// </summary>
public sealed class MultiBarSectionsForm : Form
{
    private readonly SectionBarChoice[] choices;
    private readonly double lengthMm;
    private readonly double angleDeg;
    private readonly double unitMm;
    private readonly ComboBox bar;
    private readonly ComboBox mode;
    private readonly NumericUpDown count;
    private readonly NumericUpDown maximumSpacing;
    private readonly NumericUpDown startOffset;
    private readonly NumericUpDown endOffset;

    public MultiBarSectionsForm(SectionBarChoice[] choices, double lengthMm, double angleDeg, double unitMm, string? targetKey, BarSectionArray? original)
    {
        this.choices = choices;
        this.lengthMm = lengthMm;
        this.angleDeg = angleDeg;
        this.unitMm = unitMm;
        BarSectionArray current = original ?? new BarSectionArray();
        TableLayoutPanel table = DialogLayout.Begin(this, "Bar sections");
        bar = DialogLayout.Row(table, "Bar", DialogLayout.Choice(choices.Select(c => (object)c.Caption), null));
        bar.SelectedIndex = Math.Max(0, Array.FindIndex(choices, c => c.Key == targetKey));
        DialogLayout.Row(table, "Line", new System.Windows.Forms.Label { AutoSize = true, Text = $"{lengthMm:0.#} mm at {angleDeg:0.#}°" });
        mode = DialogLayout.Row(table, "Distribution", DialogLayout.Choice([DetailingText.DistributionCount, DetailingText.DistributionSpacing], current.DistributionMode));
        count = DialogLayout.Row(table, "Count", DialogLayout.Number(current.Count, 0, 1, 1000));
        maximumSpacing = DialogLayout.Row(table, "Maximum spacing (mm)", DialogLayout.Number(current.MaximumSpacingMm, 1));
        startOffset = DialogLayout.Row(table, "Start offset (mm)", DialogLayout.Number(current.StartOffsetMm, 1));
        endOffset = DialogLayout.Row(table, "End offset (mm)", DialogLayout.Number(current.EndOffsetMm, 1));
        var repick = DialogLayout.Wide(table, new Button { Text = "Pick a new point", AutoSize = true });
        repick.Click += (_, _) => Repick();
        DialogLayout.Buttons(this, table, () =>
        {
            SelectedBarKey = this.choices[bar.SelectedIndex].Key;
            Result = CreateArray();
        });
    }

    /// <summary>The key of the chosen bar.</summary>
    public string? SelectedBarKey { get; private set; }

    /// <summary>The row accepted with OK; on Retry, the row as set so far, or null when it does not fit the line.</summary>
    public BarSectionArray? Result { get; private set; }

    /// <summary>The row fitted to the line by the Core, which rejects what does not fit.</summary>
    private BarSectionArray CreateArray() => BarSectionArray.FitPath(lengthMm, angleDeg, (string)mode.SelectedItem!,
        (int)count.Value, (double)maximumSpacing.Value, (double)startOffset.Value, (double)endOffset.Value, unitMm);

    private void Repick()
    {
        SelectedBarKey = choices[bar.SelectedIndex].Key;
        try { Result = CreateArray(); }
        catch (ArgumentException) { Result = null; }
        DialogResult = DialogResult.Retry;
    }
}
