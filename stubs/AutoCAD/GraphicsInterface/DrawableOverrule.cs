// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.GraphicsInterface;

/// <summary>Overrules how an object draws itself. The base draws nothing more and reports done.</summary>
public abstract class DrawableOverrule : Overrule
{
    public virtual bool WorldDraw(Drawable drawable, WorldDraw wd) => true;
}
