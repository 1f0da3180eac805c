/*
 * Hooks a document's command events to keep bar data consistent after edits. Attach wires
 * watchers, installs overrules and subscribes four command handlers. Detach removes the
 * per-document hooks and clears the state kept for that document and its database. When
 * OnCommandWillStart sees a command accepted by IsSnapshotCommand, it stores a BarCurveSync
 * snapshot in Snapshots. The matching end, cancel or failure removes that snapshot and passes it
 * to Repair for reconciliation. Another set of command names triggers a slab rebar, section and
 * layout refresh when they end.
 */
using App.BeamOutlines;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Localization;
using GalbeTor.UI.Settings;

namespace App.BlockOverrules;

internal static class DocumentCommandTracker
{
    internal static void Attach(Document document)
    {
        ErrorLogger.Log(Messages.Ix(), null);
        DocumentHistoryHooks.AttachDocument(document);
        CommandWatcher.Subscribe(document);
        // Unsubscribing first means a repeated Attach on the same document leaves one
        // subscription, not two. The -= then += pairs below follow the same pattern for the
        // command events.
        CommandEventWatcher.Unsubscribe(document);
        CommandEventWatcher.Subscribe(document);
        DocumentScheduleSync.AttachDocument(document);
        ErrorLogger.Log(Messages.IY(), null);
        DistributionGripOverrule.InstallOverrules();
        CacheWarmer.Warm();
        ErrorLogger.Log(Messages.Iy(), null);
        ErrorLogger.Log(Messages.IZ(), null);
        BlockReferenceOverrule.Install();
        ErrorLogger.Log(Messages.Iz(), null);
        ErrorLogger.Log(Messages.iA(), null);
        SlabRebarGripOverrule.Install();
        ErrorLogger.Log(Messages.ia(), null);
        BarEndHookGripOverrule.Install();
        document.CommandWillStart -= OnCommandWillStart;
        document.CommandEnded -= OnCommandEnded;
        document.CommandCancelled -= OnCommandCancelled;
        document.CommandFailed -= OnCommandFailed;
        document.CommandWillStart += OnCommandWillStart;
        document.CommandEnded += OnCommandEnded;
        document.CommandCancelled += OnCommandCancelled;
        document.CommandFailed += OnCommandFailed;
    }

    internal static void Detach(Document document)
    {
        DocumentHistoryHooks.DetachDocument(document);
        CommandWatcher.Unsubscribe(document);
        CommandEventWatcher.Unsubscribe(document);
        DocumentScheduleSync.DetachDocument(document);
        document.CommandWillStart -= OnCommandWillStart;
        document.CommandEnded -= OnCommandEnded;
        document.CommandCancelled -= OnCommandCancelled;
        document.CommandFailed -= OnCommandFailed;
        // Drops the snapshot and any pending queue entries for this database, so nothing is kept
        // for a document that is being detached.
        Snapshots.Remove(document);
        PendingRefreshQueue.ForgetDatabase(document.Database);
        RebarUpdateQueue.ClearPending(document.Database);
    }

    private static bool IsSnapshotCommand(string commandName)
    {
        // Leading underscores and dots are stripped and case is ignored, so "_.move" and "MOVE"
        // compare equal.
        var name = commandName.TrimStart('_', '.').ToUpperInvariant();
        return name == Messages.iB()
            || name == Messages.ib()
            || name == Messages.iC()
            || name == Messages.ic()
            || name == Messages.iD()
            || name == Messages.id()
            || name == Messages.iE()
            || name == Messages.ie()
            || name == Messages.@if()
            || name == Messages.iG()
            || name == Messages.iF()
            || name == Messages.ig()
            || name == Messages.iH()
            || name == Messages.ih();
    }

