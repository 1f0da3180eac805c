/*
 * Extends one end of a bar curve interactively in an AutoCAD drag jig, adding straight segments or
 * three-point arcs picked with the cursor. Each Sampler call converts the cursor from drawing
 * units to millimetres and builds a candidate segment from the current end point. It then rebuilds
 * the preview polyline from the source document plus the committed segments and that candidate,
 * and WorldDraw draws the preview. After a drag ends, RequestedMode, FinishedByEnter and Error say
 * why. CommitPendingSegment, RestartWithLine and RestartWithArcVia then move the jig to its next
 * step, and an arc takes two picks, a via point and then an end point.
 */
using Autodesk.AutoCAD.EditorInput;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace App.BlockOverrules;

internal sealed class BarCurveJig : DrawJig, IDisposable
{
    /// <summary>
    /// Line makes a straight segment; ArcVia picks the arc's middle point and previews it as a
    /// straight line; ArcEnd picks the end of an arc through the stored via point.
    /// </summary>
    private enum PathMode { Line, ArcVia, ArcEnd }
    /// <summary>
    /// Holds the segments committed so far, in order, and each one starts where the previous one
    /// ended.
    /// </summary>
    private readonly List<BarPathSegment> _segments = [];
    private readonly BarCurveDocument _source;
    private readonly bool _start;
    private readonly Action<Autodesk.AutoCAD.DatabaseServices.Entity> _style;
    /// <summary>
    /// Start of the chosen end of the source curve, where the first new segment begins.
    /// </summary>
    private readonly Point2 _anchor;
    private PathMode _mode = PathMode.Line;
    private Point2? _via;
    private Point2? _cursor;
    /// <summary>
    /// Holds the segment from the latest successful preview, and it is null after a failed sample
    /// or any restart, so CommitPendingSegment has nothing to add.
    /// </summary>
    private BarPathSegment? _pending;
    /// <summary>
    /// Belongs to the jig, which disposes it when a new preview replaces it and in Dispose.
    /// </summary>
    private Autodesk.AutoCAD.DatabaseServices.Polyline? _preview;
    internal bool HasSegments => _segments.Count > 0;
    internal string? RequestedMode { get; private set; }
    internal bool FinishedByEnter { get; private set; }
    internal string? Error { get; private set; }
    /// <summary>
    /// Holds only segments that were actually committed and never the candidate under the cursor,
    /// so restarts fall back to this.
    /// </summary>
    internal BarCurveDocument CommittedModel =>
        HasSegments ? _source.Continue(_start, _segments) : _source;

    /// <summary>
    /// New segments chain from the last committed end, or from the anchor when nothing is committed
    /// yet.
    /// </summary>
    private Point2 BasePoint => HasSegments ? _segments[^1].EndMm : _anchor;

    internal BarCurveJig(
        BarCurveDocument source,
        bool start,
        Action<Autodesk.AutoCAD.DatabaseServices.Entity> style)
    {
        _source = source;
        _start = start;
        _style = style;
        _anchor = BarBodyOperations.End(source, start).Start;
        // Builds an initial preview so WorldDraw has geometry before the cursor first moves.
        Update(source);
    }

    internal PromptResult RunDrag(Editor editor)
    {
        // Cleared before each drag so a keyword or Enter from an earlier drag is not read again.
        RequestedMode = null;
        FinishedByEnter = false;
        return editor.Drag(this);
    }

    internal void RestartWithLine()
    {
        _mode = PathMode.Line;
        _via = null;
        _cursor = null;
        _pending = null;
        Error = null;
        Update(CommittedModel);
    }

