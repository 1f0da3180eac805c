/*
 * Checks the native license before work runs and prints a refusal message to the active editor
 * when use is denied. The runtime check is cached so that frequent callers don't query the bridge
 * every time.
 */
using GalbeTor.Core.Licensing;
using GalbeTor.UI.Forms;

namespace App.BeamOutlines;

internal static class LicenseGuard
{
    private static long checkedAt;
    private static bool runtimeAllowed;

    internal static bool EnsureLicensed()
    {
        // Passes when no license is required or the license is usable. Only a refusal writes a
        // message, showing the online gate's status when that gate is required.
        if (!NativeLicenseBridge.Required || NativeLicenseBridge.CanUse()) return true;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
            Localization.Messages.bg() + (OnlineLicenseGate.Required ? OnlineLicenseGate.Status : Localization.Messages.KK()) + Localization.Messages.Kk());
        return false;
    }

    internal static bool AllowsRuntime
    {
        get
        {
            if (!NativeLicenseBridge.Required) return true;
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            // A checkedAt of 0 forces the first query. After that, the cached result is reused for
            // five seconds' worth of Stopwatch ticks.
            if (checkedAt == 0 || now - checkedAt > 5 * System.Diagnostics.Stopwatch.Frequency)
            {
                runtimeAllowed = NativeLicenseBridge.CanUse();
                checkedAt = now;
            }
            return runtimeAllowed;
        }
    }

    internal static void ShowActivationForm()
    {
        using LicenseActivationForm f = new();
        Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(f);
    }
}
