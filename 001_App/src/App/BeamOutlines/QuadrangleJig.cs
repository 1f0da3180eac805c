/*
 * Collects four planar corners of a quadrangle with an AutoCAD drag jig and draws them, plus the
 * point under the cursor, into the caller's polyline as a live preview. RunDrag clears the
 * previous drag's flags. Once it returns, UndoRequested, InvalidPlane or the prompt result explain
 * why it stopped. TryAddPoint or UndoLastPoint then change the shared point list and redraw.
 * Distance checks and TrapezoidalProfile validation use coordinates scaled by _unit, as in
 * PointsMm.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Localization;
using GalbeTor.Core.Detailing;
using GalbeTor.Geometry;

namespace App.BeamOutlines;

internal sealed class QuadrangleJig : EntityJig
{
    private readonly Polyline _preview;
    private readonly double _unit;
    /// <summary>
    /// Committed corners. The list is never empty, because UndoLastPoint never removes the first
    /// point.
    /// </summary>
    private readonly List<Point3d> _points;
    /// <summary>
    /// Uncommitted cursor point, previewed after the committed corners.
    /// </summary>
    private Point3d _candidate;

    internal bool UndoRequested { get; private set; }
    internal bool InvalidPlane { get; private set; }
    internal string? Error { get; private set; }
    internal bool Complete => _points.Count == 4;
    internal IReadOnlyList<Point2> PointsMm => _points.Select(ToMm).ToArray();

    internal QuadrangleJig(Polyline preview, Point3d first, double unit) : base(preview)
    {
        _preview = preview;
        _unit = unit;
        _points = [first];
        _candidate = first;
        UpdatePreview();
    }

    internal PromptResult RunDrag(Editor editor)
    {
        UndoRequested = InvalidPlane = false;
        Error = null;
        return editor.Drag(this);
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        string message = _points.Count == 3
            ? Messages.Op()
            : $"{Messages.Oo()}{_points.Count + 1}{Messages.OP()}";
        JigPromptPointOptions options = new(message)
        {
            BasePoint = _points[^1],
            UseBasePoint = true,
            UserInputControls = UserInputControls.GovernedByOrthoMode |
                UserInputControls.Accept3dCoordinates
        };
        options.Keywords.Add(Messages.FM());
        PromptPointResult result = prompts.AcquirePoint(options);
        if (result.Status == PromptStatus.Keyword)
        {
            UndoRequested = true;
            return SamplerStatus.Cancel;
        }
        if (result.Status != PromptStatus.OK)
            return SamplerStatus.Cancel;
        // Rejects picks off the Z=0 plane once scaled by _unit. For example, with unit 1, Z 0.02
        // cancels the drag.
        if (Math.Abs(result.Value.Z * _unit) > 0.01)
        {
            InvalidPlane = true;
            return SamplerStatus.Cancel;
        }
        Point3d point = new(result.Value.X, result.Value.Y, 0d);
        // For the fourth corner, the cursor is replaced by the point that ProjectFourthCorner
        // returns from the three committed corners.
        if (_points.Count == 3)
        {
            Point2 projected = TrapezoidalProfile.ProjectFourthCorner(PointsMm, ToMm(point));
            point = new Point3d(projected.X / _unit, projected.Y / _unit, 0d);
        }
        // Near-identical samples return NoChange, so Update and redraw are skipped.
        if (_candidate.DistanceTo(point) * _unit < 1e-7)
            return SamplerStatus.NoChange;
        _candidate = point;
        return SamplerStatus.OK;
    }

    protected override bool Update()
    {
        UpdatePreview();
        return true;
    }

    private void UpdatePreview()
    {
        Point3d[] points = Complete
            ? _points.ToArray()
            : _points.Append(_candidate).ToArray();
        // Trims surplus vertices first. For example, after an undo, four preview vertices drop to
        // three.
        while (_preview.NumberOfVertices > points.Length)
            _preview.RemoveVertexAt(_preview.NumberOfVertices - 1);
        for (int index = 0; index < points.Length; index++)
        {
            Point2d point = new(points[index].X, points[index].Y);
            if (index < _preview.NumberOfVertices)
                _preview.SetPointAt(index, point);
            else
                _preview.AddVertexAt(index, point, 0d, 0d, 0d);
        }
        // Three or more vertices draw closed.
        _preview.Closed = points.Length >= 3;
    }

    internal bool TryAddPoint()
    {
        // Any committed corner within 1 scaled unit of the candidate blocks it.
        if (_points.Any(p => p.DistanceTo(_candidate) * _unit < 1d))
        {
            Error = Messages.OQ();
            return false;
        }
        _points.Add(_candidate);
        if (Complete)
        {
            try
            {
                // Validates the finished contour. An ArgumentException drops the fourth corner and
                // keeps its message in Error.
                TrapezoidalProfile.FromContour(PointsMm, 0);
            }
            catch (ArgumentException ex)
            {
                _points.RemoveAt(_points.Count - 1);
                Error = ex.Message;
                return false;
            }
        }
        UpdatePreview();
        return true;
    }

    internal void UndoLastPoint()
    {
        if (_points.Count > 1)
            _points.RemoveAt(_points.Count - 1);
        // The candidate snaps back to the last committed corner, so the preview shrinks at once.
        _candidate = _points[^1];
        UpdatePreview();
    }

    private Point2 ToMm(Point3d point) => new(point.X * _unit, point.Y * _unit);
}
