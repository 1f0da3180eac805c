/*
 * Records diagnostics for the AutoCAD add-in into one shared DiagnosticSession. Start gathers
 * version metadata, opens the session and subscribes to app-domain and task-scheduler exception
 * events. TrackDocument attaches command-lifecycle handlers to each document and, on first use,
 * hooks the dispatcher of the calling thread. Stop undoes all of this and closes the session as
 * clean. All state is static, so TrackDocument has no effect until Start has run, and repeated
 * Start or Stop calls are ignored through the attached flag.
 */
using Autodesk.AutoCAD.ApplicationServices;
using GalbeTor.Core.Diagnostics;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Threading;

namespace App.BlockOverrules;

internal static class DiagnosticsTracker
{
    /// <summary>
    /// Maps each tracked document to a label such as "document 1". The key set is also the test for
    /// whether handlers are attached, so a document is not subscribed twice.
    /// </summary>
    private static readonly Dictionary<Document, string> Documents = [];
    /// <summary>
    /// The hooked Dispatcher, held as an object and reached only in HookDispatcher and
    /// UnhookDispatcher, so the methods here run on a host without WPF.
    /// </summary>
    private static object? dispatcher;
    private static bool attached;
    /// <summary>
    /// Counter behind the labels. It is pre-incremented, so the first document is "document 1".
    /// Stop does not reset it, so labels keep rising if tracking is started again.
    /// </summary>
    private static int nextDocument;
    /// <summary>
    /// Per-thread re-entry guard for FirstChance. Work inside the handler can itself throw and
    /// raise another first-chance exception on the same thread; that exception is then ignored
    /// instead of recursing.
    /// </summary>
    [ThreadStatic] private static bool observing;

    internal static DiagnosticSession? Session { get; private set; }

    internal static void Start()
    {
        if (attached)
        {
            return;
        }

        // Set before any subscription, so a second Start returns at once.
        attached = true;
        Assembly assembly = typeof(DiagnosticsTracker).Assembly;
        // The version falls back from the informational version to the assembly version, then to
        // "unknown". The module version id tells individual builds apart.
        Dictionary<string, string> metadata = new() { { "GalbeTor version", assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? assembly.GetName().Version?.ToString() ?? "unknown" }, { "GalbeTor build", assembly.ManifestModule.ModuleVersionId.ToString() }, { "AutoCAD API", typeof(Autodesk.AutoCAD.ApplicationServices.Core.Application).Assembly.GetName().Version?.ToString() ?? "unknown" } };
        // Reading the host executable's file version can throw. In that case the metadata simply
        // lacks the two host-process keys, and startup continues.
        try
        {
            FileVersionInfo host = FileVersionInfo.GetVersionInfo(Environment.ProcessPath ?? "acad.exe");
            metadata["AutoCAD version"] = host.ProductVersion ?? "unknown";
            metadata["AutoCAD process"] = Path.GetFileName(Environment.ProcessPath ?? "acad.exe");
        }
        catch (Exception) { }
        Session = new DiagnosticSession("autocad", metadata);
        // The subscriptions come after Session is assigned, so handlers that read Session find it
        // set.
        AppDomain.CurrentDomain.FirstChanceException += FirstChance;
        AppDomain.CurrentDomain.UnhandledException += Exception;
        AppDomain.CurrentDomain.ProcessExit += Exit;
        TaskScheduler.UnobservedTaskException += TaskException;
    }

    internal static void TrackDocument(Document value)
    {
        // Before Start, or for a document already in the map, nothing happens.
        if (!attached || Documents.ContainsKey(value))
        {
            return;
        }
        try
        {
            // The entry is added before subscribing, so the catch path's UntrackDocument finds it
            // and removes whichever handlers were already attached.
            Documents.Add(value, "document " + ++nextDocument);
            value.CommandWillStart += CommandStarted;
            value.CommandEnded += CommandSucceeded;
            value.CommandCancelled += CommandCancelled;
            value.CommandFailed += CommandFailed;
            // The dispatcher is hooked once, from the thread of the first tracked document; later
            // documents reuse it.
            if (dispatcher == null)
            {
                HookDispatcher();
            }
            Session?.Write("info", "document.activated", message: "Active document registered: " + Documents[value]);
        }
        catch (Exception exception)
        {
            UntrackDocument(value);
            Session?.Write("warn", "diagnostics.document.attach_failed", exception, "Document diagnostics could not be attached; diagnostics remain active without that document.");
        }
    }

    internal static void UntrackDocument(Document value)
    {
        // Remove both tests for the entry and drops it, so untracking an unknown or already
        // removed document is a no-op.
        if (!Documents.Remove(value, out string? id))
        {
            return;
        }
        try
        {
            value.CommandWillStart -= CommandStarted;
            value.CommandEnded -= CommandSucceeded;
            value.CommandCancelled -= CommandCancelled;
            value.CommandFailed -= CommandFailed;
        }
        catch (Exception exception) { Session?.Write("warn", "diagnostics.document.attach_failed", exception, "A document diagnostic handler was already unavailable during disposal."); }
        Session?.Write("info", "document.activated", message: "Document diagnostics detached: " + id);
    }

