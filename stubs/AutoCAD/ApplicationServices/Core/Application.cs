// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using System.Windows.Forms;

namespace Autodesk.AutoCAD.ApplicationServices.Core;

/// <summary>
/// The host application: one document manager, the Idle event the host raises, and the system
/// variables the host has set. A modal dialog shows as the host shows it, and answers its result.
/// </summary>
public static class Application
{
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
}
