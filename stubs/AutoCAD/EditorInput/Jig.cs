// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.EditorInput;

/// <summary>A drag: Editor.Drag gives it each answer through Sampler, then lets it update or draw.</summary>
public abstract class Jig
{
    protected internal abstract SamplerStatus Sampler(JigPrompts prompts);

    /// <summary>What the jig does after a sample: an entity jig updates, a draw jig draws.</summary>
    internal abstract void Refresh();
}

/// <summary>A jig that draws its preview itself; the stand-in records what it draws.</summary>
public abstract class DrawJig : Jig
{
    protected internal abstract bool WorldDraw(WorldDraw draw);

    internal override void Refresh() => WorldDraw(new WorldDraw());
}

/// <summary>A jig that drags one entity, updated after each sample.</summary>
public abstract class EntityJig : Jig
{
    protected EntityJig(Entity entity) { }

    protected internal abstract bool Update();

    internal override void Refresh() => Update();
}

/// <summary>What a jig's Sampler asks: each acquire takes the next answer of the editor.</summary>
public sealed class JigPrompts
{
    private readonly Editor _editor;

    internal JigPrompts(Editor editor) => _editor = editor;

    internal PromptPointResult? LastResult { get; private set; }

    public PromptPointResult AcquirePoint(JigPromptPointOptions options)
    {
        _editor.Prompt(options);
        var (status, answer) = _editor.Next(options);
        LastResult = status != PromptStatus.OK ? new PromptPointResult(status, answer as string)
            : Editor.TryPoint(answer, out var point) ? new PromptPointResult(point)
            : new PromptPointResult(_editor.Invalid(), null);
        return LastResult;
    }
}

public sealed class JigPromptPointOptions : PromptOptions
{
    public JigPromptPointOptions(string message) : base(message) { }

    public UserInputControls UserInputControls { get; set; }

    public Point3d BasePoint { get; set; }

    public bool UseBasePoint { get; set; }
}
