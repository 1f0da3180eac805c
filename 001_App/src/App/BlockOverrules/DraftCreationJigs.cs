/*
 * Drag previews for drafting. One slides a polyline outline with the cursor, one moves a block
 * reference, and one builds a closed polyline point by point in the plane of a given normal, with
 * straight or three-point-arc segments. The path jig keeps a trailing rubber-band vertex that each
 * sample moves. Its caller runs RunDrag in a loop, reads the Finish, Undo, ModeChanged and
 * InvalidPlane flags left by how the drag ended, and then calls TryAddVertex, UndoVertex or
 * RemoveLastSegment.
 */
using System;

using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
using Messages = global::Localization.Messages;

namespace App.BlockOverrules;

/// <summary>
/// The curve is shifted in place by the difference from the previous Position, which starts at the
/// origin, so after the drag Position holds the total offset applied to the curve.
/// </summary>
internal sealed class PositionDrawJig : DrawJig
{
    private Polyline _curve;
    private readonly double _factor;
    public PositionDrawJig(Polyline curve, double factor) { _curve = curve; _factor = factor; Position = Point3d.Origin; }
    internal Point3d Position { get; private set; }
    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var point = prompts.AcquirePoint(new JigPromptPointOptions(Messages.RectangleOppositeMm()) { UserInputControls = UserInputControls.Accept3dCoordinates });
        // A point more than 0.01 off the XY plane, after scaling by _factor, ends the drag instead
        // of being flattened.
        if (point.Status != PromptStatus.OK || Math.Abs(point.Value.Z * _factor) > 0.01) return SamplerStatus.Cancel;
        var candidate = new Point3d(point.Value.X, point.Value.Y, 0);
        if (candidate.DistanceTo(Position) < 1e-8) return SamplerStatus.NoChange;
        _curve.TransformBy(Matrix3d.Displacement(candidate - Position)); Position = candidate; return SamplerStatus.OK;
    }
    protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw) { draw.Geometry.Draw(_curve); return true; }
}

internal sealed class BlockMoveJig : EntityJig
{
    private readonly BlockReference _reference;
    private Point3d _candidate;
    internal BlockMoveJig(BlockReference reference) : base(reference) { _reference = reference; _candidate = reference.Position; }
    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var point = prompts.AcquirePoint(new JigPromptPointOptions(Messages.PlaceBlockMm()) { UserInputControls = UserInputControls.Accept3dCoordinates });
        if (point.Status != PromptStatus.OK) return SamplerStatus.Cancel;
        if (_candidate.DistanceTo(point.Value) < 1e-8) return SamplerStatus.NoChange;
        _candidate = point.Value; return SamplerStatus.OK;
    }
    protected override bool Update() { _reference.Position = _candidate; return true; }
}

