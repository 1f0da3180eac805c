/*
 * Loads the saved settings once and shows them in controls. On OK it writes every control back
 * into that same settings object, runs the presentation and callout checks, and saves it. Bar
 * categories get both a colour box and a width box; distributions, meshes and anchoring get only a
 * colour box. The callout linetype list is filled from the drawing's linetype names, and their
 * dash patterns are not read here.
 */
using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core.Bars;
using GalbeTor.Core.Detailing;
using GalbeTor.UI.Settings;

namespace GalbeTor.UI.Forms;

/// <summary>
/// Edits the drawing settings: length unit, scale, bar colour index, lineweights, marks, the
/// colour (#RRGGBB, empty for none) and width of each kind of reinforcement, and the section
/// callouts' linetype, chosen from the drawing's linetypes. OK runs the styles' own checks and
/// saves the settings.
/// </summary>
public sealed class ParametersForm : Form
{
    /// <summary>
    /// Loaded when the form is created. Apply edits this instance in place, and only Accept saves
    /// it.
    /// </summary>
    private readonly GalbeTorSettings settings = GalbeTorSettingsStore.Load();
    private readonly ComboBox lengthUnit;
    private readonly NumericUpDown scale;
    private readonly NumericUpDown barColor;
    private readonly NumericUpDown lineweight;
    private readonly NumericUpDown distributionLineweight;
    private readonly NumericUpDown slabBarLineweight;
    private readonly CheckBox showBarMarks;
    private readonly CheckBox showSectionMarks;
    /// <summary>
    /// Keyed by reinforcement category, so that Apply can write each box back to the matching
    /// settings entry.
    /// </summary>
    private readonly Dictionary<string, TextBox> colors = [];
    private readonly Dictionary<string, NumericUpDown> widths = [];
    private readonly ComboBox calloutLinetype;

    public ParametersForm(IReadOnlyDictionary<string, double[]> linetypeDashPatterns)
    {
        TableLayoutPanel table = DialogLayout.Begin(this, "Parameters");
        lengthUnit = DialogLayout.Row(table, "Length unit", DialogLayout.Choice(
            [DrawingUnit.Millimetre, DrawingUnit.Centimetre, DrawingUnit.Metre], settings.LengthUnit));
        scale = DialogLayout.Row(table, "Scale 1:", DialogLayout.Number(settings.DrawingPresentation.ScaleDenominator, 0, 1, 1_000));
        // AutoCAD colour indices run from 0 to 256, where 0 is ByBlock and 256 is ByLayer.
        barColor = DialogLayout.Row(table, "Bar colour index", DialogLayout.Number(settings.BarColorAci, 0, 0, 256));
        // 211 hundredths of a millimetre, that is 2.11 mm, is the heaviest standard AutoCAD
        // lineweight.
        lineweight = DialogLayout.Row(table, "Bar lineweight (0.01 mm)", DialogLayout.Number(settings.LineweightHundredthsMm, 0, 0, 211));
        distributionLineweight = DialogLayout.Row(table, "Distribution lineweight (0.01 mm)", DialogLayout.Number(settings.DistributionLineweight, 0, 0, 211));
        slabBarLineweight = DialogLayout.Row(table, "Slab bar lineweight (0.01 mm)", DialogLayout.Number(settings.SlabBarLineweight, 0, 0, 211));
        showBarMarks = DialogLayout.Wide(table, new CheckBox { Text = "Show bar marks", AutoSize = true, Checked = settings.ShowBarMarks });
        showSectionMarks = DialogLayout.Wide(table, new CheckBox { Text = "Show section marks", AutoSize = true, Checked = settings.ShowSectionMarks });
        foreach ((string category, string name) in BarCategories)
        {
            AddColor(table, category, name);
            // A category with no stored width shows 0.
            widths[category] = DialogLayout.Row(table, name + " width (mm)",
                DialogLayout.Number(settings.ReinforcementWidths.GetValueOrDefault(category), 2, 0, 100));
        }
        AddColor(table, ReinforcementCategories.Distribution, "Distributions");
        AddColor(table, ReinforcementCategories.Mesh, "Meshes");
        AddColor(table, ReinforcementCategories.Anchoring, "Anchoring");
        // An editable drop-down, so a linetype name outside the drawing's list can be typed or
        // kept.
        calloutLinetype = DialogLayout.Row(table, "Section callout linetype", new ComboBox { DropDownStyle = ComboBoxStyle.DropDown });
        calloutLinetype.Items.AddRange(linetypeDashPatterns.Keys.ToArray<object>());
        // Set after the items are added, so a saved name still shows when the drawing lacks that
        // linetype.
        calloutLinetype.Text = settings.SectionCallouts.LinetypeName;
        DialogLayout.Buttons(this, table, Accept);
    }

    /// <summary>The bars' categories, which have a colour and a width.</summary>
    private static readonly (string Category, string Name)[] BarCategories =
    [
        (GalbeTorSettings.CategoryForRole("Main"), "Bars"),
        (GalbeTorSettings.CategoryForRole("TransverseReinforcement"), "Transverse bars"),
    ];

    private void AddColor(TableLayoutPanel table, string category, string name) =>
        colors[category] = DialogLayout.Row(table, name + " colour", new TextBox { Text = settings.ColorFor(category) ?? string.Empty });

    private void Accept()
    {
        // Apply runs first so that the checks see the edited values. A throw from either check
        // skips the save, although the loaded object already holds the edits.
        Apply();
        settings.DrawingPresentation.Validate();
        settings.SectionCallouts.Validate();
        GalbeTorSettingsStore.Save(settings);
    }

    /// <summary>Writes the fields into the loaded settings.</summary>
    private void Apply()
    {
        settings.LengthUnit = (string)lengthUnit.SelectedItem!;
        // DrawingPresentation is replaced by a copy with the new scale, keeping its other values.
        settings.DrawingPresentation = settings.DrawingPresentation with { ScaleDenominator = (int)scale.Value };
        // The control's 0–256 range keeps the value within a short.
        settings.BarColorAci = (short)barColor.Value;
        settings.LineweightHundredthsMm = (int)lineweight.Value;
        settings.DistributionLineweight = (int)distributionLineweight.Value;
        settings.SlabBarLineweight = (int)slabBarLineweight.Value;
        settings.ShowBarMarks = showBarMarks.Checked;
        settings.ShowSectionMarks = showSectionMarks.Checked;
        foreach ((string category, TextBox box) in colors)
        {
            // A blank box removes the category's stored colour. Otherwise the trimmed text is
            // stored, so " #FF8000 " becomes "#FF8000".
            if (box.Text.Trim().Length == 0) settings.CategoryColors.Remove(category);
            else settings.CategoryColors[category] = box.Text.Trim();
        }
        // Only bar categories have width boxes, so the stored widths of other categories are left
        // untouched.
        foreach ((string category, NumericUpDown box) in widths) settings.ReinforcementWidths[category] = (double)box.Value;
        settings.SectionCallouts = settings.SectionCallouts with { LinetypeName = calloutLinetype.Text.Trim() };
    }
}
