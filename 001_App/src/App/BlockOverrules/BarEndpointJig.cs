/*
 * Drives an interactive drag that previews a bar end hook pointing toward the cursor. The
 * constructor computes a first result from the original document and builds a preview polyline.
 * Each sampled cursor point recomputes Result from the untouched original and rebuilds the
 * preview, which WorldDraw then draws. Result keeps the last computed document for the caller to
 * read after dragging, and Dispose releases the preview polyline held here.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace App.BlockOverrules;

internal sealed class BarEndpointJig : DrawJig, IDisposable
{
    private readonly BarCurveDocument _original;
    private readonly bool _start;
    private readonly int _angle;
    private readonly Action<Polyline> _style;
    private Polyline? _preview;
    private Point3d? _cursor;

    internal BarCurveDocument Result { get; private set; }

    internal BarEndpointJig(
        BarCurveDocument document,
        bool start,
        int angle,
        Action<Polyline> style)
    {
        _original = document;
        _start = start;
        _angle = angle;
        _style = style;
        Result = GalbeTor.Core.Detailing.BarEndpointHookEdit.Change(
            document,
            start,
            angle,
            false,
            false);
        Sync();
    }

    /// <summary>
    /// Disposes the previous preview before building a new one from Result, so only one polyline is
    /// held at a time; the style callback runs on every rebuild.
    /// </summary>
    private void Sync()
    {
        _preview?.Dispose();
        _preview = PolylineConverter.CreatePolyline(Result);
        _style(_preview);
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var options = new JigPromptPointOptions("\n指定掛鉤方向：");
        options.UserInputControls = UserInputControls.Accept3dCoordinates;
        var result = prompts.AcquirePoint(options);
        if (result.Status != PromptStatus.OK)
            return SamplerStatus.Cancel;
        // If the cursor moved less than 1e-7 units, NoChange is returned and neither the hook nor
        // the preview is rebuilt.
        if (_cursor is Point3d previous &&
            previous.DistanceTo(result.Value) < 0.0000001)
            return SamplerStatus.NoChange;

        _cursor = result.Value;
        // Cursor coordinates are scaled by DrawingUnitMm; with DrawingUnitMm 10, a cursor at (3,
        // 4) becomes (30, 40). Each sample starts from _original, so edits do not build on earlier
        // samples.
        Result = GalbeTor.Core.Detailing.BarEndpointHookEdit.Toward(
            _original,
            _start,
            _angle,
            new Point2(
                result.Value.X * _original.DrawingUnitMm,
                result.Value.Y * _original.DrawingUnitMm));
        Sync();
        return SamplerStatus.OK;
    }

    protected override bool WorldDraw(WorldDraw draw)
    {
        if (_preview is not null)
            draw.Geometry.Draw(_preview);
        return true;
    }

    public void Dispose()
    {
        _preview?.Dispose();
        _preview = null;
    }
}
