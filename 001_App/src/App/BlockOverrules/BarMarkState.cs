using App.BeamOutlines;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace App.BlockOverrules;

/// <summary>
/// The double-click hook: a double-click on one bar or bar mark of an attached drawing is kept as
/// that drawing's pending selection, and GALBETOR_EDIT is sent to take it through TryGetImplied.
/// </summary>
internal static class BarMarkState
{
    /// <summary>The attached drawings, each with its double-clicked object awaiting GALBETOR_EDIT.</summary>
    private static readonly Dictionary<Document, ObjectId?> Pending = new();
    private static bool _attached;

    internal static string Status =>
        (_attached ? "attached" : "detached") + ", " + Pending.Count + " drawing(s), " + Pending.Count(p => p.Value is not null) + " pending";

    internal static void Attach()
    {
        if (_attached) return;
        _attached = true;
        Application.BeginDoubleClick += OnBeginDoubleClick;
    }

    internal static void Attach(Document document) => Pending.TryAdd(document, null);

    internal static void Detach()
    {
        if (!_attached) return;
        Application.BeginDoubleClick -= OnBeginDoubleClick;
        Pending.Clear();
        _attached = false;
    }

    /// <summary>
    /// True when the drawing has a pending double-click, which is taken; the id is null when the
    /// object was erased since.
    /// </summary>
    internal static bool TryGetImplied(Document document, out ObjectId id)
    {
        id = ObjectId.Null;
        if (!Pending.TryGetValue(document, out var pending) || pending is not { } value) return false;
        Pending[document] = null;
        if (value.IsValid && !value.IsErased) id = value;
        return true;
    }

    private static void OnBeginDoubleClick(object? sender, BeginDoubleClickEventArgs e)
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is null || !Pending.ContainsKey(document)) return;
        // The host puts the double-clicked object in the pickfirst set.
        var selection = document.Editor.SelectImplied();
        if (selection.Status != PromptStatus.OK || selection.Value.GetObjectIds() is not [var id]) return;
        using (var transaction = document.Database.TransactionManager.StartTransaction())
        {
            var entity = transaction.GetObject(id, OpenMode.ForRead);
            // Anything else keeps the host's own double-click edit.
            if (!(entity is Polyline polyline && BarCurveStorage.HasDocument(polyline, transaction)
                  || entity is Entity mark && MarkPlacement.IsBarMarkBlock(mark, transaction))) return;
        }
        Pending[document] = id;
        document.SendStringToExecute("GALBETOR_EDIT ", true, false, false);
    }
}
