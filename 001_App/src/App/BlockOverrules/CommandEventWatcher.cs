using System.Collections.Generic;
using App.BeamOutlines;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Localization;

namespace App.BlockOverrules;

internal static class CommandEventWatcher
{
    /// <summary>
    /// Keyed by document, so repeated relevant commands collapse into one pending entry per
    /// drawing.
    /// </summary>
    private static readonly HashSet<Document> Pending = new HashSet<Document>();

    /// <summary>Hooks a document's command-completion events.</summary>
    internal static void Subscribe(Document doc)
    {
        doc.CommandEnded += OnCommandEnded;
        // Cancelled and failed commands share the handler, so pending state is tracked whatever
        // way the command ends.
        doc.CommandCancelled += OnCommandEnded;
        doc.CommandFailed += OnCommandEnded;
    }

    /// <summary>Unhooks a document and drops its pending-command entry.</summary>
    internal static void Unsubscribe(Document doc)
    {
        doc.CommandEnded -= OnCommandEnded;
        doc.CommandCancelled -= OnCommandEnded;
        doc.CommandFailed -= OnCommandEnded;
        Pending.Remove(doc);
    }

    /// <summary>Drops a document's pending-command entry without unhooking it.</summary>
    internal static void Forget(Document doc) => Pending.Remove(doc);

    private static void OnCommandEnded(object sender, CommandEventArgs e)
    {
        if (sender is not Document doc) return;

        // A history-reset command discards any pending entry, so nothing is committed across the
        // reset.
        if (CommandGroupState.IsHistoryResetCommand(e.GlobalCommandName))
        {
            Pending.Remove(doc);
        }
        else if (CommandGroupState.IsUntrackedCommand(e.GlobalCommandName)
                 || CommandGroupState.NormalizeName(e.GlobalCommandName) == Messages.hs())
        {
            Pending.Add(doc);
        }
    }

    /// <summary>
    /// Acts on a pending command once the command has fully ended: if the cross sections
    /// changed, commit them and queue a refresh of the drawing.
    /// </summary>
    internal static void CommitPending(Document doc)
    {
        if (!LicenseGuard.AllowsRuntime) return;
        // Remove returns false when nothing is pending, so each entry is committed at most once. A
        // replaying document still loses its entry.
        if (!Pending.Remove(doc) || DocumentHistoryHooks.IsDocumentReplaying(doc)) return;

        try
        {
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Commit only when at least one section changed. Otherwise the transaction is
                // disposed uncommitted and rolls back.
                if (CrossSectionLinks.RefreshCrossSections(doc.Database, tr) > 0)
                {
                    tr.Commit();
                    PendingRefreshQueue.MarkRefresh(doc.Database);
                }
            }
        }
        catch (System.Exception ex)
        {
            // Errors are reported on the command line instead of escaping into the host's event
            // processing.
            doc.Editor.WriteMessage(Messages.hT() + ex.Message);
        }
    }
}
