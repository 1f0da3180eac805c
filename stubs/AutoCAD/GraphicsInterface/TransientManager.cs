// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface;

public enum TransientDrawingMode
{
    DirectShortTerm,
}

/// <summary>The temporary graphics shown over the drawing; here they are only kept, in <see cref="Transients"/>.</summary>
public sealed class TransientManager
{
    public static TransientManager CurrentTransientManager { get; } = new();

    public List<Drawable> Transients { get; } = new();

    public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers)
    {
        Transients.Add(drawable);
        return true;
    }

    public void UpdateTransient(Drawable drawable, IntegerCollection viewportNumbers) { }

    public bool EraseTransient(Drawable drawable, IntegerCollection viewportNumbers) => Transients.Remove(drawable);
}
