using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Models;

namespace GalbeTor.UI.Forms;

/// <summary>
/// Lists the drawing's structural elements with the number of entities each holds, adds and
/// renames elements through the catalogue's own Add and Rename, and takes the chosen element as
/// the current one. Opened to assign, it gives the chosen element as SelectedElementId.
/// </summary>
public sealed class ElementsForm : Form
{
    private readonly IReadOnlyDictionary<string, int> counts;
    private readonly ListBox list = new() { Height = 180 };
    private readonly TextBox name;
    private readonly ComboBox kind;
    private ElementCatalogue catalogue;

    public ElementsForm(ElementCatalogue catalogue, Dictionary<string, int> counts)
        : this(catalogue, counts, false)
    {
    }

    public ElementsForm(ElementCatalogue catalogue, Dictionary<string, int> counts, bool assign)
    {
        this.catalogue = catalogue;
        this.counts = counts;
        TableLayoutPanel table = DialogLayout.Begin(this, assign ? "Assign to element" : "Elements");
        DialogLayout.Row(table, "Elements", list);
        name = DialogLayout.Row(table, "Name", new TextBox());
        kind = DialogLayout.Row(table, "Kind", DialogLayout.Choice(
            [StructuralElementKind.Plan, StructuralElementKind.Section, StructuralElementKind.Stair, StructuralElementKind.Formwork], null));
        var add = new Button { Text = "Add", AutoSize = true };
        var rename = new Button { Text = "Rename", AutoSize = true };
        var actions = new FlowLayoutPanel { AutoSize = true, Margin = Padding.Empty };
        actions.Controls.Add(add);
        actions.Controls.Add(rename);
        DialogLayout.Row(table, string.Empty, actions);
        DialogLayout.Buttons(this, table, Accept);
        add.Click += (_, _) => Change(() => this.catalogue.Add(name.Text.Trim(), (string)kind.SelectedItem!), null);
        rename.Click += (_, _) =>
        {
            if (Selected is { } element)
                Change(() => this.catalogue.Rename(element.Id, name.Text.Trim(), (string)kind.SelectedItem!), element.Id);
        };
        list.SelectedIndexChanged += (_, _) => ShowSelected();
        Fill(catalogue.CurrentElementId);
    }

    /// <summary>The catalogue accepted with OK, its current element being the one chosen.</summary>
    public ElementCatalogue Result { get; private set; }

    /// <summary>The id of the element chosen when OK was pressed, or null for none.</summary>
    public string? SelectedElementId { get; private set; }

    private StructuralElement? Selected => list.SelectedIndex >= 0 ? catalogue.Elements[list.SelectedIndex] : null;

    private void Fill(string? selectedId)
    {
        list.Items.Clear();
        foreach (StructuralElement element in catalogue.Elements)
            list.Items.Add($"{element.Name}  ({element.Kind}, {counts.GetValueOrDefault(element.Id)} entities)");
        StructuralElement? selected = catalogue.Find(selectedId);
        list.SelectedIndex = selected is null ? -1 : catalogue.Elements.ToList().IndexOf(selected);
    }

    private void ShowSelected()
    {
        if (Selected is not { } element) return;
        name.Text = element.Name;
        kind.SelectedItem = element.Kind;
    }

    /// <summary>Applies an add or rename; the catalogue's own check refuses a bad one with a message.</summary>
    private void Change(Func<ElementCatalogue> edit, string? selectId)
    {
        try
        {
            ElementCatalogue changed = edit();
            string? added = changed.Elements.Count > catalogue.Elements.Count ? changed.Elements[^1].Id : null;
            catalogue = changed;
            Fill(selectId ?? added);
        }
        catch (ArgumentException ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void Accept()
    {
        string? id = Selected?.Id;
        ElementCatalogue result = catalogue with { CurrentElementId = id ?? catalogue.CurrentElementId };
        result.Validate();
        Result = result;
        SelectedElementId = id;
    }
}