internal sealed class PolylinePathJig : EntityJig
{
    private readonly Polyline _curve;
    private readonly Matrix3d _toPlane;
    private readonly double _factor;
    private readonly string _noun;
    private Point3d _last;
    private Point3d _candidate;
    private Point2? _via;
    private bool _arc;
    private bool _pickingVia;
    internal bool ModeChanged { get; private set; }
    internal bool Finish { get; private set; }
    internal bool Undo { get; private set; }
    internal bool InvalidPlane { get; private set; }
    /// <summary>
    /// True when the cursor is within 0.001 (scaled) of the first vertex and closing there still
    /// leaves an area. That needs four vertices counting the rubber band, or three when the first
    /// segment is an arc. A pending midpoint must also give a valid bulge.
    /// </summary>
    internal bool ClosesAtFirst => !_pickingVia && (_curve.NumberOfVertices >= 4 || _curve.NumberOfVertices == 3 && Math.Abs(_curve.GetBulgeAt(0)) > 1e-10)
        && (_via == null || TryBulge(out _)) && _candidate.DistanceTo(_curve.GetPoint3dAt(0)) * _factor < 0.001;
    /// <summary>
    /// Vertices are stored in the plane's own X and Y, with plane Z kept in Elevation. The two
    /// equal vertices are the start and the rubber-band end that Update moves.
    /// </summary>
    internal PolylinePathJig(Polyline curve, Point3d start, Vector3d normal, double factor, string noun = "Opening") : base(curve)
    {
        _noun = noun;
        _curve = curve; _toPlane = Matrix3d.WorldToPlane(normal); _factor = factor; _last = _candidate = start;
        var local = start.TransformBy(_toPlane); curve.Normal = normal; curve.Elevation = local.Z; curve.Closed = true;
        curve.AddVertexAt(0, new Point2d(local.X, local.Y), 0, 0, 0); curve.AddVertexAt(1, new Point2d(local.X, local.Y), 0, 0, 0);
    }
    internal PromptResult RunDrag(Editor editor) { InvalidPlane = ModeChanged = false; Undo = Finish = false; return editor.Drag(this); }
    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var options = new JigPromptPointOptions(_pickingVia ? Messages.ArcMidpointMm() : _via != null ? Messages.ArcOffCurveMm() : Messages.NextPointEnterMm() + _noun.ToLowerInvariant() + Messages.ToCompleteEnterMm())
        { BasePoint = _last, UseBasePoint = true, UserInputControls = UserInputControls.Accept3dCoordinates | UserInputControls.NullResponseAccepted | UserInputControls.GovernedByOrthoMode };
        options.Keywords.Add(Messages.FinishEnter()); options.Keywords.Add(Messages.UndoKeyword()); options.Keywords.Add(Messages.ArcKeyword()); options.Keywords.Add(Messages.LineKeyword());
        var point = prompts.AcquirePoint(options);
        if (point.Status == PromptStatus.None || point.Status == PromptStatus.Keyword && point.StringResult == Messages.FinishEnter()) { Finish = true; return SamplerStatus.Cancel; }
        if (point.Status == PromptStatus.Keyword)
        {
            if (point.StringResult == Messages.UndoKeyword()) Undo = true;
            else { _arc = point.StringResult == Messages.ArcKeyword(); _pickingVia = _arc; _via = null; ModeChanged = true; }
            return SamplerStatus.Cancel;
        }
        if (point.Status != PromptStatus.OK) return SamplerStatus.Cancel;
        var local = point.Value; local = local.TransformBy(_toPlane);
        // The check is done in plane coordinates, so a point off the drawing plane ends the drag.
        if (Math.Abs(local.Z - _curve.Elevation) * _factor > 0.01) { InvalidPlane = true; return SamplerStatus.Cancel; }
        if (_candidate.DistanceTo(point.Value) * _factor < 1e-7) return SamplerStatus.NoChange;
        _candidate = point.Value; return SamplerStatus.OK;
    }
    protected override bool Update()
    {
        var candidate = _candidate.TransformBy(_toPlane);
        _curve.SetPointAt(_curve.NumberOfVertices - 1, new Point2d(candidate.X, candidate.Y));
        // The segment into the rubber band stays straight while the midpoint is being picked, or
        // when the arc can't be built.
        _curve.SetBulgeAt(_curve.NumberOfVertices - 2, TryBulge(out var bulge) ? bulge : 0);
        return true;
    }
    private bool TryBulge(out double bulge)
    {
        bulge = 0;
        if (_via is not { } via) return false;
        var last = _last.TransformBy(_toPlane); var candidate = _candidate.TransformBy(_toPlane);
        try
        {
            var arc = BarThreePointArc.Create(new Point2(last.X, last.Y), via, new Point2(candidate.X, candidate.Y));
            var center = arc.CenterMm!.Value;
            var start = Math.Atan2(last.Y - center.Y, last.X - center.X);
            var sweep = Math.Atan2(candidate.Y - center.Y, candidate.X - center.X) - start;
            // The raw angle difference can have either sign, so it is forced into (0, 2π] for
            // counter-clockwise arcs and [−2π, 0) for clockwise ones. The bulge is tan(sweep/4),
            // so a half circle of sweep π gives 1.
            if (arc.CounterClockwise) { while (sweep <= 0) sweep += 2 * Math.PI; } else while (sweep >= 0) sweep -= 2 * Math.PI;
            bulge = Math.Tan(sweep / 4);
            return double.IsFinite(bulge);
        }
        catch (ArgumentException) { return false; }
    }
    internal bool TryAddVertex()
    {
        if (_last.DistanceTo(_candidate) * _factor < 0.001) return false;
        var local = _candidate.TransformBy(_toPlane);
        // In arc mode the first accepted point is only stored as the midpoint, and no vertex is
        // added. The next point ends the arc.
        if (_pickingVia) { _via = new Point2(local.X, local.Y); _pickingVia = false; return false; }
        if (_via != null && !TryBulge(out _)) return false;
        _last = _candidate;
        _curve.AddVertexAt(_curve.NumberOfVertices, new Point2d(local.X, local.Y), 0, 0, 0);
        // Update has already placed the rubber band at the candidate with its bulge, so appending
        // a vertex commits it and starts a new rubber band. Arc mode asks for a fresh midpoint for
        // each segment.
        _via = null; _pickingVia = _arc; return true;
    }
    internal void UndoVertex()
    {
        _via = null; _pickingVia = _arc;
        if (_curve.NumberOfVertices <= 2) return;
        _curve.RemoveVertexAt(_curve.NumberOfVertices - 1);
        // The last committed vertex becomes the rubber band. It is pinned on the vertex before it,
        // and Update straightens it.
        _last = _candidate = _curve.GetPoint3dAt(_curve.NumberOfVertices - 2);
        Update();
    }
    internal void RemoveLastSegment()
    {
        // When the shape closes on the first point, the kept bulge moves onto the new last vertex
        // and shapes the closing segment. Otherwise the closing edge becomes a straight line.
        if (!ClosesAtFirst) _curve.SetBulgeAt(_curve.NumberOfVertices - 2, 0);
        _curve.RemoveVertexAt(_curve.NumberOfVertices - 1);
    }
}
