// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.GraphicsInterface;

/// <summary>What can be drawn: entities, and what jigs and transients draw.</summary>
public abstract class Drawable : RXObject
{
}
