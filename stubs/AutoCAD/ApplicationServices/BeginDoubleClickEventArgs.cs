// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.ApplicationServices;

/// <summary>Where the user double-clicked.</summary>
public sealed class BeginDoubleClickEventArgs : EventArgs
{
    public BeginDoubleClickEventArgs(Point3d location) => Location = location;

    public Point3d Location { get; }
}
