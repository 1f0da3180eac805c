/*
 * Drives the diagnostic session in a fresh temporary directory with heartbeat off. One test logs a
 * command, an error and filler against a 1024-byte part limit, then checks the numbered log part,
 * the incident state and the entries of the exported zip. The other leaves one session open as if
 * it had crashed, closes another, and checks that a later session recovers the open one exactly
 * once.
 */
using System.IO.Compression;
using GalbeTor.Core.Diagnostics;

namespace GalbeTor.Tests.Core;

public class DiagnosticsTests
{
    [Fact]
    public void AnIncidentIsLoggedRotatedAndExported()
    {
        var directory = Path.Combine(Path.GetTempPath(), "diag-" + Guid.NewGuid().ToString("N"));
        using var session = new DiagnosticSession("Test", directory: directory, heartbeatEnabled: false, maxPartBytes: 1024);
        session.Command("GALBETOR_BARINFO", "drawing-1", "starting");
        session.Write("error", "command.failed", new InvalidOperationException("broken"));
        // 200 characters of filler written after the error push the log toward the small part
        // size; the check below looks only for the first part, suffix -1.
        session.Write("info", "filler", message: new string('x', 200));
        Assert.True(File.Exists(Path.Combine(directory, session.State.SessionId + "-1.ndjson")));
        Assert.True(session.State.HasIncident);
        Assert.Equal(typeof(InvalidOperationException).FullName, session.State.LastError!.Type);

        var zip = session.ExportZip(Path.Combine(directory, "export.zip"));
        using var archive = ZipFile.OpenRead(zip);
        var names = archive.Entries.Select(e => e.FullName).ToArray();
        Assert.Contains("diagnostics.txt", names);
        // Inside the export the log sits under the bare session id, with no part suffix.
        Assert.Contains("diagnostics/" + session.State.SessionId + ".ndjson", names);
        Assert.Contains("diagnostics/" + session.State.SessionId + ".state.json", names);
    }

    [Fact]
    public void ASessionThatDidNotStopIsRecoveredOnceAndACleanOneLeavesNoFiles()
    {
        var directory = Path.Combine(Path.GetTempPath(), "diag-" + Guid.NewGuid().ToString("N"));
        var crashed = new DiagnosticSession("Crashed", directory: directory, heartbeatEnabled: false);
        crashed.Command("GALBETOR_SINGLEMESH", "drawing-1", "starting");
        var clean = new DiagnosticSession("Clean", directory: directory, heartbeatEnabled: false);
        clean.Close();
        // Closing cleanly leaves no file that starts with that session's id.
        Assert.Empty(Directory.EnumerateFiles(directory, clean.State.SessionId + "*"));

        using var next = new DiagnosticSession("Next", directory: directory, heartbeatEnabled: false);
        // The filter skips the current session; only the crashed one is recovered, since the clean
        // one left no files, and the second call finds nothing left to recover.
        Assert.Equal(1, next.RecoverPrevious(state => state.SessionId == next.State.SessionId));
        Assert.Equal(0, next.RecoverPrevious(_ => false));
        Assert.Contains("GALBETOR_SINGLEMESH",
            File.ReadAllText(Path.Combine(directory, "recovered." + crashed.State.SessionId + ".json")));
        // The crashed session is disposed only at the end, so it stays open while recovery runs.
        crashed.Dispose();
    }
}
