using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core.Detailing;

namespace GalbeTor.UI.Forms;

/// <summary>
/// Edits a slab rebar area placed from a template bar: the slab rows, the distribution of the
/// copies, the layer offset, the end trims, how the area is shown, and the element. Lengths are
/// millimetres. OK plans the area, which runs the document's and the placement's own checks.
/// </summary>
public sealed class SlabBarPlacementForm : Form
{
    private const string DefaultDisplay = "(default)";
    private readonly SlabRebarDocument initial;
    private readonly SlabFields slab;
    private readonly DistributionFields layout;
    private readonly NumericUpDown layerOffset;
    private readonly NumericUpDown startTrim;
    private readonly NumericUpDown endTrim;
    private readonly ComboBox display;
    private readonly CheckBox showSeriesLine;
    private readonly CheckBox showMark;
    private readonly ElementPicker element;

    public SlabBarPlacementForm(SlabRebarDocument initial, ElementCatalogue elements, bool edit)
    {
        this.initial = initial;
        SlabBarSourcePlacement placement = initial.SourcePlacement!;
        TableLayoutPanel table = DialogLayout.Begin(this, edit ? "Edit slab bars" : "Slab bars");
        slab = new SlabFields(table, initial);
        layout = new DistributionFields(table, DrawingUnit.Millimetre, false);
        layout.Show(placement.Layout);
        layerOffset = DialogLayout.Row(table, "Layer offset (mm)", DialogLayout.Number(placement.LayerOffsetMm, 1, 0, 1_000));
        startTrim = DialogLayout.Row(table, "Start trim (mm)", DialogLayout.Number(placement.StartTrimMm, 1));
        endTrim = DialogLayout.Row(table, "End trim (mm)", DialogLayout.Number(placement.EndTrimMm, 1));
        display = DialogLayout.Row(table, "Display", DialogLayout.Choice(
            [DefaultDisplay, DetailingVocabulary.DisplayPath, DetailingVocabulary.DisplayRepresentative, DetailingVocabulary.DisplayBoth],
            placement.DisplayMode ?? DefaultDisplay));
        showSeriesLine = DialogLayout.Wide(table, Flag("Show the series line", placement.ShowSeriesLine));
        showMark = DialogLayout.Wide(table, Flag("Show the mark", placement.ShowMark));
        element = new ElementPicker(table, initial.ElementId);
        DialogLayout.Buttons(this, table, Accept);
    }

    /// <summary>The slab rebar accepted with OK.</summary>
    public SlabRebarDocument? Result { get; private set; }

    /// <summary>The planned bars of <see cref="Result"/>.</summary>
    public SlabRebarLayout? AcceptedLayout { get; private set; }

    public void ConfigureElements(ElementCatalogue catalogue, Func<ElementCatalogue> pickCatalogue) =>
        element.Configure(catalogue, pickCatalogue);

    /// <summary>A three-state box: the middle state leaves the choice to the display settings.</summary>
    private static CheckBox Flag(string text, bool? value) => new()
    {
        Text = text,
        AutoSize = true,
        ThreeState = true,
        CheckState = value is null ? CheckState.Indeterminate : value.Value ? CheckState.Checked : CheckState.Unchecked,
    };

    private static bool? FlagValue(CheckBox box) =>
        box.CheckState == CheckState.Indeterminate ? null : box.CheckState == CheckState.Checked;

    private void Accept()
    {
        SlabRebarDocument document = slab.Apply(initial) with
        {
            SourcePlacement = CreatePlacement(initial.SourcePlacement!),
            ElementId = element.Selected?.Id,
        };
        AcceptedLayout = SlabRebarPlanner.Plan(document);
        Result = document;
    }

    private SlabBarSourcePlacement CreatePlacement(SlabBarSourcePlacement placement) => placement with
    {
        Layout = layout.Apply(placement.Layout),
        LayerOffsetMm = (double)layerOffset.Value,
        StartTrimMm = (double)startTrim.Value,
        EndTrimMm = (double)endTrim.Value,
        DisplayMode = (string)display.SelectedItem! == DefaultDisplay ? null : (string)display.SelectedItem!,
        ShowSeriesLine = FlagValue(showSeriesLine),
        ShowMark = FlagValue(showMark),
    };
}
