// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.GraphicsInterface;

/// <summary>Where a jig or an overrule draws. Nothing is shown here: what is drawn is recorded.</summary>
public class WorldDraw
{
    public WorldGeometry Geometry { get; } = new();
}

/// <summary>The drawing calls of a <see cref="WorldDraw"/>; <see cref="Drawn"/> lists what was drawn, in order.</summary>
public sealed class WorldGeometry
{
    public List<Drawable> Drawn { get; } = new();

    public bool Draw(Drawable value)
    {
        Drawn.Add(value);
        return true;
    }
}
