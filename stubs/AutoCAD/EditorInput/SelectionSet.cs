// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput;

/// <summary>The objects a selection answered.</summary>
public sealed class SelectionSet
{
    private readonly ObjectId[] _ids;

    internal SelectionSet(ObjectId[] ids) => _ids = ids;

    public ObjectId[] GetObjectIds() => _ids.ToArray();
}

/// <summary>The filter a selection prompt is given; the stand-in takes the answer as given and does not apply it.</summary>
public sealed class SelectionFilter
{
    public SelectionFilter(TypedValue[] value) { }
}
