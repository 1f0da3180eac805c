/*
 * Lets the user drag a set of bar mark groups with the cursor while a live preview is drawn. The
 * constructor and each accepted cursor move scale the point by _unit into PositionMm.
 * RebuildPreview then disposes the previous preview entities, lays the groups out with
 * MultiBarMarkLayout.Place and builds fresh entities, which WorldDraw draws. Callers read
 * PositionMm after the drag and must dispose the jig to release the last preview.
 */
using App.BeamOutlines;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Localization;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace App.BlockOverrules;

internal sealed class BarMarkJig : DrawJig, IDisposable
{
    private readonly IReadOnlyList<MultiBarMarkGroup> _groups;
    private readonly IReadOnlyDictionary<string, BarCurveDocument> _models;
    private readonly BarMarkStyle _style;
    private readonly Database _database;
    private readonly double _unit;
    /// <summary>
    /// Owned by the jig: the list is replaced on each rebuild and its entities are disposed by
    /// Dispose.
    /// </summary>
    private List<Entity> _preview = new();

    internal BarMarkJig(
        IReadOnlyList<MultiBarMarkGroup> groups,
        IReadOnlyDictionary<string, BarCurveDocument> models,
        BarMarkStyle style,
        Database database,
        double unit,
        Point3d position)
    {
        _groups = groups;
        _models = models;
        _style = style;
        _database = database;
        _unit = unit;
        PositionMm = new Point2(position.X * unit, position.Y * unit);
        RebuildPreview();
    }

    internal Point2 PositionMm { get; private set; }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var options = new JigPromptPointOptions(Messages.IX())
        {
            UserInputControls = UserInputControls.GovernedByOrthoMode | UserInputControls.Accept3dCoordinates,
        };
        var result = prompts.AcquirePoint(options);
        if (result.Status != PromptStatus.OK)
        {
            return SamplerStatus.Cancel;
        }

        var position = new Point2(result.Value.X * _unit, result.Value.Y * _unit);
        // A move below 1e-07 in scaled units returns NoChange, so AutoCAD skips the rebuild and
        // the redraw.
        if (position.DistanceTo(PositionMm) < 1e-07)
        {
            return SamplerStatus.NoChange;
        }

        PositionMm = position;
        RebuildPreview();
        return SamplerStatus.OK;
    }

    private void RebuildPreview()
    {
        Dispose();
        foreach (var placement in MultiBarMarkLayout.Place(_groups, PositionMm, _style))
        {
            // The record copy takes the group's quantity and drops both distributions, so the
            // preview shows a single simple mark. A SourceKey missing from _models throws
            // KeyNotFoundException.
            var model = _models[placement.Group.Primary.SourceKey] with
            {
                Quantity = placement.Group.Quantity,
                Distribution = null,
                BarDistribution = null,
            };
            _preview.AddRange(MarkPlacement.BuildSimpleEntities(
                model,
                ToWorld(placement.Group.Primary.AnchorMm),
                ToWorld(placement.KneeMm),
                _style,
                ToWorld(placement.DirectionMm)));
        }

        foreach (var entity in _preview)
        {
            // Color and text rotation are saved before SetDatabaseDefaults and written back after
            // it, so the values set by BuildSimpleEntities are the ones drawn. AdjustAlignment
            // then recomputes the text's alignment geometry for the restored rotation.
            var color = entity.Color;
            var rotation = (entity as DBText)?.Rotation;
            entity.SetDatabaseDefaults(_database);
            entity.Color = color;
            if (entity is DBText text)
            {
                text.Rotation = rotation!.Value;
                text.AdjustAlignment(_database);
            }
        }
    }

    protected override bool WorldDraw(WorldDraw draw)
    {
        foreach (var entity in _preview)
        {
            draw.Geometry.Draw(entity);
        }

        return true;
    }

    public void Dispose()
    {
        foreach (var entity in _preview)
        {
            entity.Dispose();
        }

        _preview.Clear();
    }

    /// <summary>
    /// This is the inverse of the scaling by _unit, with Z fixed at 0: with _unit 10, (250, 100)
    /// becomes (25, 10, 0).
    /// </summary>
    private Point3d ToWorld(Point2 point) => new(point.X / _unit, point.Y / _unit, 0d);
}
