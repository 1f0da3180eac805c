using System;
using System.Collections.Generic;
using App.BlockOverrules;
using Autodesk.AutoCAD.ApplicationServices;

namespace App.BeamOutlines;

/// <summary>
/// Watches a document for finished commands that may have changed geometry
/// and refreshes the section callouts and rebar annotations afterwards.
///
/// <para>We watch <c>CommandEnded</c> (plus cancelled and failed commands)
/// so that a refresh is requested once per completed command. The refresh
/// itself runs later in <see cref="Flush"/>.</para>
/// </summary>
internal static class CommandWatcher
{
    /// <summary>
    /// Removing each handler before adding it keeps repeated Subscribe calls from attaching it
    /// twice, so one command never fires the handler more than once.
    /// </summary>
    internal static void Subscribe(Document doc)
    {
        doc.CommandEnded -= OnCommandEnded;
        doc.CommandEnded += OnCommandEnded;
        doc.CommandCancelled -= OnCommandEnded;
        doc.CommandCancelled += OnCommandEnded;
        doc.CommandFailed -= OnCommandEnded;
        doc.CommandFailed += OnCommandEnded;
    }

    internal static void Unsubscribe(Document doc)
    {
        doc.CommandEnded -= OnCommandEnded;
        doc.CommandCancelled -= OnCommandEnded;
        doc.CommandFailed -= OnCommandEnded;
        // Dropping the pending entry keeps the set from holding on to a closed document.
        Pending.Remove(doc);
    }

    internal static void Forget(Document doc) => Pending.Remove(doc);

    private static void OnCommandEnded(object sender, CommandEventArgs e)
    {
        if (sender is not Document doc)
        {
            return;
        }

        string cmd = CommandGroupState.NormalizeName(e.GlobalCommandName);

        // A history reset discards any request already pending for the document.
        if (CommandGroupState.IsHistoryResetCommand(cmd))
        {
            Pending.Remove(doc);
            return;
        }

        if (IsEditCommand(cmd) || cmd.StartsWith(Localization.Messages.JF()))
        {
            Pending.Add(doc);
        }
    }

    /// <summary>
    /// True for the editing commands after which a refresh is requested.
    /// </summary>
    private static bool IsEditCommand(string cmd) =>
        cmd != null
        && (cmd == Localization.Messages.ig()
            || cmd == Localization.Messages.ic()
            || cmd == Localization.Messages.iC()
            || cmd == Localization.Messages.iH()
            || cmd == Localization.Messages.JJ()
            || cmd == Localization.Messages.ib()
            || cmd == Localization.Messages.iK()
            || cmd == Localization.Messages.iB());

    private static readonly HashSet<Document> Pending = new();

    internal static void Flush(Document doc, bool regenNow)
    {
        // While history is replayed, the pending mark is dropped rather than kept, so no refresh
        // runs for replayed changes.
        if (DocumentHistoryHooks.IsDocumentReplaying(doc))
        {
            Pending.Remove(doc);
            return;
        }
        // Remove returns false when nothing is pending, so a second Flush for the same document
        // does no work; _running also blocks a nested Flush started while the refresh is still in
        // progress.
        if (_running || !Pending.Remove(doc))
        {
            return;
        }

        _running = true;
        try
        {
            using var tr = doc.Database.TransactionManager.StartTransaction();
            int n = SectionCalloutFactory.RefreshCallouts(doc.Database, tr, null)
                  + ConstructiveRebarDimensioner.CleanupAnnotations(doc.Database, tr);
            // The transaction is committed only when something changed; otherwise it is disposed
            // uncommitted and no regen or queued refresh happens.
            if (n > 0)
            {
                tr.Commit();
                if (regenNow) doc.Editor.Regen();
                else PendingRefreshQueue.MarkRefresh(doc.Database);
            }
        }
        catch (Exception ex)
        {
            // Never throw back into AutoCAD.
            doc.Editor.WriteMessage(Localization.Messages.Ni() + ex.Message);
        }
        finally
        {
            // Cleared in finally so that a failed refresh does not block every later Flush.
            _running = false;
        }
    }

    private static bool _running;
}
