/*
 * Hooks the plug-in into AutoCAD's load cycle and does its setup from the Idle event rather than
 * at load. Initialize starts diagnostics and settings and subscribes to Idle and to document
 * creation and destruction. On each idle pass, once the startup gate accepts the active document,
 * it polls a background update check and refreshes preview colours. Then, if licensing and the
 * regulation rules allow, it attaches workspace, double-click and per-document handlers and
 * installs the ribbon and menu, each guarded so it happens once. The _tracked set records which
 * documents were attached, so a document closing and Terminate detach exactly those.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.BeamOutlines;
using App.BlockOverrules;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Updates;
using GalbeTor.UI.Parameters;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using Messages = global::Localization.Messages;

namespace GalbeTor.Cad;

public sealed class GalbeTorApplication : IExtensionApplication
{
    private bool _rulesWarningShown;
    private Task<UpdateCheckResult>? _updateCheck;
    private bool _updateNoticePrinted;
    private bool _installed;
    private bool _menuInstalled;
    private bool _workspaceAttached;
    private bool _doubleClickAttached;
    private bool _running;
    private bool _terminated;
    private readonly HashSet<Document> _tracked = new();
    private readonly QuiescentStartupGate<Document> _ready = new();
    private readonly CancellationTokenSource _updateCancellation = new();

    /// <summary>
    /// Loading only configures, logs and hooks events; all editor-facing work waits for idle.
    /// </summary>
    public void Initialize()
    {
        DiagnosticsTracker.Start();
        PreviewColorSync.ConfigureFromPreferences();
        RegulationsStore.TryActivate(out _);
        ErrorLogger.Log(Messages.LoadedModuleVersion() + typeof(GalbeTorApplication).Module.ModuleVersionId, null);
        Application.Idle += OnIdle;
        Application.DocumentManager.DocumentCreated += OnDocumentCreated;
        Application.DocumentManager.DocumentToBeDestroyed += OnDocumentToBeDestroyed;
        ErrorLogger.Log(Messages.Initialized(), null);
    }

    private void OnDocumentCreated(object sender, DocumentCollectionEventArgs e)
    {
        // A new document resets the gate, so idle work waits again until the gate reports ready.
        _ready.Reset();
        ErrorLogger.Log(Messages.DocumentCreated(), null);
    }

    private void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
    {
        DiagnosticsTracker.UntrackDocument(e.Document);
        _ready.Forget(e.Document);
        // Only documents attached in OnIdle are detached, and a detach failure is logged rather
        // than thrown.
        if (!_tracked.Remove(e.Document)) return;
        try { DocumentCommandTracker.Detach(e.Document); DocumentWatcher.Detach(e.Document); }
        catch (Exception ex) { ErrorLogger.Log(Messages.DocumentDetachFailed(), ex); }
    }

    private void OnIdle(object sender, EventArgs e)
    {
        // _running blocks re-entry while a pass is in progress, and _terminated stops all work
        // after Terminate.
        if (_running || _terminated) return;
        _running = true;
        try
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (!_ready.Observe(document, document != null && document.Editor.IsQuiescent)) return;
            CheckForUpdates(document);
            PreviewColorSync.RefreshThrottled();
            DiagnosticsTracker.TrackDocument(document);
            // Without a runtime licence, or with a rules configuration error, only the ribbon tab
            // is installed and the rest is skipped on every pass. The rules error is written to
            // the command line just once.
            if (!LicenseGuard.AllowsRuntime)
            {
                if (!_installed && Autodesk.Windows.ComponentManager.Ribbon != null) _installed = GalbetorRibbon.EnsureRibbonTab();
                return;
            }
            var rulesError = RegulationRules.ConfigurationError;
            if (rulesError != null)
            {
                if (!_installed && Autodesk.Windows.ComponentManager.Ribbon != null) _installed = GalbetorRibbon.EnsureRibbonTab();
                if (!_rulesWarningShown) { document.Editor.WriteMessage(Messages.RegulationRulesError() + rulesError); _rulesWarningShown = true; }
                return;
            }
            if (!_workspaceAttached)
            {
                ErrorLogger.Log(Messages.AttachingWorkspace(), null);
                DocumentStartup.Attach();
                _workspaceAttached = true;
                ErrorLogger.Log(Messages.WorkspaceAttached(), null);
            }
            if (!_doubleClickAttached) { BarMarkState.Attach(); _doubleClickAttached = true; }
            // If any attach step throws, the first two are undone and the exception reaches the
            // outer handler. That handler logs it and unsubscribes from Idle, which ends all later
            // idle work.
            if (!_tracked.Contains(document))
            {
                ErrorLogger.Log(Messages.AttachingDocument(), null);
                try
                {
                    DocumentCommandTracker.Attach(document);
                    DocumentWatcher.Attach(document);
                    BarMarkState.Attach(document);
                    _tracked.Add(document);
                }
                catch
                {
                    DocumentCommandTracker.Detach(document);
                    DocumentWatcher.Detach(document);
                    throw;
                }
                ErrorLogger.Log(Messages.DocumentAttached(), null);
            }
            // A missing ribbon or a failed install is retried on later passes. The pass that
            // succeeds writes Ready and returns, so the menu is installed on a following pass.
            if (!_installed)
            {
                if (Autodesk.Windows.ComponentManager.Ribbon == null) return;
                ErrorLogger.Log(Messages.InstallingRibbon(), null);
                if (!GalbetorRibbon.EnsureRibbonTab()) return;
                _installed = true;
                ErrorLogger.Log(Messages.RibbonInstalled(), null);
                document.Editor.WriteMessage(Messages.Ready());
                return;
            }
            if (!_menuInstalled)
            {
                // The flag is set before running, so a failing menu install is reported once and
                // not retried.
                _menuInstalled = true;
                ErrorLogger.Log(Messages.InstallingMenu(), null);
                try { DynamicCadRunner.Run(); ErrorLogger.Log(Messages.MenuInstalled(), null); }
                catch (Exception ex)
                {
                    ErrorLogger.Log(Messages.MenuInstallFailed(), ex);
                    document.Editor.WriteMessage(Messages.MenuInstallFailedPrefix() + ex.Message);
                }
                ErrorLogger.Log(Messages.MenuInstallFinished(), null);
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.Log(Messages.IdleFailed(), ex);
            Application.Idle -= OnIdle;
        }
        finally { _running = false; }
    }

    private void CheckForUpdates(Document document)
    {
        // The check is started once and polled on each pass. Its result is reported at most once,
        // and a faulted or cancelled task uses up that report silently.
        _updateCheck ??= GalbeTorUpdates.CheckAsync(_updateCancellation.Token);
        if (_updateNoticePrinted || !_updateCheck.IsCompleted) return;
        _updateNoticePrinted = true;
        if (!_updateCheck.IsCompletedSuccessfully) return;
        var result = _updateCheck.Result;
        if (result != null && result.Status == UpdateCheckStatus.Available)
            document.Editor.WriteMessage(Messages.UpdateAvailablePrefix() + result.Version + Messages.UpdateAvailableSuffix());
    }

    public void Terminate()
    {
        // _terminated is set before unsubscribing, so any later idle call returns at once.
        _updateCancellation.Cancel();
        _updateCancellation.Dispose();
        PreviewColorSync.ConfigureDefault();
        _terminated = true;
        Application.Idle -= OnIdle;
        Application.DocumentManager.DocumentCreated -= OnDocumentCreated;
        Application.DocumentManager.DocumentToBeDestroyed -= OnDocumentToBeDestroyed;
        if (_workspaceAttached) DocumentStartup.Detach();
        if (_doubleClickAttached) BarMarkState.Detach();
        // Each document is detached in its own try, so one failure is logged without stopping the
        // rest.
        foreach (var document in _tracked.ToArray())
        {
            try { DocumentCommandTracker.Detach(document); DocumentWatcher.Detach(document); }
            catch (Exception ex) { ErrorLogger.Log(Messages.TerminateDetachFailed(), ex); }
        }
        _tracked.Clear();
        _ready.Reset();
        ErrorLogger.Log(Messages.Terminated(), null);
        DiagnosticsTracker.Stop();
    }
}
