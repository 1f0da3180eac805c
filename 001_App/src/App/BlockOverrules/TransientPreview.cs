/*
 * Shows a bar curve as a transient polyline that is not added to the database. The first non-null
 * Show creates and registers the polyline. Later calls reshape that same polyline and update the
 * transient, while Show(null) or Dispose removes and disposes it.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Persistence;

namespace App.BlockOverrules;

internal sealed class TransientPreview : IDisposable
{
    private readonly Editor _editor;
    private readonly Action<Polyline, BarCurveDocument> _style;
    private readonly IntegerCollection _viewports = new IntegerCollection();
    private Polyline? _entity;
    private bool _registered;

    public TransientPreview(Editor editor, Action<Polyline, BarCurveDocument> style)
    {
        _editor = editor;
        _style = style;
    }

    internal void Show(BarCurveDocument? document)
    {
        if (document is null)
        {
            Erase();
            return;
        }
        if (_entity is null)
        {
            var pl = PolylineConverter.CreatePolyline(document);
            // If styling or registration fails, the new polyline is disposed and the exception
            // rethrown, so no preview is left held.
            try { pl.SetDatabaseDefaults(); _style(pl, document); if (!TransientManager.CurrentTransientManager.AddTransient(pl, TransientDrawingMode.DirectShortTerm, 128, _viewports)) throw new InvalidOperationException("無法建立 BAR 預覽。"); _entity = pl; _registered = true; }
            catch { pl.Dispose(); throw; }
        }
        else
        {
            PolylineConverter.ApplyToPolyline(_entity, document); _style(_entity, document); TransientManager.CurrentTransientManager.UpdateTransient(_entity, _viewports);
        }
        _editor.UpdateScreen();
    }

    private void Erase()
    {
        if (_entity is null) return;
        // Disposal and reset run in finally, so the entity is released even if removing the
        // transient throws; _registered makes removal happen only for an entity that was
        // registered.
        try { if (_registered) TransientManager.CurrentTransientManager.EraseTransient(_entity, _viewports); }
        finally { _registered = false; _entity.Dispose(); _entity = null; }
        _editor.UpdateScreen();
    }

    public void Dispose() => Erase();
}
