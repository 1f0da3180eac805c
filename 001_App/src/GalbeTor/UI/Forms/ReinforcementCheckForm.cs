/*
 * Shows a list of audit findings and turns the user's clicks and keys into events for the host,
 * without acting on the drawing itself. SetFindings replaces both the list rows and the findings
 * they index. Zoom and Rename act only on a single selected finding, and the other buttons raise
 * their events with no argument.
 */
using System.Drawing;
using System.Windows.Forms;
using App.BeamOutlines;

namespace GalbeTor.UI.Forms;

/// <summary>
/// The modeless reinforcement audit: lists the findings of the selected bars and passes the user's
/// actions on them to the audit session.
/// </summary>
public sealed class ReinforcementCheckForm : Form
{
    private readonly System.Windows.Forms.Label summary;
    private readonly ListView list;
    /// <summary>
    /// Parallel to the list's items: item i shows findings[i], which Selected depends on.
    /// </summary>
    private IReadOnlyList<ReinforcementAuditFinding> findings = [];

    public ReinforcementCheckForm()
    {
        TableLayoutPanel table = DialogLayout.Begin(this, "Reinforcement audit");
        summary = DialogLayout.Wide(table, new System.Windows.Forms.Label { AutoSize = true });
        list = DialogLayout.Wide(table, new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Size = new Size(760, 300) });
        foreach (string column in new[] { "Severity", "Finding", "Detail", "What to do" }) list.Columns.Add(column, 180);
        list.SelectedIndexChanged += (_, _) => FindingSelected?.Invoke(Selected);
        // F2 does the same as the Rename button.
        list.KeyDown += (_, e) => { if (e.KeyCode == Keys.F2) Rename(); };
        var buttons = DialogLayout.Wide(table, new FlowLayoutPanel { AutoSize = true });
        // Zoom and Rename do nothing when no finding is selected; Close closes the form without
        // raising any event.
        foreach ((string text, Action action) in new (string, Action)[]
        {
            ("Zoom", () => { if (Selected is { } finding) ZoomRequested?.Invoke(finding); }),
            ("Rename (F2)", Rename),
            ("Clear highlights", () => ClearRequested?.Invoke()),
            ("Check again", () => RecheckRequested?.Invoke()),
            ("Select objects", () => SelectionRequested?.Invoke()),
            ("Close", Close),
        })
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (_, _) => action();
            buttons.Controls.Add(button);
        }
    }

    /// <summary>The finding chosen in the list, or null when none is.</summary>
    public event Action<ReinforcementAuditFinding?>? FindingSelected;

    public event Action<ReinforcementAuditFinding?>? ZoomRequested;

    public event Action<ReinforcementAuditFinding>? EditRequested;

    public event Action? ClearRequested;

    public event Action? RecheckRequested;

    public event Action? SelectionRequested;

    /// <summary>
    /// With MultiSelect off, at most one index can be selected, and zero means none.
    /// </summary>
    private ReinforcementAuditFinding? Selected => list.SelectedIndices.Count == 1 ? findings[list.SelectedIndices[0]] : null;

    /// <summary>Lists the findings of an audit of the named drawing.</summary>
    public void SetFindings(string drawingName, int auditedCount, IReadOnlyList<ReinforcementAuditFinding> findings, int ignoredCount)
    {
        // The findings are stored before the rows are rebuilt, and rows are added in the same
        // order, so list indexes stay valid.
        this.findings = findings;
        summary.Text = $"{drawingName}: {auditedCount} audited, {ignoredCount} ignored, {findings.Count} findings";
        list.Items.Clear();
        foreach (ReinforcementAuditFinding finding in findings)
            list.Items.Add(new ListViewItem([finding.Severity, finding.Title, finding.Message, finding.Remedy]));
    }

    private void Rename()
    {
        if (Selected is { } finding) EditRequested?.Invoke(finding);
    }
}
