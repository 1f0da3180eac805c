/*
 * Adds the shared slab rows to a dialog's table and copies their values back onto a slab rebar
 * record. The constructor fills the controls from one record. Apply copies whatever record it is
 * given, replacing the name, layer, thickness, cover and stock length and leaving every other
 * member untouched.
 */
using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core.Detailing;

namespace GalbeTor.UI.Forms;

/// <summary>
/// The rows the slab rebar dialogs share: name, layer, slab thickness, cover and the longest stock
/// bar, all lengths in millimetres.
/// </summary>
internal sealed class SlabFields
{
    private readonly TextBox name;
    private readonly ComboBox location;
    private readonly NumericUpDown thickness;
    private readonly NumericUpDown cover;
    private readonly NumericUpDown stockLength;

    internal SlabFields(TableLayoutPanel table, SlabRebarDocument slab)
    {
        name = DialogLayout.Row(table, "Name", new TextBox { Text = slab.Name });
        location = DialogLayout.Row(table, "Layer", DialogLayout.Choice(["Bottom", "Top"], slab.Location));
        thickness = DialogLayout.Row(table, "Slab thickness (mm)", DialogLayout.Number(slab.ThicknessMm, 1, 0, 10_000));
        cover = DialogLayout.Row(table, "Cover (mm)", DialogLayout.Number(slab.CoverMm, 1, 0, 1_000));
        stockLength = DialogLayout.Row(table, "Longest stock bar (mm)", DialogLayout.Number(slab.MaximumStockLengthMm, 0, 0, 100_000));
    }

    /// <summary>
    /// Trims surrounding spaces from the name. The layer is the chosen text, either Bottom or Top.
    /// </summary>
    internal SlabRebarDocument Apply(SlabRebarDocument slab) => slab with
    {
        Name = name.Text.Trim(),
        Location = (string)location.SelectedItem!,
        ThicknessMm = (double)thickness.Value,
        CoverMm = (double)cover.Value,
        MaximumStockLengthMm = (double)stockLength.Value,
    };
}
