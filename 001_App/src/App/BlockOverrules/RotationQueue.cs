/*
 * Passes a hook edit request to a command that runs later. Enqueue stores one request in a static
 * slot, replacing any earlier one, and sends the command string to the active document. The
 * command handler then calls TakePending, which empties the slot.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace App.BlockOverrules;

internal static class RotationQueue
{
    private static Request? _pending;

    internal sealed record Request(
        Document Document,
        ObjectId Source,
        bool Start,
        int Degrees,
        bool Flip);

    internal static void Enqueue(
        ObjectId id,
        bool start,
        int degrees,
        bool flip)
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        // The request is ignored unless there is an active document and the object belongs to that
        // document's database.
        if (document is null ||
            id.IsNull ||
            id.Database != document.Database)
            return;

        _pending = new Request(document, id, start, degrees, flip);
        document.SendStringToExecute("_.GALBETOR_ENDHOOK ", true, false, false);
    }

    internal static Request? TakePending()
    {
        var request = _pending;
        _pending = null;
        // The request is returned only if its document is still the active one; otherwise it is
        // lost, because the slot has already been cleared.
        return request?.Document ==
            Application.DocumentManager.MdiActiveDocument
            ? request
            : null;
    }
}
