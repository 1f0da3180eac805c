// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput;

/// <summary>A prompt's answer: its status and, for a keyword or a string, the text.</summary>
public class PromptResult
{
    internal PromptResult(PromptStatus status, string? stringResult)
    {
        Status = status;
        StringResult = stringResult;
    }

    public PromptStatus Status { get; }

    public string? StringResult { get; }
}

public sealed class PromptPointResult : PromptResult
{
    internal PromptPointResult(PromptStatus status, string? stringResult) : base(status, stringResult) { }

    internal PromptPointResult(Point3d value) : base(PromptStatus.OK, null) => Value = value;

    public Point3d Value { get; }
}

public sealed class PromptEntityResult : PromptResult
{
    internal PromptEntityResult(PromptStatus status, string? stringResult) : base(status, stringResult) { }

    internal PromptEntityResult(ObjectId objectId) : base(PromptStatus.OK, null) => ObjectId = objectId;

    public ObjectId ObjectId { get; }

    /// <summary>
    /// This stub never sets it, so it stays at the origin, while AutoCAD gives the point where the
    /// entity was picked.
    /// </summary>
    public Point3d PickedPoint { get; }
}

public sealed class PromptDoubleResult : PromptResult
{
    internal PromptDoubleResult(PromptStatus status, double value, string? stringResult) : base(status, stringResult) => Value = value;

    public double Value { get; }
}

public sealed class PromptSelectionResult : PromptResult
{
    internal PromptSelectionResult(PromptStatus status, SelectionSet? value) : base(status, null) => Value = value!;

    public SelectionSet Value { get; }
}
