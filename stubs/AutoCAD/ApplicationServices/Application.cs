// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using System.Windows.Forms;

namespace Autodesk.AutoCAD.ApplicationServices;

/// <summary>The host application as the plug-in reaches it here; the state lives in <see cref="Core.Application"/>.</summary>
public static class Application
{
    public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

    public static event EventHandler? Idle
    {
        add => Core.Application.Idle += value;
        remove => Core.Application.Idle -= value;
    }

    public static event EventHandler<BeginDoubleClickEventArgs>? BeginDoubleClick
    {
        add => Core.Application.BeginDoubleClick += value;
        remove => Core.Application.BeginDoubleClick -= value;
    }

    public static object? GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);

    public static DialogResult ShowModalDialog(Form formToShow) => Core.Application.ShowModalDialog(formToShow);

    public static DialogResult ShowModalDialog(IntPtr owner, Form formToShow, bool persistSizeAndPosition) => Core.Application.ShowModalDialog(formToShow);

    /// <summary>Shows the dialog without waiting for it, as AutoCAD does.</summary>
    public static void ShowModelessDialog(Form formToShow) => Core.Application.ShowModelessDialog(formToShow);

    /// <summary>The host's preferences, read late-bound: the display's background colours as OLE colours (black).</summary>
    public static object Preferences { get; } = new HostPreferences();

    /// <summary>The host's automation object, read late-bound: here its menu groups and menu bar.</summary>
    public static object AcadApplication { get; } = new AcadApplication();

    /// <summary>Public, as a late-bound reader can only reach the members of a public type.</summary>
    public sealed class HostPreferences
    {
        public DisplayPreferences Display { get; } = new();
    }

    public sealed class DisplayPreferences
    {
        public int ColorBackground { get; set; }
        public int ColorBackground2D { get; set; }
    }
}
