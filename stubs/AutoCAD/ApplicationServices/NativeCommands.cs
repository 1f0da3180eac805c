// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices;

/// <summary>
/// AutoCAD's own COPY and MOVE, which the plug-in sends by name. Each works on the active drawing:
/// the pick-first set (else a selection answer), a base point and a second point. COPY appends
/// copies moved by the two points, with their XData and extension dictionaries; MOVE moves the
/// objects themselves.
/// </summary>
internal static class NativeCommands
{
    /// <summary>The native command of that name; null when the stand-in has none.</summary>
    internal static MethodInfo? Find(string name) =>
        typeof(NativeCommands).GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
            .FirstOrDefault(m => m.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName == name);

    [CommandMethod("COPY")]
    private static void Copy() => Run(true);

    [CommandMethod("MOVE")]
    private static void Move() => Run(false);

    private static void Run(bool copy)
    {
        var document = Application.DocumentManager.MdiActiveDocument!;
        var editor = document.Editor;
        var selection = editor.SelectImplied();
        if (selection.Status != PromptStatus.OK) selection = editor.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nSelect objects: " });
        if (selection.Status != PromptStatus.OK) return;
        var from = editor.GetPoint("\nSpecify base point: ");
        if (from.Status != PromptStatus.OK) return;
        var to = editor.GetPoint("\nSpecify second point: ");
        if (to.Status != PromptStatus.OK) return;
        editor.SetImpliedSelection([]);
        var displacement = Geometry.Matrix3d.Displacement(to.Value - from.Value);
        using var transaction = document.Database.TransactionManager.StartTransaction();
        foreach (var id in selection.Value.GetObjectIds())
        {
            var entity = (Entity)transaction.GetObject(id, copy ? OpenMode.ForRead : OpenMode.ForWrite);
            if (copy)
            {
                var source = entity;
                entity = (Entity)source.Clone();
                ((BlockTableRecord)transaction.GetObject(source.OwnerId, OpenMode.ForWrite)).AppendEntity(entity);
                transaction.AddNewlyCreatedDBObject(entity, true);
                if (!source.ExtensionDictionary.IsNull) CopyEntries(source, entity, transaction);
            }
            entity.TransformBy(displacement);
        }
        transaction.Commit();
    }

    /// <summary>Gives the copy an extension dictionary holding copies of the source's entries.</summary>
    private static void CopyEntries(DBObject source, DBObject copy, Transaction transaction)
    {
        copy.CreateExtensionDictionary();
        var from = (DBDictionary)transaction.GetObject(source.ExtensionDictionary, OpenMode.ForRead);
        var to = (DBDictionary)transaction.GetObject(copy.ExtensionDictionary, OpenMode.ForWrite);
        foreach (var entry in from)
        {
            var value = (DBObject)transaction.GetObject(from.GetAt(entry.Key), OpenMode.ForRead).Clone();
            to.SetAt(entry.Key, value);
            transaction.AddNewlyCreatedDBObject(value, true);
        }
    }
}