    internal void RestartWithArcVia()
    {
        _mode = PathMode.ArcVia;
        _via = null;
        _cursor = null;
        _pending = null;
        Error = null;
        Update(CommittedModel);
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        string tail = HasSegments ? Localization.Messages.PathTail() : Localization.Messages.CursorTail();
        string text =
            _mode == PathMode.ArcVia
                ? Localization.Messages.ArcViaPrompt() + tail + Localization.Messages.KeywordTail()
                : _mode == PathMode.ArcEnd
                    ? Localization.Messages.ArcEndPrompt() + tail + Localization.Messages.KeywordTail()
                    : Localization.Messages.LinePrompt() + tail + Localization.Messages.KeywordTail();
        // Drawing units multiplied by DrawingUnitMm give millimetres; with unit 10, a cursor X of
        // 25 becomes 250 mm, and a 250 mm base point is shown at 25.
        double unit = _source.DrawingUnitMm;
        var options = new JigPromptPointOptions(text)
        {
            BasePoint = new Autodesk.AutoCAD.Geometry.Point3d(
                BasePoint.X / unit, BasePoint.Y / unit, 0),
            UseBasePoint = true,
            UserInputControls = UserInputControls.NullResponseAccepted
                | UserInputControls.Accept3dCoordinates
        };
        options.Keywords.Add(Localization.Messages.LineKeyword());
        options.Keywords.Add(Localization.Messages.ArcKeyword());
        options.Keywords.Add(Localization.Messages.CloseKeyword());
        // Revert is offered only while no segment has been committed.
        if (!HasSegments)
            options.Keywords.Add(Localization.Messages.RevertKeyword());
        var next = prompts.AcquirePoint(options);
        // A keyword ends the drag and leaves the chosen keyword in RequestedMode.
        if (next.Status == PromptStatus.Keyword)
        {
            RequestedMode = next.StringResult;
            return SamplerStatus.Cancel;
        }
        // An empty response is accepted through NullResponseAccepted and reported as Enter.
        if (next.Status == PromptStatus.None)
        {
            FinishedByEnter = true;
            return SamplerStatus.Cancel;
        }
        if (next.Status != PromptStatus.OK)
            return SamplerStatus.Cancel;
        var current = new Point2(next.Value.X * unit, next.Value.Y * unit);
        // Skips recomputing when the cursor has not moved and stays flat, but only if the last
        // sample succeeded, so a failed state is always retried.
        if (Error is null && _cursor is { } previous &&
            previous.DistanceTo(current) < 1e-7 &&
            Math.Abs(next.Value.Z * unit) <= 0.01)
        {
            return SamplerStatus.NoChange;
        }
        _cursor = current;
        // A preview invalidates any pending commit; clearing it makes a stale
        // Enter fail closed instead of committing an unrelated path.
        _pending = null;
        Error = null;
        try
        {
            // Z must be finite and within 0.01 mm of zero; with unit 1000, a Z of 0.00002 becomes
            // 0.02 mm and is rejected.
            if (!double.IsFinite(next.Value.Z) ||
                Math.Abs(next.Value.Z * unit) > 0.01)
                throw new ArgumentException(Localization.Messages.NonPlanarError());
            // Points closer than 0.001 mm to the base point would give a zero-length segment.
            if (current.DistanceTo(BasePoint) < .001)
                throw new ArgumentException(Localization.Messages.TinyError());
            // Only ArcEnd builds an arc, using the via point stored by CommitPendingSegment, while
            // Line and ArcVia both preview a straight segment to the cursor.
            var segment = _mode == PathMode.ArcEnd
                ? BarThreePointArc.Create(BasePoint, _via!.Value, current)
                : new BarPathSegment { Kind = Localization.Messages.LineKeyword(), StartMm = BasePoint, EndMm = current };
            // Continue checks the candidate against the source, and its exceptions land in the
            // catch below.
            var preview = _source.Continue(_start, _segments.Append(segment).ToArray());
            Update(preview);
            // Set only after the preview was built, so only a valid candidate can be committed.
            _pending = segment;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException)
        {
            // _pending stays null here, so pressing Enter after an error commits nothing.
            Error = ex.Message;
            // While picking an arc end, a failed arc still shows the straight leg to the via
            // point; otherwise only committed geometry is shown.
            if (_mode == PathMode.ArcEnd &&
                _via is { } preview)
            {
                var fallback = new BarPathSegment
                {
                    Kind = Localization.Messages.LineKeyword(), StartMm = BasePoint, EndMm = preview
                };
                Update(_source.Continue(_start, _segments.Append(fallback).ToArray()));
            }
            else Update(CommittedModel);
        }
        // Returns OK even after an error so the drag goes on and the message can update.
        return SamplerStatus.OK;
    }

    internal bool CommitPendingSegment()
    {
        // Returns false when the last sample gave no valid segment.
        if (_pending is null) return false;
        // In ArcVia no segment is added: the cursor becomes the via point and the next drag picks
        // the arc end.
        if (_mode == PathMode.ArcVia)
        {
            // Move to the endpoint choice.
            _via = _cursor;
            _mode = PathMode.ArcEnd;
            _pending = null;
            _cursor = null;
            return true;
        }
        // After a line or an arc end is added, RestartWithLine returns to line mode and redraws
        // from the committed segments.
        _segments.Add(_pending);
        RestartWithLine();
        return true;
    }

    /// <summary>
    /// Builds and styles a new polyline, then swaps it in; if styling throws, the new polyline is
    /// disposed and the old preview stays.
    /// </summary>
    private void Update(BarCurveDocument model)
    {
        var polyline = PolylineConverter.CreatePolyline(model);
        try
        {
            polyline.SetDatabaseDefaults();
            _style(polyline);
        }
        catch
        {
            polyline.Dispose();
            throw;
        }
        // The old preview is disposed only after its replacement succeeded.
        _preview?.Dispose();
        _preview = polyline;
    }

    protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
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