    private static void Command(object sender, CommandEventArgs e, string event_)
    {
        // Leading '_' and '.' are stripped, so "_.LINE" is reported as "LINE". A sender missing
        // from the map gets a null label.
        try { if (sender is Document document) { Session?.Command(e.GlobalCommandName.TrimStart('_', '.'), Documents.GetValueOrDefault(document), event_); } }
        catch (Exception) { }
    }

    private static void CommandStarted(object sender, CommandEventArgs e) => Command(sender, e, "starting");
    private static void CommandSucceeded(object sender, CommandEventArgs e) => Command(sender, e, "completed");
    private static void CommandCancelled(object sender, CommandEventArgs e) => Command(sender, e, "cancelled");
    private static void CommandFailed(object sender, CommandEventArgs e) => Command(sender, e, "failed");

    private static void FirstChance(object? sender, FirstChanceExceptionEventArgs e)
    {
        // Returns early when re-entered on this thread, or when the session is missing or
        // disabled.
        if (observing || Session == null || !Session.Enabled)
        {
            return;
        }
        observing = true;
        try
        {
            string? type = e.Exception.TargetSite?.DeclaringType?.FullName;
            // Exceptions whose throwing type name contains TreeViewHelper are dropped before the
            // stack is examined.
            if (type?.Contains("TreeViewHelper", StringComparison.Ordinal) == true) return;
            string? stack = e.Exception.StackTrace;
            // Only exceptions from a GalbeTor type or with a GalbeTor frame in the stack are
            // observed.
            if (type?.StartsWith("GalbeTor.", StringComparison.Ordinal) == true
                || stack?.Contains("GalbeTor.", StringComparison.Ordinal) == true)
            {
                Session.Observe(e.Exception);
            }
        }
        catch (Exception) { }
        finally { observing = false; }
    }

    /// <summary>
    /// Every unhandled exception is logged. The session is closed as unclean only when the runtime
    /// reports the exception as terminating.
    /// </summary>
    private static void Exception(object? sender, UnhandledExceptionEventArgs e) { Session?.Write("error", "managed.exception", e.ExceptionObject as Exception, "An unhandled managed exception was recorded. terminating=" + e.IsTerminating); if (e.IsTerminating) Session?.Close("Managed process ended after an unhandled exception.", clean: false); }
    private static void TaskException(object? sender, UnobservedTaskExceptionEventArgs e) => Session?.Write("error", "task.unobserved_exception", e.Exception, "An unobserved task exception was detected.");
    /// <summary>
    /// Dispatcher.CurrentDispatcher creates a dispatcher for the calling thread if none exists yet,
    /// so the thread that first tracks a document decides which dispatcher is hooked.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void HookDispatcher() { var current = Dispatcher.CurrentDispatcher; current.UnhandledException += DispatcherException; dispatcher = current; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void UnhookDispatcher() { ((Dispatcher)dispatcher!).UnhandledException -= DispatcherException; dispatcher = null; }
    private static void DispatcherException(object? sender, DispatcherUnhandledExceptionEventArgs e) => Session?.Write("error", "task.unobserved_exception", e.Exception, "An unhandled dispatcher exception was recorded. source=dispatcher");
    private static void Exit(object? sender, EventArgs e) => Session?.Close("Managed process exited.", clean: false);
    /// <summary>
    /// Without an error, the text is written as an info breadcrumb; with one, it is written as an
    /// error carrying the exception.
    /// </summary>
    internal static void Log(string text, Exception? error = null) => Session?.Write(error == null ? "info" : "error", error == null ? "document.activated" : "task.unobserved_exception", error, (error == null ? "Diagnostic breadcrumb recorded: " : "A diagnostics support operation raised an exception: ") + text);

    internal static void Stop()
    {
        if (!attached)
        {
            return;
        }
        // Keys are copied to an array because UntrackDocument removes entries while the loop runs.
        foreach (Document value in Documents.Keys.ToArray())
        {
            try { UntrackDocument(value); }
            catch (Exception exception) { Log("diagnostics.detach.document_failed", exception); }
        }
        Documents.Clear();
        if (dispatcher != null)
        {
            UnhookDispatcher();
        }
        AppDomain.CurrentDomain.FirstChanceException -= FirstChance;
        AppDomain.CurrentDomain.UnhandledException -= Exception;
        AppDomain.CurrentDomain.ProcessExit -= Exit;
        TaskScheduler.UnobservedTaskException -= TaskException;
        // Cleared before the session closes, so a later Start passes its guard and creates a new
        // session.
        attached = false;
        Session?.Close("AutoCAD module unloaded.", clean: true);
    }
}
