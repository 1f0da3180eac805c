using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;

namespace GalbeTor.UI.Forms;

/// <summary>
/// Gives a bar position (mark) a new name through one of BarPositionChange's actions: create a new
/// position, merge into an existing one, split off, or swap with another. The change can be kept
/// to the bars of the selected bar's zone. OK runs BarPositionChange.Manage on the bars given, so
/// a change it refuses is shown before the dialog closes.
/// </summary>
public sealed class BarPositionForm : Form
{
    private readonly string currentPosition;
    private readonly IReadOnlyList<BarCurveDocument> bars;
    private readonly HashSet<string> zoneIds;
    private readonly ComboBox position;
    private readonly ComboBox action;
    private readonly CheckBox zoneOnly;

    public BarPositionForm(string currentPosition, IReadOnlyList<BarCurveDocument> tributaryDocuments, HashSet<string> occupiedPositions,
        HashSet<string> tributaryEntityIds)
    {
        this.currentPosition = currentPosition;
        bars = tributaryDocuments;
        zoneIds = tributaryEntityIds;
        TableLayoutPanel table = DialogLayout.Begin(this, "Bar position " + currentPosition);
        position = DialogLayout.Row(table, "New position", new ComboBox { DropDownStyle = ComboBoxStyle.DropDown });
        position.Items.AddRange(occupiedPositions.Order(StringComparer.OrdinalIgnoreCase).ToArray<object>());
        position.Text = currentPosition;
        action = DialogLayout.Row(table, "Action", DialogLayout.Choice(
        [
            GalbeTorStrings.BarPositionCreateAndAssign,
            GalbeTorStrings.MergeIntoExistingBarPosition,
            GalbeTorStrings.SplitIntoNewBarPosition,
            GalbeTorStrings.SwapBarPositions,
        ], null));
        zoneOnly = DialogLayout.Wide(table, new CheckBox { Text = "Only the bars of this zone", AutoSize = true });
        DialogLayout.Buttons(this, table, Accept);
    }

    /// <summary>The position accepted with OK, as BarPositionChange.Validate trims it.</summary>
    public string NewPosition { get; private set; } = string.Empty;

    /// <summary>The BarPositionChange action accepted with OK.</summary>
    public string Action { get; private set; } = GalbeTorStrings.BarPositionCreateAndAssign;

    /// <summary>The entity ids the change is kept to, or null for every bar of the position.</summary>
    public IReadOnlySet<string>? SourceIds { get; private set; }

    private void Accept()
    {
        string next = BarPositionChange.Validate(position.Text);
        string chosen = (string)action.SelectedItem!;
        IReadOnlySet<string>? sources = zoneOnly.Checked ? zoneIds : null;
        BarPositionChange.Manage(bars, currentPosition, next, chosen, sources);
        NewPosition = next;
        Action = chosen;
        SourceIds = sources;
    }
}
