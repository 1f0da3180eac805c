/*
 * Tracks AutoCAD documents and records which ones have had drawing entities changed, so that a
 * later refresh pass resyncs details, bar mark layouts and dimensions only for those documents.
 * Attach subscribes to command and database events. Modified or erased entities, and appended
 * dimensions, mark the owning document pending. A history-reset command, or any command ending
 * during replay, clears that mark. RefreshDocument consumes the mark and applies all updates in
 * one transaction. All state is static and shared across every document.
 */
using System;
using System.Collections.Generic;
using App.BlockOverrules;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Localization;
using GalbeTor.Core.Detailing;
using GalbeTor.UI.Settings;

namespace App.BeamOutlines
{
    internal static class DocumentWatcher
    {
        /// <summary>
        /// Because Add and Remove report membership, Attach and Detach are idempotent and handlers
        /// are never subscribed twice.
        /// </summary>
        private static readonly HashSet<Document> Tracked = new HashSet<Document>();
        /// <summary>
        /// Documents whose entity changes still await RefreshDocument.
        /// </summary>
        private static readonly HashSet<Document> Pending = new HashSet<Document>();
        /// <summary>
        /// Set while RefreshDocument runs, so the edits it makes itself do not mark the document
        /// pending again.
        /// </summary>
        private static bool _refreshing;

        internal static void Attach(Document document)
        {
            if (!Tracked.Add(document))
            {
                return;
            }

            document.CommandEnded += CommandFinished;
            document.CommandCancelled += CommandFinished;
            document.CommandFailed += CommandFinished;
            document.Database.ObjectModified += OnObjectChanged;
            document.Database.ObjectAppended += OnObjectAppended;
            document.Database.ObjectErased += OnObjectChanged;
        }

        internal static void Detach(Document document)
        {
            if (!Tracked.Remove(document))
            {
                return;
            }

            document.CommandEnded -= CommandFinished;
            document.CommandCancelled -= CommandFinished;
            document.CommandFailed -= CommandFinished;
            document.Database.ObjectModified -= OnObjectChanged;
            document.Database.ObjectAppended -= OnObjectAppended;
            document.Database.ObjectErased -= OnObjectChanged;
            // Drops any pending mark so a detached document is never refreshed later.
            Pending.Remove(document);
        }

        internal static void MarkPending(Document document)
        {
            // Changes made while the document is replaying its history are not recorded.
            if (!DocumentHistoryHooks.IsDocumentReplaying(document))
            {
                Pending.Add(document);
            }
        }

        internal static void ClearPending(Document document)
        {
            Pending.Remove(document);
        }

        private static void CommandFinished(
            object? sender,
            CommandEventArgs e)
        {
            // Pending changes are discarded rather than refreshed after a history-reset command,
            // or after any command that ends during replay.
            if (sender is Document document
                && (CommandGroupState.IsHistoryResetCommand(e.GlobalCommandName)
                    || DocumentHistoryHooks.IsDocumentReplaying(document)))
            {
                Pending.Remove(document);
            }
        }

        private static void OnObjectChanged(
            object? sender,
            ObjectEventArgs e)
        {
            MarkChanged(sender, e.DBObject);
        }

        private static void OnObjectChanged(
            object? sender,
            ObjectErasedEventArgs e)
        {
            MarkChanged(sender, e.DBObject);
        }

        private static void MarkChanged(
            object? sender,
            DBObject objectChanged)
        {
            // Only entities count, and viewports are excluded, so non-entity objects never trigger
            // a refresh.
            if (_refreshing
                || objectChanged is not Entity || objectChanged is Viewport)
            {
                return;
            }

            // The sender is the Database that raised the event, so the tracked document is matched
            // by reference to its Database.
            foreach (Document document in Tracked)
            {
                if (ReferenceEquals(document.Database, sender))
                {
                    MarkPending(document);
                }
            }
        }

        private static void OnObjectAppended(
            object? sender,
            ObjectEventArgs e)
        {
            // Of all appended objects, only dimensions mark the document; other new entities are
            // ignored.
            if (e.DBObject is Dimension)
            {
                OnObjectChanged(sender, e);
            }
        }

        internal static void RefreshDocument(Document document)
        {
            // Without a runtime licence the method returns early and the pending mark is kept.
            if (!LicenseGuard.AllowsRuntime)
            {
                return;
            }

            if (DocumentHistoryHooks.IsDocumentReplaying(document))
            {
                Pending.Remove(document);
                return;
            }

            // Pending.Remove both tests the mark and consumes it, and a re-entrant call during a
            // refresh returns at once.
            if (_refreshing || !Pending.Remove(document))
            {
                return;
            }

            _refreshing = true;
            try
            {
                using var transaction = document.Database.TransactionManager.StartTransaction();
                GalbeTorSettings settings = GalbeTorSettingsStore.Load();
                bool changed = DetailScaleHelper.SyncAllDetails(
                    document.Database,
                    transaction,
                    settings,
                    false);
                // Bar mark layouts are redrawn only when detail scales actually changed.
                if (changed)
                {
                    MarkPlacement.RefreshAllLayouts(document.Database, transaction, (BarMarkStyle)null);
                }

                // Dimension realignment always runs, and its result is ORed into the change flag.
                changed |= DimensionRealigner.RealignDimensions(
                    document.Database,
                    transaction);
                // With no change the transaction is disposed uncommitted, so nothing is written to
                // the drawing.
                if (changed)
                {
                    transaction.Commit();
                    PendingRefreshQueue.MarkRefresh(document.Database);
                }
            }
            catch (Exception ex)
            {
                // The pending mark was already consumed, so a failed refresh is not retried until
                // the next entity change.
                document.Editor.WriteMessage(
                    Messages.AutomaticRebarFilletFailedPrefix() + ex.Message);
            }
            finally
            {
                // Reset in finally so that an exception cannot leave change tracking suppressed.
                _refreshing = false;
            }
        }
    }
}
