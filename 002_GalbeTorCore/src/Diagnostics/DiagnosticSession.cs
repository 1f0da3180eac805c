/*
 * Records one process's diagnostics as newline-delimited JSON log parts plus a JSON state marker,
 * and decides which sessions' files are kept, recovered or deleted. The constructor opens the
 * first log part, writes the marker and logs a start event. It then scans other markers to flag
 * sessions whose process died without closing, and prunes old files. Write, Command, the heartbeat
 * timer and Close update State and the log under one lock, rewriting the marker on errors,
 * commands, heartbeats and close. Sessions that end cleanly with no errors have their files
 * removed, while those with incidents are kept and can be zipped by ExportZip.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GalbeTor.Core.Diagnostics;

public sealed class DiagnosticSession : IDisposable
{
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalbeTor", "State", "Diagnostics");
    public string DirectoryPath { get; private set; } = string.Empty;
    public string FilePath { get; private set; } = string.Empty;
    public string? LastWriteError { get; private set; }
    /// <summary>
    /// Becomes false after Close, or when the constructor failed and left writer null; Write and
    /// Command then do nothing.
    /// </summary>
    public bool Enabled => writer is not null && !closed;
    public DiagnosticState State { get; private set; } = new();
    /// <summary>
    /// RecoverPrevious, Prune and ExportZip find sessions through the .state.json suffix of this
    /// path.
    /// </summary>
    private string Marker => Path.Combine(DirectoryPath, State.SessionId + ".state.json");
    private readonly object gate = new();
    private FileStream? stream;
    private StreamWriter? writer;
    private Timer? heartbeat;
    private bool closed;
    /// <summary>
    /// Write cycles this through 0 to 7, so a session has at most eight part files.
    /// </summary>
    private int part;
    private readonly int maxPartBytes;
    /// <summary>
    /// Counts per exception key within the current minute, used by Observe to limit repeats.
    /// </summary>
    private readonly Dictionary<string, int> observed = new(StringComparer.Ordinal);
    private int observedCount;
    /// <summary>
    /// Start of the current one-minute Observe window; the default value makes the first call open
    /// a new window.
    /// </summary>
    private DateTimeOffset window;
    /// <summary>
    /// Per-thread flag set while Write runs, so a nested Write or Observe on the same thread
    /// returns at once instead of logging again.
    /// </summary>
    [ThreadStatic] private static bool writing;

    public DiagnosticSession(string component, IReadOnlyDictionary<string, string>? environment = null,
        string? directory = null, bool heartbeatEnabled = true, int maxPartBytes = 8 * 1024 * 1024)
    {
        // Part size is kept between 1 KiB and 20 MiB; for example 512 becomes 1024.
        this.maxPartBytes = Math.Clamp(maxPartBytes, 1024, 20 * 1024 * 1024);
        try
        {
            DirectoryPath = Path.GetFullPath(directory ?? DefaultDirectory);
            Directory.CreateDirectory(DirectoryPath);
            using var process = Process.GetCurrentProcess();
            var started = DateTimeOffset.UtcNow;
            // Only ASCII letters, digits and hyphens are kept, at most 30, so "dgn import"
            // contributes "dgnimport" to the id.
            var safe = new string(component.Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').Take(30).ToArray());
            // The process start ticks are stored so IsAlive can tell this process from a later one
            // that reuses the same id.
            State = new DiagnosticState
            {
                SessionId = $"{started:yyyyMMddTHHmmssfffZ}-{safe}-{Environment.ProcessId}-{Guid.NewGuid():N}",
                Component = component,
                ProcessId = Environment.ProcessId,
                ProcessStartUtcTicks = process.StartTime.ToUniversalTime().Ticks,
                StartedUtc = started,
                HeartbeatUtc = started,
                Environment = environment?.ToDictionary(p => p.Key, p => p.Value) ?? []
            };
            // TryAdd keeps any caller-supplied value for these keys.
            State.Environment.TryAdd("os", RuntimeInformation.OSDescription);
            State.Environment.TryAdd("dotnet", RuntimeInformation.FrameworkDescription);
            State.Environment.TryAdd("architecture", RuntimeInformation.ProcessArchitecture.ToString());
            State.Environment.TryAdd("locale", CultureInfo.CurrentUICulture.Name);
            // The part must be open before the first Write, since Write does nothing while writer
            // is null.
            OpenPart();
            WriteMarker();
            Write("info", "session.started", environment: State.Environment);
            // Passing null selects the built-in IsAlive check; this session's own marker is
            // skipped by id.
            RecoverPrevious(null!);
            Prune();
            // The timer refreshes HeartbeatUtc in the marker every 15 seconds.
            if (heartbeatEnabled)
                heartbeat = new Timer(_ => Heartbeat(), null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
        }
        catch (Exception ex)
        {
            // A setup failure is recorded and the writer and stream are dropped, leaving the
            // session disabled instead of throwing to the caller.
            LastWriteError = ex.Message;
            try { writer?.Dispose(); } catch (Exception closeException) { _ = closeException; }
            try { stream?.Dispose(); } catch (Exception closeException) { _ = closeException; }
            writer = null; stream = null;
        }
    }

    private void OpenPart()
    {
        // FileMode.Create below truncates an existing file of the same name, which happens when
        // part wraps back to a used index.
        writer?.Dispose();
        stream?.Dispose();
        // Part 0 uses the bare session id, and later parts add a suffix such as <id>-3.ndjson.
        FilePath = Path.Combine(DirectoryPath, State.SessionId + (part == 0 ? "" : "-" + part) + ".ndjson");
        // The share flags let CompletedWithoutDiagnostic, ExportZip and RemoveSessionFiles read or
        // delete the file while it is open for writing.
        stream = new FileStream(FilePath, FileMode.Create, FileAccess.Write,
            FileShare.ReadWrite | FileShare.Delete);
        writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
    }

    public void Write(string level, string eventName, Exception? exception = null, string? message = null,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        // Checked before the lock, so a reentrant call from inside this method on the same thread
        // is dropped.
        if (writing) return;
        writing = true;
        try
        {
            lock (gate)
            {
                if (!Enabled) return;
                // Size is checked before writing, so a part can exceed the limit by one line; with
                // the modulo, part 7 rolls to 0 and overwrites the first part.
                if (stream!.Length > maxPartBytes)
                {
                    part = (part + 1) % 8;
                    OpenPart();
                }
                var diagnostic = exception is null ? null : Serialize(exception);
                // Messages are cut to 8192 characters, and the command shown is the running one,
                // or the last one when none is running.
                writer!.WriteLine(JsonSerializer.Serialize(new
                {
                    time = DateTimeOffset.UtcNow, level, @event = eventName, session = State.SessionId,
                    process = State.ProcessId, command = State.CurrentCommand ?? State.LastCommand,
                    document = State.DocumentToken,
                    message = message is { Length: > 8192 } text ? text[..8192] : message,
                    error = diagnostic, environment
                }));
                // Errors and fatals mark an incident, persist the marker and flush to disk at
                // once, so the record survives if the process dies right after.
                if (level is "error" or "fatal")
                {
                    State = State with { HasIncident = true, LastError = diagnostic ?? State.LastError };
                    WriteMarker();
                    stream.Flush(true);
                }
            }
        }
        catch (Exception ex) { LastWriteError = ex.Message; }
        finally { writing = false; }
    }

    /// <summary>
    /// Only the phase "starting" sets CurrentCommand; any other phase clears it while LastCommand
    /// keeps the name, and "failed" is logged at error level. Write takes the same lock again,
    /// which the reentrant lock allows.
    /// </summary>
    public void Command(string name, string documentToken, string phase)
    {
        lock (gate)
        {
            try
            {
                if (!Enabled) return;
                var starting = phase == "starting";
                State = State with { CurrentCommand = starting ? name : null, LastCommand = name,
                    DocumentToken = documentToken, HeartbeatUtc = DateTimeOffset.UtcNow };
                Write(phase == "failed" ? "error" : "info", "command." + phase, message: name);
                WriteMarker();
            }
            catch (Exception ex) { LastWriteError = ex.Message; }
        }
    }

    public void Observe(Exception exception)
    {
        if (writing) return;
        lock (gate)
        {
            var now = DateTimeOffset.UtcNow;
            if (now - window > TimeSpan.FromMinutes(1)) { window = now; observed.Clear(); observedCount = 0; }
            // The counter grows even past the limit, so after 100 calls in a window every call
            // returns here until the window resets.
            if (observedCount++ >= 100) return;
            var key = exception.GetType().FullName + "\n" + exception.Message + "\n" + exception.TargetSite;
            var count = observed.GetValueOrDefault(key);
            observed[key] = count + 1;
            // count is the number seen before this call, so only the first two of a key are
            // written; a third identical exception in the same minute is dropped.
            if (count >= 2) return;
        }
        Write("error", "exception.observed", exception, "An exception was observed.");
    }

    /// <summary>
    /// Longer strings are cut and get an ellipsis, so the result can be one character longer than
    /// maximum.
    /// </summary>
    private static string Cap(string value, int maximum) => value.Length <= maximum ? value : value[..maximum] + "…";
    private static DiagnosticException Serialize(Exception exception)
    {
        string? code = null;
        // Reads an ErrorCode property by reflection when the exception type has one; any failure
        // leaves code null.
        try { code = exception.GetType().GetProperty("ErrorCode")?.GetValue(exception)?.ToString(); } catch (Exception ex) { _ = ex; }
        return new DiagnosticException(exception.GetType().FullName ?? exception.GetType().Name,
            Cap(exception.Message, 8192), exception.HResult, Cap(exception.ToString(), 65536), code);
    }

    private void WriteMarker()
    {
        // Skipped when the constructor failed before a directory or session id was set.
        if (string.IsNullOrEmpty(DirectoryPath) || string.IsNullOrEmpty(State.SessionId)) return;
        // The marker is written in full to a .tmp file and then moved over the old one, so no
        // partly written file is left under the marker name.
        var temp = Marker + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(State, new JsonSerializerOptions { WriteIndented = true }),
            new UTF8Encoding(false));
        File.Move(temp, Marker, true);
    }

    private void Heartbeat()
    {
        lock (gate)
        {
            try { if (!Enabled) return; State = State with { HeartbeatUtc = DateTimeOffset.UtcNow }; WriteMarker(); }
            catch (Exception exception) { LastWriteError = exception.Message; }
        }
    }
    private static bool IsAlive(DiagnosticState state)
    {
        try
        {
            using var process = Process.GetProcessById(state.ProcessId);
            // Comparing start ticks keeps a reused process id from counting as alive; a missing
            // process throws and counts as dead.
            return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == state.ProcessStartUtcTicks;
        }
        catch (Exception ex) { _ = ex; return false; }
    }

    public int RecoverPrevious(Func<DiagnosticState, bool>? isAlive = null)
    {
        var recovered = 0;
        try
        {
            // ToArray takes a snapshot because markers are rewritten or deleted inside the loop.
            foreach (var markerPath in Directory.EnumerateFiles(DirectoryPath, "*.state.json").ToArray())
            {
                try
                {
                    var previous = JsonSerializer.Deserialize<DiagnosticState>(File.ReadAllText(markerPath));
                    if (previous is null || previous.SessionId == State.SessionId || previous.Recovered) continue;
                    // A caller-supplied check replaces IsAlive.
                    if ((isAlive ?? IsAlive)(previous)) continue;
                    // A finished session's files are removed unless CompletedWithoutDiagnostic
                    // finds an incident or error in it.
                    if (previous.Completed)
                    {
                        if (!CompletedWithoutDiagnostic(previous)) RemoveSessionFiles(previous.SessionId);
                        continue;
                    }
                    Write("warn", "session.unclean", message: "The previous session did not stop cleanly.",
                        environment: new Dictionary<string, string>
                        {
                            ["previousSession"] = previous.SessionId,
                            ["lastCommand"] = previous.LastCommand ?? "none"
                        });
                    // Stripping the extension twice turns <id>.state.json into <id>, giving
                    // recovered.<id>.json.
                    File.WriteAllText(Path.Combine(DirectoryPath, "recovered." + Path.GetFileNameWithoutExtension(
                            Path.GetFileNameWithoutExtension(markerPath)) + ".json"),
                        JsonSerializer.Serialize(new
                        {
                            kind = "recovered-exit", time = DateTimeOffset.UtcNow,
                            cause = "The state marker indicates that the process did not stop cleanly.",
                            session = previous
                        }, new JsonSerializerOptions { WriteIndented = true }));
                    // Recovered keeps later scans from reporting the session again, and
                    // HasIncident makes CompletedWithoutDiagnostic return true so its files are
                    // kept.
                    File.WriteAllText(markerPath, JsonSerializer.Serialize(previous with { Recovered = true, HasIncident = true },
                        new JsonSerializerOptions { WriteIndented = true }));
                    recovered++;
                }
                catch (Exception exception) { Write("warn", "session.recovery_failed", message: exception.GetType().Name); }
            }
        }
        catch (Exception ex) { LastWriteError = ex.Message; }
        return recovered;
    }

    public void ProcessExited(int processId, long startedUtcTicks, int exitCode)
    {
        // The unsigned cast gives eight hex digits; -1 becomes 0xFFFFFFFF and 1 becomes
        // 0x00000001.
        var status = "0x" + ((uint)exitCode).ToString("X8", CultureInfo.InvariantCulture);
        Write(exitCode == 0 ? "info" : "error", "process.exited",
            message: $"ODA Teigha process {processId} exited with code {exitCode} ({status}).",
            environment: new Dictionary<string, string>
            {
                ["configurationProcessId"] = processId.ToString(), ["exitCode"] = status
            });
        // A non-zero exit writes a dgnoda.<pid>-<ticks>.json record, which ExportZip includes.
        if (exitCode != 0)
        {
            try
            {
                File.WriteAllText(Path.Combine(DirectoryPath, $"dgnoda.{processId}-{startedUtcTicks}.json"),
                    JsonSerializer.Serialize(new
                    {
                        kind = "oda-exit", time = DateTimeOffset.UtcNow, odaProcessId = processId,
                        odaStartUtcTicks = startedUtcTicks,
                        exitCode, exitCodeHex = status,
                        cause = "The native DGN conversion process exited unexpectedly. Its output, if any, must not be trusted."
                    }, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception exception) { LastWriteError = exception.Message; }
        }
        // On a zero exit, markers matching both process id and start ticks are closed out: without
        // errors their files are deleted, otherwise the marker is set completed with reason
        // normal.
        if (exitCode == 0)
        {
            try
            {
                foreach (var path in Directory.EnumerateFiles(DirectoryPath, "*.state.json").ToArray())
                {
                    var state = JsonSerializer.Deserialize<DiagnosticState>(File.ReadAllText(path));
                    if (state is not null && state.ProcessId == processId && state.ProcessStartUtcTicks == startedUtcTicks)
                    {
                        if (!CompletedWithoutDiagnostic(state)) RemoveSessionFiles(state.SessionId);
                        else File.WriteAllText(path, JsonSerializer.Serialize(state with
                        {
                            Completed = true, EndReason = "normal"
                        }));
                    }
                }
            }
            catch (Exception exception) { LastWriteError = exception.Message; }
        }
        RecoverPrevious();
    }

    private bool CompletedWithoutDiagnostic(DiagnosticState state)
    {
        // True on an incident flag, a stored error, a recovery, or an end reason without
        // Completed, which is how Close records an unclean stop. Otherwise any log part line at
        // error or fatal level counts; unparseable lines are ignored, and a failed scan returns
        // false.
        if (state.HasIncident || state.LastError is not null || state.Recovered || (!state.Completed && state.EndReason is not null)) return true;
        try
        {
            return Directory.EnumerateFiles(DirectoryPath, state.SessionId + "*.ndjson").Any(path =>
                File.ReadLines(path).Any(line =>
                {
                    try { using var document = JsonDocument.Parse(line);
                        var level = document.RootElement.GetProperty("level").GetString(); return level is "error" or "fatal"; }
                    catch { return false; }
                }));
        }
        catch { return false; }
    }

    private void RemoveSessionFiles(string sessionId)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(DirectoryPath, sessionId + "*").ToArray())
            {
                // Requiring a dot or hyphen right after the id keeps another id that merely starts
                // with this one from matching.
                if (Path.GetFileName(file).StartsWith(sessionId + ".", StringComparison.Ordinal) ||
                    Path.GetFileName(file).StartsWith(sessionId + "-", StringComparison.Ordinal))
                {
                    try { File.Delete(file); } catch (Exception ex) { _ = ex; }
                }
            }
        }
        catch (Exception ex) { _ = ex; }
    }
    private void Prune()
    {
        try
        {
            // Holds ids of unfinished sessions whose process is still alive, so their files are
            // protected from deletion.
            var incidents = new HashSet<string>(StringComparer.Ordinal);
            foreach (var path in Directory.EnumerateFiles(DirectoryPath, "*.state.json"))
            {
                try { var state = JsonSerializer.Deserialize<DiagnosticState>(File.ReadAllText(path));
                    if (state is not null && !state.Completed && IsAlive(state)) incidents.Add(state.SessionId); }
                catch (Exception ex) { _ = ex; }
            }
            long size = 0; int retained = 0;
            // Files are walked newest first; a file is kept only while it is among the first 90,
            // the running size stays within 200 MiB and it is under 14 days old.
            foreach (var file in Directory.EnumerateFiles(DirectoryPath).Select(path => new FileInfo(path))
                .Where(f => f.Extension is ".json" or ".ndjson").OrderByDescending(f => f.LastWriteTimeUtc))
            {
                if (incidents.Any(id => file.Name.Contains(id, StringComparison.Ordinal)))
                    continue;
                // Counts grow before the check, so once the count or size limit is passed every
                // older file is deleted.
                size += file.Length; retained++;
                if (retained <= 90 && size <= 200L * 1024 * 1024 && file.LastWriteTimeUtc >= DateTime.UtcNow.AddDays(-14)) continue;
                try { file.Delete(); } catch (Exception ex) { _ = ex; }
            }
        }
        catch (Exception exception) { LastWriteError = exception.Message; }
    }
    public string ExportZip(string destination, IEnumerable<string>? additionalFiles = null)
    {
        // Holding the lock keeps log writes from running during the export, and the flush puts the
        // current part on disk.
        lock (gate)
        {
            writer?.Flush();
            destination = Path.GetFullPath(destination);
            var temp = destination + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                // Picks sessions for which CompletedWithoutDiagnostic is true; markers that fail
                // to read are left out.
                var incidents = Directory.EnumerateFiles(DirectoryPath, "*.state.json")
                    .Select(p => { try { return JsonSerializer.Deserialize<DiagnosticState>(File.ReadAllText(p)); } catch { return null; } })
                    .Where(s => s is not null && CompletedWithoutDiagnostic(s!)).Select(s => s!.SessionId).ToArray();
                var files = Directory.EnumerateFiles(DirectoryPath).Where(p => incidents.Any(id =>
                        Path.GetFileName(p).StartsWith(id + ".", StringComparison.Ordinal) || Path.GetFileName(p).StartsWith(id + "-", StringComparison.Ordinal)) ||
                    Path.GetFileName(p).StartsWith("recovered.", StringComparison.Ordinal) && p.EndsWith(".json") ||
                    Path.GetFileName(p).StartsWith("dgnoda.", StringComparison.Ordinal) && p.EndsWith(".json"))
                    .Where(p => !string.Equals(Path.GetFullPath(p), destination, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(File.GetLastWriteTimeUtc).Take(90).ToList();
                if (additionalFiles is not null) files.AddRange(additionalFiles);
                using (var archive = ZipFile.Open(temp, ZipArchiveMode.Create))
                {
                    using (var info = new StreamWriter(archive.CreateEntry("diagnostics.txt").Open()))
                        info.Write("Session: " + State.SessionId + "\r\nIncident files contain paths, arguments and exceptions. Remove personal data before sharing.");
                    long total = 0;
                    // Paths are deduplicated case-insensitively.
                    foreach (var path in files.Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        var file = new FileInfo(path);
                        // A file that would push the total past 200 MiB is skipped, but smaller
                        // later files can still fit.
                        if (total + file.Length > 200L * 1024 * 1024) continue; total += file.Length;
                        var entry = archive.CreateEntry("diagnostics/" + file.Name, CompressionLevel.Optimal);
                        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        using var target = entry.Open(); source.CopyTo(target);
                    }
                }
                // The archive is built under a temporary name and moved into place only when
                // complete; the finally block deletes the temporary file if anything failed.
                File.Move(temp, destination, true);
                return destination;
            }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception ex) { _ = ex; } }
        }
    }

    public void Close(string reason = "normal", bool clean = true)
    {
        lock (gate)
        {
            // Only the first call has any effect.
            if (closed) return;
            try
            {
                Write(clean ? "info" : "warn", clean ? "session.stopped" : "session.aborted", message: reason);
                // An unclean close leaves Completed false with an EndReason, which
                // CompletedWithoutDiagnostic treats as an incident, so the files are kept.
                State = State with { Completed = clean, EndReason = reason, HeartbeatUtc = DateTimeOffset.UtcNow };
                WriteMarker();
                writer?.Flush(); stream?.Flush(true);
            }
            catch (Exception exception) { LastWriteError = exception.Message; }
            finally
            {
                // Set in finally, so the session is disabled and the timer stopped even if the
                // final writes failed.
                closed = true; heartbeat?.Dispose();
                try { writer?.Dispose(); } catch (Exception ex) { _ = ex; }
                try { stream?.Dispose(); } catch (Exception ex) { _ = ex; }
                writer = null; stream = null;
                // A clean session with no incident or error has all its files deleted, including
                // the marker just written.
                if (clean && !CompletedWithoutDiagnostic(State)) RemoveSessionFiles(State.SessionId);
            }
        }
    }
    /// <summary>
    /// Disposing is a clean close with reason normal.
    /// </summary>
    public void Dispose() => Close();
}
