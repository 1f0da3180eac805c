using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Detailing;
using GalbeTor.UI.Settings;

namespace App.BeamOutlines;

internal static partial class DocumentStartup
{
    /// <summary>
    /// An empty drawing takes the settings' length unit as its INSUNITS and opens on the reference
    /// plane around the origin; a drawing with content keeps its own units and view.
    /// </summary>
    internal static void PrepareDocument(Document document, GalbeTorSettings settings, bool createIfMissing)
    {
        var database = document.Database;
        using var transaction = database.TransactionManager.StartTransaction();
        if (!createIfMissing || !IsDrawingEmpty(database, transaction)) return;
        // Both are worked out before the drawing is touched, so a unit either of them refuses
        // leaves the drawing as it was.
        var units = ToUnitsValue(settings.LengthUnit);
        var view = document.Editor.GetCurrentView();
        var plan = DrawingWorkspacePlan.Create(settings.LengthUnit, view.Width / view.Height);
        database.Insunits = units;
        view.CenterPoint = new Point2d(plan.Centre.X, plan.Centre.Y);
        view.Width = plan.Width;
        view.Height = plan.Height;
        document.Editor.SetCurrentView(view);
        transaction.Commit();
    }
}
