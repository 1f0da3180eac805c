using System.Windows.Forms;

namespace GalbeTor.UI.Forms;

/// <summary>
/// The GalbeTor settings window: it exports the diagnostic logs or opens their folder, through
/// the handlers it is given.
/// </summary>
public sealed class SettingsForm : Form
{
    public SettingsForm(EventHandler exportDiagnostics, EventHandler openDiagnostics)
    {
        TableLayoutPanel table = DialogLayout.Begin(this, "GalbeTor settings");
        DialogLayout.Row(table, "Diagnostic logs", new Button { Text = "Export", AutoSize = true }).Click += exportDiagnostics;
        DialogLayout.Row(table, string.Empty, new Button { Text = "Open folder", AutoSize = true }).Click += openDiagnostics;
        CancelButton = DialogLayout.Wide(table, new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Right });
    }
}
