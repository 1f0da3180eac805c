/*
 * Rubber-band preview for drawing a polyline in the XY plane, one straight or three-point-arc
 * segment at a time. The caller runs RunDrag repeatedly and reads RequestedMode, FinishedByEnter
 * or InvalidPlane to see why a drag ended. It then commits with AcceptPoint or AcceptArcPoint, or
 * switches to arcs with BeginArcVia and SetArcVia. The last vertex is always the moving end, and
 * each commit appends a new one and passes the polyline to the optional callback.
 */
using System;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
using Messages = global::Localization.Messages;

namespace App.BlockOverrules;

internal sealed class PolylinePreviewJig : EntityJig
{
    private readonly Polyline _preview;
    private readonly double _factor;
    private readonly Action<Polyline>? _accepted;
    private Point3d _basePoint;
    private Point3d _candidate;
    private Point2? _arcVia;
    private bool _pickingArcVia;
    internal bool PickingArcVia => _pickingArcVia;
    internal bool IsArcMode => _arcVia != null;
    internal bool FinishedByEnter { get; private set; }
    internal bool InvalidPlane { get; private set; }
    internal string? RequestedMode { get; private set; }
    internal Point3d Candidate => _candidate;
    /// <summary>
    /// Starts true so the first sample returns OK and draws even if the cursor hasn't moved.
    /// BeginArcVia and SetArcVia set it again so a state change redraws at once.
    /// </summary>
    private bool _forceUpdate = true;
    internal PolylinePreviewJig(Polyline preview, Point3d basePoint, double factor = 1, Action<Polyline>? accepted = null)
        : base(preview) { _preview = preview; _factor = factor; _accepted = accepted; _basePoint = basePoint; _candidate = basePoint;
        _preview.AddVertexAt(0, new Point2d(basePoint.X, basePoint.Y), 0, 0, 0); _preview.AddVertexAt(1, new Point2d(basePoint.X, basePoint.Y), 0, 0, 0); }
    internal PromptResult RunDrag(Editor editor) { RequestedMode = null; FinishedByEnter = false; InvalidPlane = false; return editor.Drag(this); }
    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var options = new JigPromptPointOptions(IsArcMode ? Messages.SelectArcOffCurveMm() : _pickingArcVia ? Messages.SelectArcMidpointMm() : Messages.SelectNextLinePointMm())
        { BasePoint = _basePoint, UseBasePoint = true, UserInputControls = UserInputControls.Accept3dCoordinates | UserInputControls.NullResponseAccepted | UserInputControls.GovernedByOrthoMode };
        // Arc and Close are offered only while drawing straight segments.
        if (!IsArcMode && !_pickingArcVia) { options.Keywords.Add(Messages.ArcKeyword()); options.Keywords.Add(Messages.CloseKeyword()); }
        var point = prompts.AcquirePoint(options);
        if (point.Status == PromptStatus.Keyword) { RequestedMode = point.StringResult; return SamplerStatus.Cancel; }
        if (point.Status == PromptStatus.None) { FinishedByEnter = true; return SamplerStatus.Cancel; }
        if (point.Status != PromptStatus.OK) return SamplerStatus.Cancel;
        if (Math.Abs(point.Value.Z * _factor) > 0.01) { InvalidPlane = true; return SamplerStatus.Cancel; }
        if (!_forceUpdate && _candidate.DistanceTo(point.Value) * _factor < 1e-7) return SamplerStatus.NoChange;
        _candidate = point.Value; _forceUpdate = false; return SamplerStatus.OK;
    }
    protected override bool Update()
    {
        _preview.SetPointAt(_preview.NumberOfVertices - 1, new Point2d(_candidate.X, _candidate.Y));
        if (IsArcMode)
            _preview.SetBulgeAt(_preview.NumberOfVertices - 2, TryGetBulge(out var bulge) ? bulge : 0);
        else _preview.SetBulgeAt(_preview.NumberOfVertices - 2, 0);
        return true;
    }
    internal bool HasMovedEnough() => _candidate.DistanceTo(_basePoint) * _factor >= 0.001;
    /// <summary>Commits the open segment and starts the next one at the current candidate.</summary>
    internal void AcceptPoint()
    {
        _basePoint = _candidate;
        _preview.AddVertexAt(_preview.NumberOfVertices, new Point2d(_basePoint.X, _basePoint.Y), 0, 0, 0);
        // The callback gets the live preview, which still ends with the new rubber-band vertex
        // lying on the accepted point.
        _accepted?.Invoke(_preview);
    }
    /// <summary>
    /// Collapses the open segment onto the base point as a straight line, so midpoint picking
    /// starts from there.
    /// </summary>
    internal void BeginArcVia() { _pickingArcVia = true; _arcVia = null; _candidate = _basePoint; _forceUpdate = true; Update(); }
    internal void SetArcVia(Point2 via) { _pickingArcVia = false; _arcVia = via; _forceUpdate = true; Update(); }
    internal bool TryGetBulge(out double bulge)
    {
        bulge = 0;
        if (_arcVia is not { } via) return false;
        try
        {
            var arc = BarThreePointArc.Create(new Point2(_basePoint.X, _basePoint.Y), via, new Point2(_candidate.X, _candidate.Y));
            var center = arc.CenterMm!.Value;
            var start = Math.Atan2(_basePoint.Y - center.Y, _basePoint.X - center.X);
            double sweep = Math.Atan2(_candidate.Y - center.Y, _candidate.X - center.X) - start;
            // The sweep is forced to the arc's direction. For example, with base (0,0), midpoint
            // (1,1) and candidate (2,0), the centre is (1,0) and the raw sweep is 0 − π = −π. A
            // clockwise arc keeps that sweep, so the bulge is tan(−π/4) = −1.
            if (arc.CounterClockwise) { while (sweep <= 0) sweep += 2 * Math.PI; }
            else while (sweep >= 0) sweep -= 2 * Math.PI;
            bulge = Math.Tan(sweep / 4);
            return double.IsFinite(bulge);
        }
        catch (ArgumentException) { return false; }
    }
    /// <summary>
    /// Commits an arc segment. The bulge goes on the segment into the rubber band, and that vertex
    /// is pinned at the given point, which becomes the new base. Clearing the midpoint leaves arc
    /// mode before a fresh rubber band is appended.
    /// </summary>
    internal void AcceptArcPoint(Point2d candidate, double bulge)
    {
        _preview.SetBulgeAt(_preview.NumberOfVertices - 2, bulge);
        _preview.SetPointAt(_preview.NumberOfVertices - 1, candidate);
        _basePoint = new Point3d(candidate.X, candidate.Y, 0);
        _candidate = _basePoint;
        _arcVia = null;
        _preview.AddVertexAt(_preview.NumberOfVertices, candidate, 0, 0, 0);
        _accepted?.Invoke(_preview);
    }
    internal void RemoveLastVertex() => _preview.RemoveVertexAt(_preview.NumberOfVertices - 1);
}
