using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core.Detailing;

namespace GalbeTor.UI.Forms;

/// <summary>
/// The rows that edit a distribution plan: mode, maximum spacing, count, the two end offsets and,
/// where asked, the reference side. Lengths are shown in the drawing's length unit and kept in
/// millimetres; the plan is checked by its own StationsMm.
/// </summary>
internal sealed class DistributionFields
{
    private readonly double factor;
    private readonly ComboBox mode;
    private readonly NumericUpDown spacing;
    private readonly NumericUpDown count;
    private readonly NumericUpDown startOffset;
    private readonly NumericUpDown endOffset;
    private readonly ComboBox? side;

    internal DistributionFields(TableLayoutPanel table, string lengthUnit, bool withSide)
    {
        factor = DrawingUnits.Factor(lengthUnit);
        mode = DialogLayout.Row(table, "Mode", DialogLayout.Choice(
            [StirrupDistributionModes.Uniform, StirrupDistributionModes.MaximumSpacing, StirrupDistributionModes.Count, StirrupDistributionModes.Custom], null));
        spacing = DialogLayout.Row(table, $"Maximum spacing ({lengthUnit})", DialogLayout.Number(0, 3));
        count = DialogLayout.Row(table, "Count", DialogLayout.Number(2, 0, 0, StirrupDistribution.MaximumCount));
        startOffset = DialogLayout.Row(table, $"Start offset ({lengthUnit})", DialogLayout.Number(0, 3));
        endOffset = DialogLayout.Row(table, $"End offset ({lengthUnit})", DialogLayout.Number(0, 3));
        if (withSide)
            side = DialogLayout.Row(table, "Reference side", DialogLayout.Choice(
                [PartReferenceSide.Forward, PartReferenceSide.Reverse, PartReferenceSide.Centered], null));
    }

    internal void Show(StirrupDistribution plan)
    {
        mode.SelectedItem = plan.Mode;
        DialogLayout.Set(spacing, plan.MaximumSpacingMm / factor);
        DialogLayout.Set(count, plan.Count);
        DialogLayout.Set(startOffset, plan.StartOffsetMm / factor);
        DialogLayout.Set(endOffset, plan.EndOffsetMm / factor);
        if (side is not null) side.SelectedItem = plan.ReferenceSide;
    }

    /// <summary>The plan with the values of the rows; zones, taper and extents are kept.</summary>
    internal StirrupDistribution Apply(StirrupDistribution plan)
    {
        StirrupDistribution result = plan with
        {
            Mode = (string)mode.SelectedItem!,
            MaximumSpacingMm = (double)spacing.Value * factor,
            Count = (int)count.Value,
            StartOffsetMm = (double)startOffset.Value * factor,
            EndOffsetMm = (double)endOffset.Value * factor,
            ReferenceSide = side is null ? plan.ReferenceSide : (string)side.SelectedItem!,
        };
        _ = result.StationsMm();
        return result;
    }
}
