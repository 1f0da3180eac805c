/*
 * Runs an interactive two-phase drag for placing a bar mark. The first drag moves the mark's
 * Position and, for a plain curve, keeps the anchor snapped to the nearest point on the target
 * curve. The second drag turns the text direction, and keywords switch between horizontal and free
 * orientation. Every accepted sample rebuilds the preview entities through MarkPlacement, and
 * WorldDraw paints them. After RunJig the caller reads Anchor, Position and TextDirectionPoint,
 * and then disposes the jig to free the last preview entities.
 */
using System;
using System.Collections.Generic;
using App.BeamOutlines;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Localization;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;

namespace App.BlockOverrules;

internal sealed class BarMarkPlacementJig : DrawJig, IDisposable
{
    private readonly Point3d[] _sections;
    private readonly BarCurveDocument _model;
    private readonly BarMarkStyle _style;
    private Point3d _anchor;
    private readonly Curve _target;
    private readonly Database _database;
    private bool _placingText;
    private bool _horizontal;
    private string _keyword;
    private Point3d _cursor;
    private List<Entity> _entities = new();
    private Vector3d _direction = Vector3d.XAxis;

    /// <summary>
    /// The anchor starts as the curve point nearest the pick. Position starts 3 text heights right
    /// and 4 up from it. For example, TextHeightMm 2.5 and DrawingUnitMm 1 give a height of 2.5
    /// units and an offset of (7.5, 10).
    /// </summary>
    internal BarMarkPlacementJig(BarCurveDocument model, Curve target, Point3d pickPoint, BarMarkStyle style, Database database, Point3d[] sections = null)
    {
        _sections = sections;
        _model = model;
        _target = target;
        _anchor = target.GetClosestPointTo(pickPoint, false);
        _style = style;
        _database = database;
        var textHeight = style.TextHeightMm / model.DrawingUnitMm;
        Position = _anchor + new Vector3d(textHeight * 3, textHeight * 4, 0);
        RebuildEntities();
    }

    internal Point3d Anchor => _anchor;

    internal Point3d Position { get; private set; }

    internal Point3d TextDirectionPoint => Position + _direction;

    internal bool RunJig(Editor editor)
    {
        while (true)
        {
            // A cancelled or failed drag ends the whole jig with false.
            if (editor.Drag(this).Status != PromptStatus.OK)
                return false;
            // Position must lie more than 1e-6 mm from the anchor, measured in millimetres.
            // Otherwise a message is shown and the first drag repeats.
            if (Position.DistanceTo(_anchor) * _model.DrawingUnitMm > 1e-6)
                break;
            editor.WriteMessage(Messages.GJ());
        }

        _placingText = true;
        // The initial direction points horizontally away from the anchor.
        _direction = Position.X < _anchor.X ? -Vector3d.XAxis : Vector3d.XAxis;
        _cursor = Position + _direction;
        RebuildEntities();

        PromptResult result;
        while (true)
        {
            // Sampler sets _keyword and cancels the drag when a keyword is typed. Resetting it
            // before each Drag means a non-null value can only come from this pass, and the loop
            // then re-enters the drag in the new mode.
            _keyword = null;
            result = editor.Drag(this);
            if (_keyword == null)
                break;
            // Only the first keyword turns horizontal mode on; the other keyword turns it off.
            _horizontal = string.Equals(_keyword, Messages.Gj(), StringComparison.OrdinalIgnoreCase);
            UpdateDirection(_cursor);
            RebuildEntities();
        }

        return result.Status == PromptStatus.OK;
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var options = new JigPromptPointOptions(_placingText
            ? Messages.Gk() + (_horizontal ? Messages.Gj() : Messages.GL()) + Messages.Gl()
            : Messages.GK())
        {
            BasePoint = Position,
            UseBasePoint = _placingText,
            UserInputControls = UserInputControls.Accept3dCoordinates
                | (_placingText ? UserInputControls.GovernedByOrthoMode : default)
                | UserInputControls.NullResponseAccepted
        };
        if (_placingText)
        {
            options.Keywords.Add(Messages.Gj());
            options.Keywords.Add(Messages.GL());
        }

        var result = prompts.AcquirePoint(options);
        // Keywords are handled only in the text phase.
        if (_placingText && result.Status == PromptStatus.Keyword)
        {
            _keyword = result.StringResult;
            return SamplerStatus.Cancel;
        }
        if (result.Status == PromptStatus.None)
            return SamplerStatus.Cancel;
        if (result.Status != PromptStatus.OK)
            return SamplerStatus.Cancel;

        var value = result.Value;
        // Points more than 0.01 mm off the XY plane are rejected; accepted points are flattened to
        // Z = 0.
        if (Math.Abs(value.Z * _model.DrawingUnitMm) > 0.01)
            return SamplerStatus.Cancel;

        var point = new Point3d(value.X, value.Y, 0);
        if (_placingText)
        {
            _cursor = point;
            var previous = _direction;
            UpdateDirection(point);
            // An unchanged direction returns NoChange, so the entities are not rebuilt.
            if ((_direction - previous).Length < 1e-9)
                return SamplerStatus.NoChange;
        }
        else
        {
            if (Position.DistanceTo(point) < 1e-8)
                return SamplerStatus.NoChange;
            Position = point;
            // With sections the anchor stays fixed and only Position moves.
            if (_sections == null)
                _anchor = _target.GetClosestPointTo(point, false);
            _direction = Position.X < _anchor.X ? -Vector3d.XAxis : Vector3d.XAxis;
        }

        RebuildEntities();
        return SamplerStatus.OK;
    }

