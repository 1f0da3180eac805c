// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput;

/// <summary>What every prompt has: its message and its keywords.</summary>
public abstract class PromptOptions
{
    protected PromptOptions(string message) => Message = message;

    public string Message { get; set; }

    public KeywordCollection Keywords { get; } = new();

    public bool AllowNone { get; set; }
}

/// <summary>A prompt's keywords; an answer matches one by its name, case ignored.</summary>
public sealed class KeywordCollection : IEnumerable<string>
{
    private readonly List<string> _keywords = new();

    public string? Default { get; set; }

    public void Add(string globalName) => _keywords.Add(globalName);

    public IEnumerator<string> GetEnumerator() => _keywords.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    internal string? Find(string answer) => _keywords.FirstOrDefault(k => string.Equals(k, answer, StringComparison.OrdinalIgnoreCase));
}

public sealed class PromptPointOptions : PromptOptions
{
    public PromptPointOptions(string message) : base(message) { }

    public Point3d BasePoint { get; set; }

    public bool UseBasePoint { get; set; }
}

public sealed class PromptEntityOptions : PromptOptions
{
    public PromptEntityOptions(string message) : base(message) { }

    public void SetRejectMessage(string message) { }

    public void AddAllowedClass(Type type, bool exactMatch) { }
}

public sealed class PromptKeywordOptions : PromptOptions
{
    public PromptKeywordOptions(string message) : base(message) { }

    /// <summary>A message with its keywords given as one string, apart by spaces.</summary>
    public PromptKeywordOptions(string message, string globalKeywords) : base(message)
    {
        foreach (var keyword in globalKeywords.Split(' ', StringSplitOptions.RemoveEmptyEntries)) Keywords.Add(keyword);
    }
}

public sealed class PromptDoubleOptions : PromptOptions
{
    public PromptDoubleOptions(string message) : base(message) { }

    public bool AllowNegative { get; set; }

    public bool AllowZero { get; set; }
}

public sealed class PromptSelectionOptions
{
    public string? MessageForAdding { get; set; }

    public bool AllowDuplicates { get; set; }
}
