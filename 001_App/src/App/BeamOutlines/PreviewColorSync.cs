using System;
using System.Drawing;
using GalbeTor.UI.Controls;
using Localization;

namespace App.BeamOutlines;

/// <summary>
/// Wires the preview renderer to the background colour set in the host's display preferences.
/// </summary>
internal static class PreviewColorSync
{
    /// <summary>
    /// Zero until the first refresh, so the first call to RefreshThrottled always re-reads the
    /// host.
    /// </summary>
    private static long nextRefresh;

    internal static void ConfigureFromPreferences()
    {
        PreviewAppearance.Configure(PreviewColorSync.ReadBackgroundColour);
    }

    /// <summary>Throttled re-read of the host state, at most once a second.</summary>
    internal static void RefreshThrottled()
    {
        long now = Environment.TickCount64;
        // TickCount64 counts milliseconds since system start and does not wrap, so this comparison
        // stays valid however long the session runs.
        if (now < nextRefresh)
        {
            return;
        }

        // The next window is set before the refresh runs. For example, a call at 5000 ms blocks
        // re-reads until 6000 ms, even if the refresh throws.
        nextRefresh = now + 1000;
        PreviewAppearance.RefreshFromHost();
    }

    internal static void ConfigureDefault()
    {
        // Passing null removes the preferences reader, so the preview falls back to its own
        // default colour.
        PreviewAppearance.Configure(null);
    }

    /// <summary>Background colour from the host preferences; which one is read depends on two system variables.</summary>
    private static Color? ReadBackgroundColour()
    {
        dynamic preferences = Autodesk.AutoCAD.ApplicationServices.Application.Preferences;
        bool schemeDark = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(Messages.kA())) == 0
            && Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(Messages.jx())) == 1;
        // The two variables pick between the model background and the 2D background preference.
        dynamic colourValue = schemeDark ? preferences.Display.ColorBackground : preferences.Display.ColorBackground2D;
        // The preference holds an OLE colour integer, which FromOle converts to a System.Drawing
        // colour.
        return ColorTranslator.FromOle(Convert.ToInt32(colourValue));
    }
}
