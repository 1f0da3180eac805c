// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.ApplicationServices.Core;

/// <summary>
/// The host application: one document manager, the Idle event the host raises, and the system
/// variables the host has set. A modal dialog shows as the host shows it, and answers its result;
/// a modeless one shows without waiting, and the host's message loop keeps it open.
/// </summary>
public static class Application
{
    private static readonly List<object> s_modelessDialogs = new();
    private static bool s_messageLoopRunning;

    public static DocumentCollection DocumentManager { get; } = new();

    /// <summary>The system variables by name (case ignored); one the host has not set reads as null.</summary>
    public static Dictionary<string, object> SystemVariables { get; } = new(StringComparer.OrdinalIgnoreCase);

    public static event EventHandler? Idle;

    /// <summary>Raised by the host when it has nothing to do.</summary>
    public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

    /// <summary>Raised by the host when the user double-clicks in the drawing, before it edits what was clicked.</summary>
    public static event EventHandler<BeginDoubleClickEventArgs>? BeginDoubleClick;

    public static object? GetSystemVariable(string name) => SystemVariables.TryGetValue(name, out var value) ? value : null;

    public static DialogResult ShowModalDialog(Form formToShow) => formToShow.ShowDialog();

    /// <summary>Shows the dialog without waiting for it, as AutoCAD does; closing (or disposing) it ends it.</summary>
    public static void ShowModelessDialog(Form formToShow)
    {
        s_modelessDialogs.Add(formToShow);
        formToShow.Disposed += (_, _) =>
        {
            if (s_modelessDialogs.Remove(formToShow) && s_modelessDialogs.Count == 0 && s_messageLoopRunning)
                System.Windows.Forms.Application.ExitThread();
        };
        formToShow.Show();
    }

    /// <summary>
    /// The host's message loop: runs while a modeless dialog is open and returns when the last one
    /// is closed. With none open it returns at once and touches no Windows Forms type.
    /// </summary>
    public static void RunMessageLoop()
    {
        if (s_modelessDialogs.Count > 0) RunWindowsFormsLoop();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RunWindowsFormsLoop()
    {
        s_messageLoopRunning = true;
        System.Windows.Forms.Application.Run();
        s_messageLoopRunning = false;
    }
}
