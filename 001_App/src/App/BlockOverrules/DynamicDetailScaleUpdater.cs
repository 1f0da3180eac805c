/*
 * Tracks command nesting for each attached document and defers a fixed sequence of pending-update
 * work. That work runs only once the outermost command has ended, either when AutoCAD is idle with
 * that document active and quiescent or when the document is about to be deactivated. Each
 * attached document gets a CommandGroupState. Its two callbacks are supplied by this class: one
 * may open a group through late-bound calls on the COM application object, and the other runs
 * FlushDocument. Command start, end, cancel and fail events move its depth counter. The
 * application-wide Idle and deactivation handlers are subscribed once while at least one document
 * is attached. While a history-reset command runs, pending queues are cleared rather than flushed.
 */
using System.Runtime.CompilerServices;
using App.BeamOutlines;
using Autodesk.AutoCAD.ApplicationServices;
using Microsoft.CSharp.RuntimeBinder;

namespace App.BlockOverrules;

internal static class DocumentHistoryHooks
{
    /// <summary>
    /// Keyed by Document. Being in this map is what marks a document as attached, and the handlers
    /// ignore any document not found here.
    /// </summary>
    private static readonly Dictionary<Document, CommandGroupState> States = new();
    /// <summary>
    /// Records whether the Idle and deactivation handlers are subscribed. They are added for the
    /// first attached document and removed when the last one detaches.
    /// </summary>
    private static bool _installed;
    /// <summary>
    /// Set for the whole of FlushDocument, so Idle events and nested flushes raised while it runs
    /// do nothing.
    /// </summary>
    private static bool _flushing;

    internal static void AttachDocument(Document document)
    {
        Document target = document;
        // Attaching twice does nothing, which keeps the handlers from being subscribed more than
        // once per document.
        if (States.ContainsKey(target))
            return;

        States.Add(target, new CommandGroupState(
            () => BeginValidatorGroup(target),
            () => FlushDocument(target)));
        target.CommandWillStart += DocumentCommandStarting;
        target.CommandEnded += DocumentCommandEnded;
        // Cancelled and failed commands lower the depth exactly as a normal end does. Without
        // this, the depth would stay above zero and pending work would never be committed.
        target.CommandCancelled += DocumentCommandEnded;
        target.CommandFailed += DocumentCommandEnded;

        if (_installed)
            return;

        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += ApplicationIdle;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
            .DocumentToBeDeactivated += DocumentClosing;
        _installed = true;
    }

    internal static void DetachDocument(Document document)
    {
        document.CommandWillStart -= DocumentCommandStarting;
        document.CommandEnded -= DocumentCommandEnded;
        document.CommandCancelled -= DocumentCommandEnded;
        document.CommandFailed -= DocumentCommandEnded;
        // Removing the state closes any group still open for the document without running its
        // flush.
        if (States.Remove(document, out var state))
            Protect(document, state.Reset);

        if (States.Count != 0 || !_installed)
            return;

        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= ApplicationIdle;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
            .DocumentToBeDeactivated -= DocumentClosing;
        _installed = false;
    }

    internal static bool IsDocumentReplaying(Document document) =>
        States.TryGetValue(document, out var state) && state.IsReplayingHistory;

    /// <summary>
    /// Returns null, opening nothing, unless the document is the active one and the system variable
    /// read here passes HasReplayFlag. Otherwise it reads a member of the COM application object by
    /// name and invokes a named method on the result, using cached dynamic call sites. It then
    /// returns a closure that invokes a second named method on that same object. Any failure is
    /// written to the command line and yields null, so the command runs without a group.
    /// </summary>
    private static Action? BeginValidatorGroup(Document document)
    {
        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
                    != document
                || !CommandGroupState.HasReplayFlag(Convert.ToInt32(
                    Autodesk.AutoCAD.ApplicationServices.Core.Application
                        .GetSystemVariable(Localization.Messages.ip()))))
        {
            return null;
        }

