/*
 * Queues slab rebar updates per database and runs them for one document at a time. MarkPending
 * flags a database. ProcessPending consumes that flag, opens a transaction on the current space,
 * updates slab rebars only when a slab rebar outline is present, commits only when the update
 * reports changes, and then queues a display refresh. A single static flag blocks re-entry while
 * any update runs, whichever database it belongs to.
 */
using System.Collections.Concurrent;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using App.BlockOverrules;
using Localization;
using GalbeTor.UI.Settings;

namespace App.BeamOutlines;

internal static partial class RebarUpdateQueue
{
    /// <summary>
    /// Shared by every document, so a running update for one database also postpones processing for
    /// another.
    /// </summary>
    private static bool _running;

    internal static void MarkPending(Database database) => Pending[database] = 0;

    internal static void ClearPending(Database database) => Pending.TryRemove(database, out _);

    internal static void ProcessPending(Document document)
    {
        // While the document is replaying, the flag is dropped instead of processed, so no update
        // runs for that state.
        if (DocumentHistoryHooks.IsDocumentReplaying(document))
        {
            ClearPending(document.Database);
            return;
        }
        // TryRemove checks and clears the flag in one step, so repeated calls do nothing until it
        // is marked again; a call made during a running update returns before removing it, so the
        // flag stays for later.
        if (_running || !Pending.TryRemove(document.Database, out _)) return;
        _running = true;
        try
        {
            var holder = new TransactionHolder
            {
                Transaction = document.Database.TransactionManager.StartTransaction()
            };
            using (holder.Transaction)
            {
                var space = (BlockTableRecord)holder.Transaction.GetObject(
                    document.Database.CurrentSpaceId, OpenMode.ForRead);
                // `Any` short-circuits, so UpdateSlabRebars runs only when the space holds an
                // outline; without Commit, disposing the transaction discards its work.
                if (space.Cast<ObjectId>().Any(holder.IsSlabRebarOutline) &&
                    SlabRebarPlacement.UpdateSlabRebars(space, holder.Transaction, GalbeTorSettingsStore.Load()) > 0)
                    holder.Transaction.Commit();
                // The refresh is queued whether or not anything was committed.
                PendingRefreshQueue.MarkRefresh(document.Database);
            }
        }
        catch (System.Exception exception)
        {
            // Failures are reported on the command line and not rethrown, and the finally block
            // still clears the running flag.
            document.Editor.WriteMessage(Messages.SlabAutoUpdateFailed() + exception.Message);
        }
        finally { _running = false; }
    }

    /// <summary>
    /// Used as a concurrent set; the stored byte is never read.
    /// </summary>
    private static readonly ConcurrentDictionary<Database, byte> Pending = new();

    private sealed partial class TransactionHolder
    {
        public Transaction Transaction = null!;
    }
}
