/*
 * Shows one schedule table at a time, built from the bar, mesh and constructive rows given to the
 * constructor. When the form loads, ShowElements fills the element choices, and selecting the
 * first one raises ShowSchedule to fill the grid. Changing the kind lists the elements again, and
 * changing the element or one of the check boxes rebuilds the table. All tables, whether shown or
 * placed, come from ScheduleSnapshot.Build through RebuildDrawingSnapshot. Accept sets either
 * DrawingRequests or DrawingRequest, never both.
 */
using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core.Detailing;

namespace GalbeTor.UI.Forms;

/// <summary>
/// The schedules dialog: shows the bar, mesh and constructive tables of the drawing, scoped to an
/// element, and on OK hands the command the tables to place, one or one per element.
/// </summary>
public sealed class ReinforcementDetailsForm : Form
{
    private readonly IReadOnlyList<BarBendingScheduleRow> bars;
    private readonly IReadOnlyList<MeshScheduleRow> meshes;
    private readonly IReadOnlyList<ConstructiveRebarTotal> rebarTotals;
    /// <summary>
    /// Keys and Values of the same dictionary enumerate in the same order, so the kind combo's
    /// index picks the matching report kind here.
    /// </summary>
    private readonly string[] kinds = ScheduleSnapshot.Titles.Keys.ToArray();
    private readonly ComboBox kind;
    private readonly ComboBox element;
    private readonly CheckBox byElement;
    private readonly CheckBox dimensions;
    private readonly CheckBox recap;
    private readonly CheckBox perElement;
    private readonly DataGridView grid;
    private readonly System.Windows.Forms.Label status;
    private IReadOnlyList<ReportElementChoice> elements = [];

    public ReinforcementDetailsForm(IReadOnlyList<BarBendingScheduleRow> bars, IReadOnlyList<MeshScheduleRow> meshes,
        string? barError, string? meshError, string requestedSchedule, IReadOnlyList<ConstructiveRebarTotal> rebarTotals)
    {
        this.bars = bars;
        this.meshes = meshes;
        this.rebarTotals = rebarTotals;
        TableLayoutPanel table = DialogLayout.Begin(this, "Reinforcement schedules");
        // Null errors are dropped, so the label is empty when both loads succeeded.
        DialogLayout.Wide(table, new System.Windows.Forms.Label
        {
            AutoSize = true,
            ForeColor = Color.DarkRed,
            Text = string.Join(Environment.NewLine, new[] { barError, meshError }.Where(error => error is not null)),
        });
        // An unknown requested mode gives no title from GetValueOrDefault, so no kind is
        // pre-chosen by it.
        kind = DialogLayout.Row(table, "Schedule", DialogLayout.Choice(ScheduleSnapshot.Titles.Values, ScheduleSnapshot.Titles.GetValueOrDefault(ScheduleSnapshot.ReportKind(requestedSchedule))));
        element = DialogLayout.Row(table, "Element", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
        byElement = DialogLayout.Wide(table, new CheckBox { Text = "Order by element", AutoSize = true });
        dimensions = DialogLayout.Wide(table, new CheckBox { Text = "Dimensions on the sketches", AutoSize = true, Checked = true });
        recap = DialogLayout.Wide(table, new CheckBox { Text = "Steel recap", AutoSize = true });
        // Has no handler, because it affects only what Accept produces.
        perElement = DialogLayout.Wide(table, new CheckBox { Text = "Place one table per element", AutoSize = true });
        grid = DialogLayout.Wide(table, new DataGridView { ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, Size = new Size(760, 320) });
        status = DialogLayout.Wide(table, new System.Windows.Forms.Label { AutoSize = true });
        kind.SelectedIndexChanged += (_, _) => ShowElements();
        element.SelectedIndexChanged += (_, _) => ShowSchedule();
        byElement.CheckedChanged += (_, _) => ShowSchedule();
        dimensions.CheckedChanged += (_, _) => ShowSchedule();
        recap.CheckedChanged += (_, _) => ShowSchedule();
        DialogLayout.Buttons(this, table, Accept);
    }

    /// <summary>The tables to place, one per element, when that was asked for.</summary>
    public IReadOnlyList<DrawingSchedule> DrawingRequests { get; private set; } = [];

    /// <summary>The one table to place, when no list was asked for.</summary>
    public DrawingSchedule? DrawingRequest { get; private set; }

    /// <summary>The table of the selection, from the rows the dialog was given; it uses no window.</summary>
    public DrawingSchedule RebuildDrawingSnapshot(ScheduleSelection selection) =>
        ScheduleSnapshot.Build(selection, bars, meshes, rebarTotals);

    /// <summary>The tables are listed once the dialog shows, so a rebuild without it lists nothing.</summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        ShowElements();
    }

    private string ReportKind => kinds[kind.SelectedIndex];

    /// <summary>
    /// A choice with a null key becomes an empty element key, which Build reads as all elements.
    /// SelectionKind adds the mesh prefix, or maps Construction to its own kind, and Build undoes
    /// that through ReportKind.
    /// </summary>
    private ScheduleSelection Selection() => new(ScheduleSnapshot.SelectionKind(ReportKind), elements[element.SelectedIndex].Key ?? "",
        byElement.Checked ? 1 : 0, dimensions.Checked, recap.Checked);

    private void ShowElements()
    {
        elements = ReinforcementReportSelection.Elements(ScheduleSnapshot.IsMesh(ReportKind), bars, meshes);
        element.Items.Clear();
        element.Items.AddRange(elements.Select(choice => (object)choice.Label).ToArray());
        // Items.Clear resets the index to -1, so setting 0 always raises SelectedIndexChanged and
        // shows the table.
        element.SelectedIndex = 0;
    }

    private void ShowSchedule()
    {
        // The grid is emptied before the build, so a failed build leaves an empty grid with the
        // error message in the status line.
        grid.Rows.Clear();
        grid.Columns.Clear();
        try
        {
            DrawingSchedule schedule = RebuildDrawingSnapshot(Selection());
            foreach (string header in schedule.Headers) grid.Columns.Add(header, header);
            foreach (DrawingScheduleRow row in schedule.Rows) grid.Rows.Add(row.Cells);
            status.Text = schedule.Totals;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            status.Text = ex.Message;
        }
    }

    private void Accept()
    {
        ScheduleSelection selection = Selection();
        // The entry with a null key is skipped; each other element gets a copy of the current
        // selection with its own key.
        if (perElement.Checked)
            DrawingRequests = elements.Where(choice => choice.Key is not null)
                .Select(choice => RebuildDrawingSnapshot(selection with { ElementKey = choice.Key })).ToArray();
        else
            DrawingRequest = RebuildDrawingSnapshot(selection);
    }
}