    private static void OnCommandWillStart(object? sender, CommandEventArgs e)
    {
        if (sender is not Document document)
        {
            return;
        }

        // A history-reset command discards the snapshot and the pending queue entries instead of
        // capturing a new snapshot.
        if (CommandGroupState.IsHistoryResetCommand(e.GlobalCommandName))
        {
            Snapshots.Remove(document);
            PendingRefreshQueue.ForgetDatabase(document.Database);
            RebarUpdateQueue.ClearPending(document.Database);
            return;
        }

        if (!IsSnapshotCommand(e.GlobalCommandName))
        {
            return;
        }

        // The earlier snapshot is cleared first, so a failed capture below leaves no stale state
        // for the command's end to reconcile.
        Snapshots.Remove(document);

        try
        {
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                // These calls run and are committed in their own transaction before the snapshot
                // is captured.
                MarkPlacement.EnsureRegApp(document.Database, transaction);
                DistributionGripOverrule.EnsureRegApp(document.Database, transaction);
                SlabRebarPlacement.EnsureRegisteredApp(document.Database, transaction);
                transaction.Commit();
            }

            Snapshots[document] = BarCurveSync.CaptureSnapshot(document.Database);
        }
        catch (Exception exception)
        {
            // A failure is written to the command line and leaves no snapshot, so the end of the
            // command does no reconciling.
            document.Editor.WriteMessage(Messages.iI() + exception.Message);
        }
    }

    private static void OnCommandCancelled(object? sender, CommandEventArgs e) => RepairUnfinishedMutation(sender, e);

    private static void OnCommandFailed(object? sender, CommandEventArgs e) => RepairUnfinishedMutation(sender, e);

    private static void RepairUnfinishedMutation(object? sender, CommandEventArgs e)
    {
        if (sender is not Document document || !IsSnapshotCommand(e.GlobalCommandName))
        {
            return;
        }

        // Removing the entry here means each snapshot is reconciled at most once, whichever of
        // end, cancel or failure arrives.
        if (!Snapshots.Remove(document, out var before))
        {
            return;
        }

        Repair(document, before);
    }

    private static void OnCommandEnded(object? sender, CommandEventArgs e)
    {
        // Without runtime permission the handler returns before removing any snapshot, so the
        // entry stays in Snapshots until the next capture, reset or Detach.
        if (!LicenseGuard.AllowsRuntime)
        {
            return;
        }

        if (sender is not Document document)
        {
            return;
        }

        if (IsSnapshotCommand(e.GlobalCommandName))
        {
            if (Snapshots.Remove(document, out var snapshot))
            {
                Repair(document, snapshot);
            }

            return;
        }

        var commandName = e.GlobalCommandName.TrimStart('_', '.').ToUpperInvariant();
        if (CommandGroupState.IsHistoryResetCommand(commandName))
        {
            // After a history reset, the database is only marked for refresh and no refreshers
            // run.
            PendingRefreshQueue.MarkRefresh(document.Database);
            return;
        }

        if (commandName != Messages.ii()
            && commandName != Messages.iJ()
            && commandName != Messages.ij()
            && commandName != Messages.iK()
            && commandName != Messages.ik()
            && commandName != Messages.iL())
        {
            return;
        }

        try
        {
            using var transaction = document.Database.TransactionManager.StartTransaction();
            // The three refreshers return counts that are summed. The transaction is committed and
            // a refresh marked only when the sum is above 0; otherwise disposing the transaction
            // discards its changes.
            var changed = SlabRebarPlacement.UpdateSlabRebars(
                    (BlockTableRecord)transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForRead),
                    transaction,
                    GalbeTorSettingsStore.Load())
                + BarSectionDrawing.RefreshSectionBlocks(document.Database, transaction)
                + MarkPlacement.RefreshAllLayouts(document.Database, transaction, null);
            if (changed > 0)
            {
                transaction.Commit();
                PendingRefreshQueue.MarkRefresh(document.Database);
            }
        }
        catch (Exception exception)
        {
            // Errors are reported on the command line instead of being rethrown out of the event
            // handler.
            document.Editor.WriteMessage(Messages.il() + exception.Message);
        }
    }

    private static void Repair(Document document, BarCurveSync.SnapshotState before)
    {
        if (!LicenseGuard.AllowsRuntime)
        {
            return;
        }

        try
        {
            // Only primaryChanges schedules a refresh, while either count above 0 reports both
            // counts on the command line.
            var (primaryChanges, secondaryChanges) = BarCurveSync.ReconcileDocument(document, before);
            if (primaryChanges > 0)
            {
                PendingRefreshQueue.MarkRefresh(document.Database);
            }

            if (primaryChanges > 0 || secondaryChanges > 0)
            {
                document.Editor.WriteMessage($"{Messages.iM()}{primaryChanges}{Messages.im()}{secondaryChanges}{Messages.iN()}");
            }
        }
        catch (Exception exception)
        {
            // Like the other handlers, failures are written to the command line and not rethrown.
            document.Editor.WriteMessage(Messages.@in() + exception.Message);
        }
    }

    internal static void SelectBarMarkImplied(Document document)
    {
        var result = document.Editor.SelectImplied();
        if (result.Status != PromptStatus.OK)
        {
            return;
        }

        // Invalid and erased ids are dropped before any object is opened.
        var selected = result.Value.GetObjectIds()
            .Where(id => id.IsValid && !id.IsErased)
            .ToArray();
        if (selected.Length == 0)
        {
            return;
        }

        var changed = false;
        using (var transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
        {
            // Any stops at the first block reference that has anchor points or a boundary
            // polyline. The read-only transaction is never committed.
            changed = selected.Any(id =>
            {
                if (transaction.GetObject(id, OpenMode.ForRead) is not BlockReference reference)
                {
                    return false;
                }

                return MarkPlacement.TryGetAnchorPoints(reference, transaction, out _)
                    || SlabRebarPlacement.GetBoundaryPolyline(reference, transaction) is not null;
            });
        }

        if (!changed)
        {
            return;
        }

        // Clearing and then setting the same ids re-applies the pickfirst selection, but only when
        // it holds at least one matching block.
        document.Editor.SetImpliedSelection(Array.Empty<ObjectId>());
        document.Editor.SetImpliedSelection(selected);
    }

    /// <summary>
    /// Keyed by document, this holds at most one snapshot per document, taken when a snapshot
    /// command starts.
    /// </summary>
    private static readonly Dictionary<Document, BarCurveSync.SnapshotState> Snapshots = new();
}
