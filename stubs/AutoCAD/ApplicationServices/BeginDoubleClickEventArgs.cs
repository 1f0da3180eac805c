// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.ApplicationServices;

/// <summary>A double-click in the drawing; the plug-in reads nothing from it.</summary>
public sealed class BeginDoubleClickEventArgs : EventArgs
{
}
