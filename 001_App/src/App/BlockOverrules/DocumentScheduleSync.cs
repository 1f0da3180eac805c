/*
 * Marks attached AutoCAD documents as pending when entities change, when some commands end, or
 * when regulation rules change, then rebuilds any schedule block reference whose stored hash no
 * longer matches a freshly built schedule. Each stamped reference keeps a JSON record of its
 * selection, hash and last failure in an Xrecord in its extension dictionary, plus a link to a
 * block table. RunPendingUpdates takes the pending flag for one document and scans all layout
 * entities in one transaction. It builds each distinct table and selection pair once, repoints
 * changed references to a new block definition and rewrites their records. The static _running
 * flag stops reentry and keeps the refresh's own edits from marking the document again.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using App.BeamOutlines;
using GalbeTor.Cad;
using GalbeTor.Core.Detailing;
using GalbeTor.UI.Settings;

namespace App.BlockOverrules;

/// <summary>Safely regenerates document-local schedule blocks after edits.</summary>
internal static class DocumentScheduleSync
{
    /// <summary>
    /// Entry name of the Xrecord inside each reference's extension dictionary.
    /// </summary>
    private const string Key = "VELLAVIA_GALBETOR_SCHEDULE";
    /// <summary>
    /// Link name handed to BeamOutlineHelper to store and read the block-table id of a reference.
    /// </summary>
    private const string Source = "VELLAVIA_GALBETOR_SCHEDULE_SPACE";
    /// <summary>
    /// A set, so repeated marks for one document collapse into a single refresh.
    /// </summary>
    private static readonly HashSet<Document> Pending = [];
    /// <summary>
    /// Database events send the Database, so this map finds the document to mark; its keys also
    /// keep a database from being subscribed twice.
    /// </summary>
    private static readonly Dictionary<Database, Document> Documents = [];
    private static bool _running;

    /// <summary>
    /// Rule changes mark every attached document, since RegulationRules.Version is part of each
    /// hash.
    /// </summary>
    static DocumentScheduleSync() =>
        RegulationRules.Changed += () =>
        {
            foreach (var document in Documents.Values) Pending.Add(document);
        };

    internal static void AttachDocument(Document document)
    {
        // Removing before adding leaves exactly one handler even when a document is attached more
        // than once.
        document.CommandEnded -= CommandDone;
        document.CommandEnded += CommandDone;
        document.CommandCancelled -= CommandDone;
        document.CommandCancelled += CommandDone;
        document.CommandFailed -= CommandDone;
        document.CommandFailed += CommandDone;
        if (!Documents.ContainsKey(document.Database))
        {
            Documents.Add(document.Database, document);
            document.Database.ObjectModified += DatabaseChanged;
            document.Database.ObjectAppended += DatabaseChanged;
            document.Database.ObjectErased += DatabaseChanged;
        }
        // A newly attached document is marked so its schedules are checked on the first run.
        Pending.Add(document);
    }

    internal static void DetachDocument(Document document)
    {
        document.CommandEnded -= CommandDone;
        document.CommandCancelled -= CommandDone;
        document.CommandFailed -= CommandDone;
        // RunPendingUpdates does nothing for a document that is not pending, so a detached
        // document is not refreshed.
        Pending.Remove(document);
        if (Documents.Remove(document.Database))
        {
            document.Database.ObjectModified -= DatabaseChanged;
            document.Database.ObjectAppended -= DatabaseChanged;
            document.Database.ObjectErased -= DatabaseChanged;
        }
    }

    private static void DatabaseChanged(object sender, ObjectEventArgs args)
    {
        // Only entities count; changes to dictionaries, Xrecords and table records do not mark the
        // document.
        if (args.DBObject is Entity) DatabaseChanged(sender);
    }

    private static void DatabaseChanged(object sender, ObjectErasedEventArgs args)
    {
        if (args.DBObject is Entity) DatabaseChanged(sender);
    }

    private static void DatabaseChanged(object? sender)
    {
        // Edits made during a refresh, events from untracked databases and edits while the
        // document is replaying are ignored.
        if (!_running && sender is Database database &&
            Documents.TryGetValue(database, out var document) && !DocumentHistoryHooks.IsDocumentReplaying(document))
            Pending.Add(document);
    }

    private static void CommandDone(object sender, CommandEventArgs args)
    {
        if (sender is not Document document) return;
        // History reset commands clear the mark without refreshing.
        if (CommandGroupState.IsHistoryResetCommand(args.GlobalCommandName))
        {
            Pending.Remove(document);
            return;
        }
        // Any other command leaves the pending state as it is.
        if (CommandGroupState.IsUntrackedCommand(args.GlobalCommandName)) Pending.Add(document);
    }

    /// <summary>
    /// Any input change changes the 64-character hex digest; for example, switching the length unit
    /// forces a rebuild even when the schedule data is identical.
    /// </summary>
    private static string Hash(DrawingSchedule schedule) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            TextMeasurer.Fingerprint + GalbeTorSettingsStore.Load().LengthUnit + RegulationRules.Version +
            JsonSerializer.Serialize(schedule))));

    internal static void StampBlockReference(BlockReference reference, Transaction transaction,
        DrawingSchedule schedule, ObjectId table)
    {
        // A reference without a selection gets no record, so Read returns null for it and
        // refreshes skip it.
        if (schedule.Selection is null) return;
        Write(reference, transaction, new(1, schedule.Selection, Hash(schedule)));
        BeamOutlineHelper.SetLinkedId(reference, transaction, Source, table);
    }

    private static Record? Read(BlockReference reference, Transaction transaction)
    {
        // Null means the reference is not a stamped schedule.
        if (reference.ExtensionDictionary.IsNull) return null;
        var extension = (DBDictionary)transaction.GetObject(reference.ExtensionDictionary, OpenMode.ForRead);
        if (!extension.Contains(Key)) return null;
        var xrecord = (Xrecord)transaction.GetObject(extension.GetAt(Key), OpenMode.ForRead);
        // Chunks are joined in order to restore the JSON split by Write.
        using var buffer = xrecord.Data!;
        var record = JsonSerializer.Deserialize<Record>(string.Concat(buffer.AsArray().Select(v => (string)v.Value)));
        // Version 1 is the only one written; any other throws, and in RunPendingUpdates that
        // reaches the catch before record is set, so only an alert is attempted.
        if (record?.Version != 1) throw new FormatException("Unsupported schedule record version.");
        return record;
    }

    private static void Write(BlockReference reference, Transaction transaction, Record record)
    {
        // Callers may pass a reference opened for read.
        if (!reference.IsWriteEnabled) reference.UpgradeOpen();
        if (reference.ExtensionDictionary.IsNull) reference.CreateExtensionDictionary();
        var extension = (DBDictionary)transaction.GetObject(reference.ExtensionDictionary, OpenMode.ForWrite);
        Xrecord xrecord;
        if (extension.Contains(Key)) xrecord = (Xrecord)transaction.GetObject(extension.GetAt(Key), OpenMode.ForWrite);
        else
        {
            xrecord = new();
            extension.SetAt(Key, xrecord);
            transaction.AddNewlyCreatedDBObject(xrecord, true);
        }
        var json = JsonSerializer.Serialize(record);
        // Splits the JSON into text values of at most 1000 characters; for example, 2350
        // characters give (2350+999)/1000 = 3 chunks of 1000, 1000 and 350.
        var buffer = new ResultBuffer([..Enumerable.Range(0, (json.Length + 999) / 1000)
            .Select(i => new TypedValue((int)DxfCode.Text, json.Substring(i * 1000, Math.Min(1000, json.Length - i * 1000))))]);
        try { xrecord.Data = buffer; }
        finally { buffer.Dispose(); }
    }

    internal static void QueueDocumentUpdate(Document document)
    {
        // If a refresh is already running, the document stays pending for a later call.
        Pending.Add(document);
        RunPendingUpdates(document);
    }

    internal static void RunPendingUpdates(Document document)
    {
        // Remove returns false when the document is not pending, so each mark is consumed by
        // exactly one run.
        if (_running || !Pending.Remove(document)) return;
        _running = true;
        try
        {
            using var tr = document.Database.TransactionManager.StartTransaction();
            var blocks = (BlockTable)tr.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
            var layouts = new List<ObjectId>();
            // Only entities owned directly by layouts are scanned, not those nested in other block
            // definitions.
            foreach (ObjectId id in blocks)
                if (((BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)).IsLayout)
                    layouts.AddRange(((BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)).Cast<ObjectId>());
            // References sharing a table and selection reuse one built schedule.
            var recalculated = new Dictionary<(ObjectId Table, ScheduleSelection), DrawingSchedule>();
            var changes = 0;
            foreach (var id in layouts)
            {
                if (id.IsErased || tr.GetObject(id, OpenMode.ForRead) is not BlockReference reference) continue;
                Record? record = null;
                try
                {
                    record = Read(reference, tr);
                    if (record is null) continue;
                    // A locked layer is treated as a failure, so the user gets a message and an
                    // alert.
                    if (((LayerTableRecord)tr.GetObject(reference.LayerId, OpenMode.ForRead)).IsLocked)
                        throw new InvalidOperationException("Refresh was skipped because the schedule layer is locked.");
                    var table = BeamOutlineHelper.GetLinkedId(reference, tr, Source);
                    if (table.IsNull || !table.IsValid || table.IsErased)
                        throw new InvalidOperationException("Refresh was skipped because its block-table scope is missing.");
                    var key = (table, record.Selection);
                    if (!recalculated.TryGetValue(key, out var schedule))
                        recalculated[key] = schedule = GalbeTorCommands.BuildDrawingSchedule(document, record.Selection, table);
                    var hash = Hash(schedule);
                    // A stored failure forces a rebuild even when the hash matches, which replaces
                    // the block that holds the alert.
                    if (hash == record.Hash && record.Failure is null) continue;
                    // A new block definition is made and the reference repointed to it instead of
                    // editing the old one.
                    var owner = ScheduleSheet.CreateScheduleBlock(document.Database, tr, schedule);
                    reference.UpgradeOpen();
                    reference.BlockTableRecord = owner;
                    Write(reference, tr, record with { Hash = hash, Failure = null });
                    changes++;
                }
                catch (Exception ex)
                {
                    document.Editor.WriteMessage($"GalbeTor schedule refresh failed for {reference.Handle}: {ex.Message}");
                    try
                    {
                        // Opened for write even on a locked layer, so the alert can still be
                        // added.
                        var owner = (BlockTableRecord)tr.GetObject(reference.BlockTableRecord, OpenMode.ForWrite, false, true);
                        // The alert is added only when no MText in the block starts with
                        // ScheduleSheet.ELine.
                        if (!owner.Cast<ObjectId>().Any(w => !w.IsErased && tr.GetObject(w, OpenMode.ForRead) is MText text &&
                            text.Contents.StartsWith(ScheduleSheet.ELine, StringComparison.Ordinal)))
                        {
                            var alert = new MText { Location = new(0, 20, 0), TextHeight = 5, Width = 300,
                                Contents = "The schedule could not be refreshed. Please fix the error or remove this schedule.",
                                ColorIndex = 1, BackgroundFill = true, UseBackgroundColor = true };
                            alert.SetDatabaseDefaults(document.Database);
                            // Set again after SetDatabaseDefaults, which resets the color to the
                            // database default.
                            alert.ColorIndex = 1;
                            alert.LayerId = GalbeTorCommands.EnsureLayer(document.Database, tr, GalbeTorLayers.Schedule, true, LineWeight.ByLineWeightDefault);
                            owner.AppendEntity(alert); tr.AddNewlyCreatedDBObject(alert, true); changes++;
                        }
                        // Errors raised before a record was read leave no record to update.
                        if (record is not null)
                        {
                            Write((BlockReference)tr.GetObject(id, OpenMode.ForWrite, false, true),
                                tr, record with { Failure = ex.Message });
                            changes++;
                        }
                    }
                    catch (Exception alertEx)
                    {
                        document.Editor.WriteMessage("GalbeTor schedule refresh alert failed: " + alertEx.Message);
                    }
                }
            }
            // With no changes the transaction is disposed without a commit.
            if (changes > 0)
            {
                tr.Commit(); PendingRefreshQueue.MarkRefresh(document.Database);
            }
        }
        catch (Exception ex) { document.Editor.WriteMessage("GalbeTor schedule refresh stopped: " + ex.Message); }
        finally { _running = false; }
    }

    /// <summary>
    /// Failure is init-only so that with-expressions can set or clear it while copying the record.
    /// </summary>
    private sealed record Record(int Version, ScheduleSelection Selection, string Hash)
    {
        public string? Failure { get; init; }
    }
}
