using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Net.Http;

using GalbeTor.Core.Licensing;

namespace GalbeTor.UI.Forms;

/// <summary>
/// Activates the licence on this machine, either with an activation code, which the licence
/// server exchanges through BetaActivationClient for a key, or with a paper key checked by
/// ManualBetaLicense; the key is then handed to the licence module through
/// NativeLicenseBridge.Install. Each step's refusal, including a missing licence module, is
/// shown as its message. A new key takes effect after a restart.
/// </summary>
public sealed class LicenseActivationForm : Form
{
    private readonly TextBox code;
    private readonly TextBox paperKey;
    private readonly Button activate;
    private readonly Button install;
    private readonly System.Windows.Forms.Label status;

    public LicenseActivationForm()
    {
        TableLayoutPanel table = DialogLayout.Begin(this, "Licence activation");
        code = DialogLayout.Row(table, "Activation code", new TextBox());
        activate = DialogLayout.Row(table, string.Empty, new Button { Text = "Activate", AutoSize = true });
        paperKey = DialogLayout.Row(table, "Paper key", new TextBox { Multiline = true, Height = 120, ScrollBars = ScrollBars.Vertical });
        install = DialogLayout.Row(table, string.Empty, new Button { Text = "Install key", AutoSize = true });
        status = DialogLayout.Wide(table, new System.Windows.Forms.Label { AutoSize = true, MaximumSize = new Size(420, 0) });
        var close = DialogLayout.Wide(table, new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Right });
        CancelButton = close;
        activate.Click += async (_, _) => await RunAsync(ActivateAsync);
        install.Click += async (_, _) => await RunAsync(() => Task.FromResult(InstallKey(ManualBetaLicense.Normalize(paperKey.Text))));
    }

    /// <summary>Sends the code with this machine's fingerprint and installs the key the server gives back.</summary>
    private async Task<string> ActivateAsync()
    {
        string hardwareId = NativeLicenseBridge.HardwareId();
        BetaActivationReply reply = await BetaActivationClient.ActivateAsync(code.Text, hardwareId, NativeLicenseBridge.Endpoint, NativeLicenseBridge.Product);
        return InstallKey(reply.NativeKey);
    }

    private static string InstallKey(string key) =>
        NativeLicenseBridge.Install(key)
            ? "The licence is installed. Restart AutoCAD to use it."
            : "The licence module refused the key.";

    /// <summary>
    /// Runs one step and shows its outcome, or the message of what refused it: the checks of the
    /// code or key, the server, or the licence module (the failures CanUse also counts as refusal).
    /// </summary>
    private async Task RunAsync(Func<Task<string>> step)
    {
        activate.Enabled = install.Enabled = false;
        try
        {
            status.Text = await step();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or HttpRequestException or TaskCanceledException
            or IOException or UnauthorizedAccessException or BadImageFormatException or DllNotFoundException or EntryPointNotFoundException)
        {
            status.Text = ex.Message;
        }
        finally
        {
            activate.Enabled = install.Enabled = true;
        }
    }
}
