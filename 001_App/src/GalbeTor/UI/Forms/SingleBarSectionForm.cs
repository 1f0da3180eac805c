using System.Drawing;
using System.Windows.Forms;
namespace GalbeTor.UI.Forms;

/// <summary>Chooses the bar whose section circles are placed next.</summary>
public sealed class SingleBarSectionForm : Form
{
    private readonly SectionBarChoice[] choices;
    private readonly ComboBox bar;

    public SingleBarSectionForm(SectionBarChoice[] choices)
    {
        this.choices = choices;
        TableLayoutPanel table = DialogLayout.Begin(this, "Bar section");
        bar = DialogLayout.Row(table, "Bar", DialogLayout.Choice(choices.Select(c => (object)c.Caption), null));
        DialogLayout.Buttons(this, table, () => SelectedBarKey = this.choices[bar.SelectedIndex].Key);
    }

    /// <summary>The key of the bar chosen with OK.</summary>
    public string? SelectedBarKey { get; private set; }
}
