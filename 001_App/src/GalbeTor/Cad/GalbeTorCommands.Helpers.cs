using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using App.BeamOutlines;
using App.BlockOverrules;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Diagnostics;
using GalbeTor.Geometry;
using GalbeTor.UI.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace GalbeTor.Cad;

public sealed partial class GalbeTorCommands
{
    /// <summary>Spacings and diameters in the section messages, in millimetres.</summary>
    private const string CoordinateFormat = "0.##";

    /// <summary>
    /// The body of GALBETOR_SETTINGS: a dialog whose two buttons export the diagnostic logs and
    /// open their folder.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowSettings()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }

        using var form = new SettingsForm(OnExportDiagnosticsClicked, OnOpenDiagnosticsClicked);
        Application.ShowModalDialog(form);
    }

    /// <summary>
    /// Packs the diagnostic session's incident files into a zip in its own folder and names the
    /// archive on the command line.
    /// </summary>
    private static void ExportDiagnosticLogs()
    {
        DiagnosticSession? session = DiagnosticsTracker.Session;
        if (session is null)
        {
            return;
        }

        string path = session.ExportZip(Path.Combine(session.DirectoryPath, $"GalbeTor-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip"));
        Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nDiagnostic logs exported to " + path);
    }

    /// <summary>Opens the folder the diagnostic logs are written to.</summary>
    private static void OpenDiagnosticLogs()
    {
        string folder = DiagnosticsTracker.Session?.DirectoryPath ?? DiagnosticSession.DefaultDirectory;
        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
    }

    /// <summary>A tapered distribution is edited by the trapezoidal distribution editor.</summary>
    private void EditTrapezoidalDistribution(ObjectId distributionId) => TryEditTaperedDistribution(distributionId);

    /// <summary>
    /// A bar whose distribution is tapered goes to the trapezoidal editor, which edits the bar
    /// too; false leaves the pick to the bar editor.
    /// </summary>
    private bool TryEditSpecialEntity(ObjectId entityId) => TryEditTaperedDistribution(entityId);

    /// <summary>A closed outline in millimetres, as the slab and mesh boundaries hold it.</summary>
    private static Point2[] ToOutlineMm(Polyline polyline, double drawingUnitMm) =>
        PolylineApproximator.ApproximatePolyline(polyline, Matrix3d.Identity, drawingUnitMm, 0d);

    /// <summary>The contour tolerance an outline needs: wider when it has arcs.</summary>
    private static double MeasureContourTolerance(Polyline polyline) => ContourToleranceFor(polyline);
}
