// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput;

/// <summary>
/// A drawing's command line. Messages go to standard output. Every prompt takes the next answer
/// from <see cref="Answers"/>, which the host or a test fills; an empty queue answers Cancel.
/// An answer is a typed value (Point3d, ObjectId, ObjectId[], double, a PromptStatus) or a line of
/// text, read as the prompt needs it: "x,y[,z]" for a point, a number, a keyword, a string; an
/// empty line is Enter. Entities and selections are answered with their ids only.
/// </summary>
public sealed class Editor
{
    private readonly Document _document;
    private ObjectId[] _implied = Array.Empty<ObjectId>();
    private ViewTableRecord _view = new();

    internal Editor(Document document) => _document = document;

    public Queue<object> Answers { get; } = new();

    /// <summary>Set when a prompt answers Cancel: the command that asked counts as cancelled.</summary>
    internal bool Cancelled { get; set; }

    /// <summary>Quiescent while no command runs.</summary>
    public bool IsQuiescent => _document.CommandInProgress.Length == 0;

    /// <summary>The user coordinate system: the world's here.</summary>
    public Matrix3d CurrentUserCoordinateSystem => Matrix3d.Identity;

    public void WriteMessage(string message) => Console.Write(message);

    /// <summary>Nothing is shown here, so regenerating and updating the screen do nothing.</summary>
    public void Regen() { }

    public void UpdateScreen() { }

    /// <summary>A copy of the current view; it starts as a new view record is.</summary>
    public ViewTableRecord GetCurrentView() => Copy(_view);

    public void SetCurrentView(ViewTableRecord value) => _view = Copy(value);

    private static ViewTableRecord Copy(ViewTableRecord view) => new()
    {
        CenterPoint = view.CenterPoint,
        Height = view.Height,
        Width = view.Width,
        ViewDirection = view.ViewDirection,
        Target = view.Target,
        ViewTwist = view.ViewTwist,
    };

    /// <summary>Where a point shows on the screen: here one pixel is one drawing unit of the XY plane, at any resolution.</summary>
    public Point2d PointToScreen(Point3d point, int dpi) => new(point.X, point.Y);

    public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

    public PromptPointResult GetPoint(PromptPointOptions options)
    {
        Prompt(options);
        var (status, answer) = Next(options);
        if (status != PromptStatus.OK) return new PromptPointResult(status, answer as string);
        return TryPoint(answer, out var point) ? new PromptPointResult(point) : new PromptPointResult(Invalid(), null);
    }

    public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));

    public PromptEntityResult GetEntity(PromptEntityOptions options)
    {
        Prompt(options);
        var (status, answer) = Next(options);
        if (status != PromptStatus.OK) return new PromptEntityResult(status, answer as string);
        var ids = Ids(answer);
        return ids.Length == 1 ? new PromptEntityResult(ids[0]) : new PromptEntityResult(Invalid(), null);
    }

    public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);

    /// <summary>The filter is not applied: the answer is the selection as given.</summary>
    public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter? filter)
    {
        Prompt(options.MessageForAdding);
        var (status, answer) = Next(null);
        if (status != PromptStatus.OK) return new PromptSelectionResult(status, null);
        return new PromptSelectionResult(PromptStatus.OK, new SelectionSet(Ids(answer)));
    }

    /// <summary>The selection made before the command, as last set; None when there is none.</summary>
    public PromptSelectionResult SelectImplied() =>
        _implied.Length == 0 ? new PromptSelectionResult(PromptStatus.None, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(_implied));

    public void SetImpliedSelection(ObjectId[] selectedObjects) => _implied = selectedObjects.ToArray();

    public PromptResult GetKeywords(PromptKeywordOptions options)
    {
        Prompt(options);
        var (status, answer) = Next(options);
        if (status == PromptStatus.None && options.Keywords.Default != null) return new PromptResult(PromptStatus.OK, options.Keywords.Default);
        if (status == PromptStatus.Keyword) return new PromptResult(PromptStatus.OK, (string)answer!);
        return new PromptResult(status == PromptStatus.OK ? Invalid() : status, null);
    }

    public PromptDoubleResult GetDouble(PromptDoubleOptions options)
    {
        Prompt(options);
        var (status, answer) = Next(options);
        if (status != PromptStatus.OK) return new PromptDoubleResult(status, 0, answer as string);
        try { return new PromptDoubleResult(PromptStatus.OK, Convert.ToDouble(answer, CultureInfo.InvariantCulture), null); }
        catch (FormatException) { return new PromptDoubleResult(Invalid(), 0, null); }
    }

    /// <summary>
    /// Runs a jig on the next answer: a point goes to the jig's Sampler and then to its Update
    /// (an entity jig) or its WorldDraw (a draw jig); a keyword or Enter comes back as it is.
    /// </summary>
    public PromptResult Drag(Jig jig)
    {
        var prompts = new JigPrompts(this);
        var status = jig.Sampler(prompts);
        var result = prompts.LastResult ?? new PromptPointResult(PromptStatus.Cancel, null);
        if (result.Status != PromptStatus.OK) return result;
        if (status == SamplerStatus.Cancel) return new PromptPointResult(Invalid(), null);
        jig.Refresh();
        return result;
    }

    /// <summary>The next answer for a prompt: its status, and the keyword or the value.</summary>
    internal (PromptStatus Status, object? Answer) Next(PromptOptions? options)
    {
        if (Answers.Count == 0) { Cancelled = true; return (PromptStatus.Cancel, null); }
        var answer = Answers.Dequeue();
        if (answer is PromptStatus status) { Cancelled |= status == PromptStatus.Cancel; return (status, null); }
        if (answer is not string text) return (PromptStatus.OK, answer);
        text = text.Trim();
        if (text.Length == 0) return (PromptStatus.None, null);
        var keyword = options?.Keywords.Find(text);
        return keyword != null ? (PromptStatus.Keyword, keyword) : (PromptStatus.OK, text);
    }

    /// <summary>An answer the prompt can't take ends it as Cancel.</summary>
    internal PromptStatus Invalid()
    {
        Cancelled = true;
        return PromptStatus.Cancel;
    }

    internal static bool TryPoint(object? answer, out Point3d point)
    {
        point = default;
        if (answer is Point3d value) { point = value; return true; }
        if (answer is not string text) return false;
        var parts = text.Split(',');
        var numbers = new double[3];
        if (parts.Length < 2 || parts.Length > 3) return false;
        for (int i = 0; i < parts.Length; i++)
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i])) return false;
        point = new Point3d(numbers[0], numbers[1], numbers[2]);
        return true;
    }

    private static ObjectId[] Ids(object? answer) => answer switch
    {
        ObjectId id => new[] { id },
        IEnumerable<ObjectId> ids => ids.ToArray(),
        _ => Array.Empty<ObjectId>(),
    };

    internal void Prompt(PromptOptions options) => Prompt(options.Message);

    private void Prompt(string? message)
    {
        if (!string.IsNullOrEmpty(message)) Console.Write(message.StartsWith('\n') ? message : "\n" + message);
    }
}
