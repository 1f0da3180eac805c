/*
 * Checks the bar polylines in a database's current space for duplicate entity ids and duplicate
 * marks, and queues block references whose marks need updating. CheckDatabase reads every polyline
 * that carries a bar document inside one read transaction. It keeps the first handle seen for each
 * id and each mark, and reports every later clash against that first handle. PendingRefreshQueue
 * keeps two static concurrent sets: object ids awaiting a mark update, and databases flagged for
 * refresh. MarkPending fills both sets, RunPendingRefresh drains one document's ids, and
 * ForgetDatabase drops a database's entries.
 */
using App.BeamOutlines;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using global::System.Collections.Concurrent;
using global::System.Diagnostics;

namespace App.BlockOverrules;

internal static class DuplicateBarChecker
{
    /// <summary>
    /// Only polylines with a stored document are counted in Checked. Ids and marks are compared
    /// ignoring case, so "a1" and "A1" clash. A polyline whose read throws is counted as invalid
    /// and is never added to either dictionary.
    /// </summary>
    internal static DuplicateBarChecker.Report CheckDatabase(Database database)
    {
        var problems = new List<string>(); var ids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); var marks = new Dictionary<string, (string, BarCurveDocument)>(StringComparer.OrdinalIgnoreCase);
        int checkedCount = 0, invalid = 0, duplicateIds = 0, duplicateMarks = 0;
        using var transaction = database.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForRead);
        foreach (ObjectId id in space)
        {
            if (transaction.GetObject(id, OpenMode.ForRead) is not Polyline line || !BarCurveStorage.HasDocument(line, transaction)) continue;
            checkedCount++; string handle = line.Handle.ToString();
            try
            {
                BarCurveDocument data = BarCurveStorage.ReadDocument(line, transaction, true) ?? throw new InvalidOperationException(Localization.Messages.bR());
                // The first handle wins. If handles 2A and 3F share an id, 3F is reported against
                // 2A, and 2A stays the reference for any further duplicates.
                if (ids.TryGetValue(data.EntityId, out string? other)) { duplicateIds++; problems.Add(Localization.Messages.bs() + handle + Localization.Messages.GG() + other + Localization.Messages.aR()); } else ids.Add(data.EntityId, handle);
                if (marks.TryGetValue(data.Mark, out var previous))
                {
                    bool sameContinuousBranch = false;
                    // A repeated mark is accepted when both bars share a slab rebar area, have
                    // different entity ids, and the bending schedule merges them into a single
                    // row. If Build throws InvalidOperationException, they count as a duplicate.
                    // Only the first bar stored under the mark is compared.
                    if (data.SlabRebarAreaId is not null && data.SlabRebarAreaId == previous.Item2.SlabRebarAreaId && data.EntityId != previous.Item2.EntityId)
                    {
                        try { sameContinuousBranch = BarBendingSchedule.Build([previous.Item2, data]).Count == 1; } catch (InvalidOperationException) { }
                    }
                    if (!sameContinuousBranch) { duplicateMarks++; problems.Add(Localization.Messages.bs() + handle + Localization.Messages.Gg() + data.Mark + Localization.Messages.GH() + previous.Item1 + Localization.Messages.aR()); }
                }
                else marks.Add(data.Mark, (handle, data));
            }
            catch (Exception ex) { invalid++; problems.Add(Localization.Messages.bs() + handle + Localization.Messages.Bs() + ex.Message); }
        }
        return new DuplicateBarChecker.Report(checkedCount, invalid, duplicateIds, duplicateMarks, problems);
    }

    internal sealed record Report(int Checked, int Invalid, int DuplicateIds, int DuplicateMarks, IReadOnlyList<string> Problems);
}

internal static class PendingRefreshQueue
{
    /// <summary>
    /// The byte values are unused, so both dictionaries act as thread-safe sets.
    /// </summary>
    private static readonly ConcurrentDictionary<ObjectId, byte> Pending = new();
    private static readonly ConcurrentDictionary<Database, byte> Refresh = new();
    /// <summary>
    /// Stops a nested call, for example one raised during Regen, from starting a second pass while
    /// one is running.
    /// </summary>
    private static bool _running;

    internal static void MarkPending(ObjectId id) { Pending[id] = 0; MarkRefresh(id.Database); }

    internal static void MarkRefresh(Database database) => Refresh[database] = 0;

    /// <summary>
    /// A reference without an object id is treated as pending.
    /// </summary>
    internal static bool IsPending(BlockReference reference) =>
        reference.ObjectId.IsNull || Pending.ContainsKey(reference.ObjectId);

    internal static void ForgetDatabase(Database database)
    {
        foreach (ObjectId id in Pending.Keys.Where(id => id.Database == database)) Pending.TryRemove(id, out _);
        Refresh.TryRemove(database, out _);
    }

    internal static void RunPendingRefresh(Document document, bool refreshAttributes)
    {
        if (DocumentHistoryHooks.IsDocumentReplaying(document)) return;
        // Nothing runs unless the database was flagged, and MarkPending always flags it.
        if (_running || !Refresh.ContainsKey(document.Database)) return;
        _running = true;
        try
        {
            // The keys are snapshotted, so ids added during the pass wait for a later call.
            foreach (ObjectId id in Pending.Keys.Where(id => id.Database == document.Database).ToArray())
            {
                try
                {
                    if (!id.IsValid || id.IsErased) continue;
                    using var transaction = document.Database.TransactionManager.StartTransaction();
                    // The transaction commits only when TryUpdateMark reports a change; otherwise
                    // it is disposed uncommitted.
                    if (transaction.GetObject(id, OpenMode.ForRead) is BlockReference reference && MarkPlacement.TryUpdateMark(reference, transaction))
                        transaction.Commit();
                }
                catch (Exception exception) { document.Editor.WriteMessage(Localization.Messages.Gh() + exception.Message); }
                finally { Pending.TryRemove(id, out _); }
            }

            // The refresh flag is cleared only here. With refreshAttributes false, the database
            // stays flagged and the next call runs again.
            if (refreshAttributes)
            {
                Refresh.TryRemove(document.Database, out _);
                document.Editor.Regen();
                DocumentCommandTracker.SelectBarMarkImplied(document);
            }
        }
        catch (Exception exception) { Trace.WriteLine(Localization.Messages.GI() + exception.Message); }
        finally { _running = false; }
    }
}