    /// <summary>
    /// In horizontal mode the direction is ±X depending on which side of Position the cursor lies.
    /// If the cursor is within 1e-9 in X, it falls back to the side away from the anchor. In free
    /// mode the unit vector toward the cursor is used, and the direction stays unchanged when the
    /// cursor sits on Position.
    /// </summary>
    private void UpdateDirection(Point3d cursor)
    {
        var offset = cursor - Position;
        if (_horizontal)
        {
            _direction = offset.X < -1e-9 ? -Vector3d.XAxis
                : offset.X > 1e-9 ? Vector3d.XAxis
                : Position.X < _anchor.X ? -Vector3d.XAxis : Vector3d.XAxis;
            return;
        }

        if (offset.Length > 1e-9)
            _direction = offset.GetNormal();
    }

    private void RebuildEntities()
    {
        // The previous entities are disposed before the new set replaces them.
        Dispose();
        _entities = _sections == null
            ? MarkPlacement.BuildSimpleEntities(_model, _anchor, Position, _style, TextDirectionPoint)
            : MarkPlacement.BuildKneeEntities(_model, _sections, Position, _style, TextDirectionPoint);
        if (!_placingText && _sections == null)
        {
            // During the first phase only, a circle with colour index 3 and a radius of 0.16 text
            // height marks the anchor.
            _entities.Add(new Circle(_anchor, Vector3d.ZAxis, _style.TextHeightMm / _model.DrawingUnitMm * 0.16)
            {
                ColorIndex = 3
            });
        }

        foreach (var entity in _entities)
        {
            var rotation = (entity as DBText)?.Rotation;
            var color = entity.Color;
            entity.SetDatabaseDefaults(_database);
            entity.Color = color;
            if (entity is DBText text)
            {
                text.Rotation = rotation.Value;
                text.AdjustAlignment(_database);
            }
        }
    }

    protected override bool WorldDraw(WorldDraw draw)
    {
        foreach (var entity in _entities)
            draw.Geometry.Draw(entity);
        return true;
    }

    /// <summary>
    /// Also called from RebuildEntities. It leaves the list empty, so WorldDraw draws nothing
    /// afterwards.
    /// </summary>
    public void Dispose()
    {
        foreach (var entity in _entities)
            entity.Dispose();
        _entities.Clear();
    }
}
