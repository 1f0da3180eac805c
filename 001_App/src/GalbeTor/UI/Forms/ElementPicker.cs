using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Models;
using GalbeTor.Core.Persistence;

namespace GalbeTor.UI.Forms;

/// <summary>
/// The element row of a dialog: a list of the catalogue's structural elements, with a first
/// "(none)" entry, and a button that opens the elements dialog through the callback the command
/// gives in ConfigureElements.
/// </summary>
internal sealed class ElementPicker
{
    private readonly ComboBox list = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
    private ElementCatalogue catalogue = new();
    private Func<ElementCatalogue>? pick;
    private readonly string? initialId;

    internal ElementPicker(TableLayoutPanel table, string? elementId)
    {
        initialId = elementId;
        var edit = new Button { Text = "Elements...", AutoSize = true };
        edit.Click += (_, _) =>
        {
            if (pick is not null) Fill(pick(), Selected?.Id);
        };
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        row.Controls.Add(list);
        row.Controls.Add(edit);
        DialogLayout.Row(table, "Element", row);
        Fill(catalogue, null);
    }

    /// <summary>The element chosen, or null for none.</summary>
    internal StructuralElement? Selected => list.SelectedIndex > 0 ? catalogue.Elements[list.SelectedIndex - 1] : null;

    /// <summary>Lists the catalogue, choosing the element the edited item names, else the current one.</summary>
    internal void Configure(ElementCatalogue elements, Func<ElementCatalogue> picker)
    {
        pick = picker;
        Fill(elements, initialId ?? elements.CurrentElementId);
    }

    /// <summary>The bar assigned to the chosen element, or taken out of any element.</summary>
    internal BarCurveDocument Apply(BarCurveDocument bar) =>
        Selected is { } element ? catalogue.Assign(bar, element.Id) : bar with { ElementId = null, ElementGroup = null };

    private void Fill(ElementCatalogue elements, string? selectedId)
    {
        catalogue = elements;
        list.Items.Clear();
        list.Items.Add("(none)");
        foreach (StructuralElement element in elements.Elements) list.Items.Add(element.Name);
        StructuralElement? selected = elements.Find(selectedId);
        list.SelectedIndex = selected is null ? 0 : 1 + elements.Elements.ToList().IndexOf(selected);
    }
}