        try
        {
            object application = Autodesk.AutoCAD.ApplicationServices.Application
                .AcadApplication;
            // Each call site is built on first use and reused afterward, because ??= leaves an
            // existing site in place.
            DynamicCallSites.GetMemberSite ??= CallSite<Func<CallSite, object, object>>.Create(
                Binder.GetMember(
                    CSharpBinderFlags.None,
                    Localization.Messages.iQ(),
                    typeof(DocumentHistoryHooks),
                    new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            object activeDocument = DynamicCallSites.GetMemberSite.Target(
                DynamicCallSites.GetMemberSite,
                application);
            DynamicCallSites.InvokeDocumentSite ??= CallSite<Action<CallSite, object>>.Create(
                Binder.InvokeMember(
                    CSharpBinderFlags.ResultDiscarded,
                    Localization.Messages.iq(),
                    null,
                    typeof(DocumentHistoryHooks),
                    new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            DynamicCallSites.InvokeDocumentSite.Target(
                DynamicCallSites.InvokeDocumentSite,
                activeDocument);
            // The closure captures activeDocument, so the close call goes to the same object the
            // group was opened on, even if another document is active by then.
            return () =>
            {
                DynamicCallSites.InvokeCleanupSite ??= CallSite<Action<CallSite, object>>.Create(
                    Binder.InvokeMember(
                        CSharpBinderFlags.ResultDiscarded,
                        Localization.Messages.PX(),
                        null,
                        typeof(DocumentHistoryHooks),
                        new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
                DynamicCallSites.InvokeCleanupSite.Target(
                    DynamicCallSites.InvokeCleanupSite,
                    activeDocument);
            };
        }
        catch (Exception ex)
        {
            document.Editor.WriteMessage(Localization.Messages.iR() + ex.Message);
            return null;
        }
    }

    private static void DocumentCommandStarting(object? sender, CommandEventArgs e)
    {
        if (sender is not Document document
            || !States.TryGetValue(document, out var state))
        {
            return;
        }

        // Protect keeps an exception from escaping the event handler and writes it to the
        // document's command line instead.
        Protect(document, () =>
        {
            state.BeginCommand(e.GlobalCommandName);
            // During a history-reset command, this document's pending queues and its database's
            // pending work are discarded, and a refresh is marked for the database instead.
            if (state.IsReplayingHistory)
            {
                RebarUpdateQueue.ClearPending(document.Database);
                CommandWatcher.Forget(document);
                CommandEventWatcher.Forget(document);
                DocumentWatcher.ClearPending(document);
                PendingRefreshQueue.ForgetDatabase(document.Database);
                PendingRefreshQueue.MarkRefresh(document.Database);
            }
            else
            {
                DimStyleManager.ApplyOnCommand(document, e.GlobalCommandName);
            }
        });
    }

    private static void DocumentCommandEnded(object? sender, CommandEventArgs e)
    {
        if (sender is Document document && States.TryGetValue(document, out var state))
            state.EndCommand();
    }

    private static void ApplicationIdle(object? sender, EventArgs e)
    {
        if (_flushing)
            return;

        Document? document = Autodesk.AutoCAD.ApplicationServices.Core.Application
            .DocumentManager.MdiActiveDocument;
        // Work is committed only for the active document and only while its editor is quiescent.
        // CommitPending also does nothing while the depth counter is above zero.
        if (document == null
            || !document.Editor.IsQuiescent
            || !States.TryGetValue(document, out var state))
        {
            return;
        }

        // The document is locked because the flush can change its database from outside any
        // command.
        Protect(document, () =>
        {
            using DocumentLock documentLock = document.LockDocument();
            state.CommitPending();
        });
    }

    /// <summary>
    /// Runs on DocumentToBeDeactivated, so a document's pending work is committed before another
    /// document becomes active, where the Idle handler no longer looks at it.
    /// </summary>
    private static void DocumentClosing(object? sender, DocumentCollectionEventArgs e)
    {
        if (States.TryGetValue(e.Document, out var state))
        {
            Protect(e.Document, () =>
            {
                using DocumentLock documentLock = e.Document.LockDocument();
                state.CommitPending();
            });
        }
    }

    private static void FlushDocument(Document document)
    {
        if (_flushing)
            return;

        _flushing = true;
        try
        {
            // Quiescence is read before any queue runs and is passed to the second refresh pass.
            // The first pass always gets false.
            bool quiescent = document.Editor.IsQuiescent;
            // Returns before any processing while a history-reset command runs. The finally block
            // still clears _flushing.
            if (IsDocumentReplaying(document))
                return;

            // Queued work runs in this fixed order, with the pending refresh run once before and
            // once after DocumentWatcher.RefreshDocument.
            RebarUpdateQueue.ProcessPending(document);
            StairRebarDrawing.ReanchorStairs(document);
            CommandWatcher.Flush(document, false);
            CommandEventWatcher.CommitPending(document);
            PendingRefreshQueue.RunPendingRefresh(document, false);
            DocumentWatcher.RefreshDocument(document);
            PendingRefreshQueue.RunPendingRefresh(document, quiescent);
            ExtractedBarRecords.UpdateActiveDocument(document);
            DocumentScheduleSync.RunPendingUpdates(document);
        }
        finally
        {
            _flushing = false;
        }
    }

    private static void Protect(Document document, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            document.Editor.WriteMessage(Localization.Messages.ir() + ex.Message);
        }
    }

    /// <summary>
    /// Holds the lazily created dynamic call sites that every call of BeginValidatorGroup shares.
    /// </summary>
    private static class DynamicCallSites
    {
        public static CallSite<Func<CallSite, object, object>>? GetMemberSite;
        public static CallSite<Action<CallSite, object>>? InvokeDocumentSite;
        public static CallSite<Action<CallSite, object>>? InvokeCleanupSite;
    }
}

/// <summary>
/// Counts nested commands for one document and remembers whether any command in the current
/// outermost run is a history-reset command. It also holds the close action of a group opened for
/// that run. The flush runs only at depth zero, and the close action runs after the flush attempt
/// even if the flush throws.
/// </summary>
internal sealed class CommandGroupState
{
    private readonly Func<Action?> _beginGroup;
    private readonly Action _flush;
    private Action? _closeGroup;
    private int _depth;
    private bool _history;

    public CommandGroupState(Func<Action?> beginGroup, Action flush)
    {
        _beginGroup = beginGroup;
        _flush = flush;
    }

    /// <summary>
    /// True only while a command is running and some command in the current run was a history-reset
    /// command. After the last command ends, _history stays set but this becomes false.
    /// </summary>
    internal bool IsReplayingHistory => _history && _depth > 0;

    /// <summary>
    /// Leading underscores, dots and apostrophes are trimmed in any order, so "'_.line" becomes
    /// "LINE" and "_zoom" becomes "ZOOM".
    /// </summary>
    internal static string NormalizeName(string command) =>
        command.TrimStart('_', '.', '\'').ToUpperInvariant();

    /// <summary>
    /// Needs bit value 1 set and both bits of 10 (values 2 and 8) clear. So 1 and 5 pass, while 3
    /// fails (3 &amp; 10 = 2) and so does 9 (9 &amp; 10 = 8).
    /// </summary>
    internal static bool HasReplayFlag(int undoControl) =>
        (undoControl & 1) != 0 && (undoControl & 10) == 0;

    internal static bool IsHistoryResetCommand(string command)
    {
        string normalized = NormalizeName(command);
        return normalized == Localization.Messages.iS()
            || normalized == Localization.Messages.@is()
            || normalized == Localization.Messages.iT()
            || normalized == Localization.Messages.it()
            || normalized == Localization.Messages.iU();
    }

    /// <summary>
    /// Names are normalized first. The exclusion list is checked before the prefixes, so an
    /// excluded name returns false even if it matches a prefix, and every history-reset command
    /// also returns false. Otherwise, a name with one of the three prefixes or one equal to a
    /// listed name returns true, and any other name returns false.
    /// </summary>
    internal static bool IsUntrackedCommand(string command)
    {
        string name = NormalizeName(command);
        if (name == Localization.Messages.iW() || name == Localization.Messages.iX()
            || name == Localization.Messages.iY() || name == Localization.Messages.iZ()
            || name == Localization.Messages.Ja() || name == Localization.Messages.Jb()
            || name == Localization.Messages.Jc() || name == Localization.Messages.Jd()
            || name == Localization.Messages.JA() || name == Localization.Messages.JB()
            || name == Localization.Messages.JC() || name == Localization.Messages.JD()
            || name == Localization.Messages.JE() || name == Localization.Messages.hs()
            || name == Localization.Messages.iu() || name == Localization.Messages.iV()
            || name == Localization.Messages.iv() || name == Localization.Messages.iw()
            || name == Localization.Messages.ix() || name == Localization.Messages.iy()
            || name == Localization.Messages.iz())
        {
            return false;
        }

        if (IsHistoryResetCommand(name))
            return false;

        if (name.StartsWith(Localization.Messages.Je(), StringComparison.Ordinal)
            || name.StartsWith(Localization.Messages.JF(), StringComparison.Ordinal)
            || name.StartsWith(Localization.Messages.gL(), StringComparison.Ordinal))
        {
            return true;
        }

        return name == Localization.Messages.iB() || name == Localization.Messages.ib()
            || name == Localization.Messages.iK() || name == Localization.Messages.Jf()
            || name == Localization.Messages.JG() || name == Localization.Messages.iC()
            || name == Localization.Messages.ic() || name == Localization.Messages.Jg()
            || name == Localization.Messages.JH() || name == Localization.Messages.ig()
            || name == Localization.Messages.Jh() || name == Localization.Messages.JI()
            || name == Localization.Messages.Ji() || name == Localization.Messages.iH()
            || name == Localization.Messages.JJ() || name == Localization.Messages.Jj()
            || name == Localization.Messages.ii() || name == Localization.Messages.iJ()
            || name == Localization.Messages.JK() || name == Localization.Messages.Jk()
            || name == Localization.Messages.JL() || name == Localization.Messages.Jl()
            || name == Localization.Messages.ij() || name == Localization.Messages.JM()
            || name == Localization.Messages.Jm() || name == Localization.Messages.JN()
            || name == Localization.Messages.Jn() || name == Localization.Messages.JO()
            || name == Localization.Messages.Jo() || name == Localization.Messages.JP()
            || name == Localization.Messages.Jp();
    }

    /// <summary>
    /// At the outermost level, the previous run's pending work is committed and the history flag is
    /// recomputed from this command alone. Nested commands can only set the flag, never clear it.
    /// </summary>
    internal void BeginCommand(string command)
    {
        if (_depth == 0)
        {
            CommitPending();
            _history = IsHistoryResetCommand(command);
        }
        else
        {
            _history |= IsHistoryResetCommand(command);
        }

        _depth++;
        // A group is opened only for an outermost command that is untracked and not a history
        // reset. CommitPending has just cleared any earlier close action, so no close action is
        // lost when this one is stored.
        if (_depth == 1 && !_history && IsUntrackedCommand(command))
            _closeGroup = _beginGroup();
    }

    internal void EndCommand()
    {
        // The guard keeps extra end events, such as an end whose start was never seen, from
        // driving the depth below zero.
        if (_depth > 0)
            _depth--;
    }

    internal void CommitPending()
    {
        if (_depth != 0)
            return;

        // The close action is taken out before flushing, so a re-entrant CommitPending inside the
        // flush finds nothing to close. The finally block still closes the group when the flush
        // throws.
        Action? closeGroup = _closeGroup;
        _closeGroup = null;
        try
        {
            _flush();
        }
        finally
        {
            closeGroup?.Invoke();
        }
    }

    /// <summary>
    /// Sets the depth to zero and closes any open group without running the flush.
    /// </summary>
    internal void Reset()
    {
        _depth = 0;
        Action? closeGroup = _closeGroup;
        _closeGroup = null;
        closeGroup?.Invoke();
    }
}
