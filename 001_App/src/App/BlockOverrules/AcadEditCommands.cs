/*
 * Links hidden distribution polylines to the polyline they were built from, keeps them in step
 * with it, and previews where a distribution mark goes. CreateDistributionPolyline adds a hidden
 * polyline next to a source, stores its document and records the source's id under a fixed key.
 * FindDistributionId and HasDistribution read that key back. RefreshDistributions walks a space
 * and erases displays whose source is gone, or that no block reference claims when asked. It
 * rewrites displays whose refreshed document differs. DistributionJig slides a preview along the
 * perpendicular through the distribution start and rebuilds the mark entities as it moves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.BeamOutlines;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Localization;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.UI;
using GalbeTor.UI.Settings;
using AcRx = Autodesk.AutoCAD.Runtime;

namespace App.BlockOverrules;

internal static class DistributionTools
{
    /// <summary>
    /// Key under which a display polyline stores the id of its source polyline; creation and both
    /// lookups use the same key.
    /// </summary>
    private const string SourceKey = "VELLAVIA_GALBETOR_DISTRIBUTION_SOURCE";

    internal static ObjectId FindDistributionId(Entity entity, Transaction tr)
        => BeamOutlineHelper.GetLinkedId(entity, tr, SourceKey);

    internal static bool HasDistribution(Entity entity, Transaction tr)
        => !BeamOutlineHelper.GetLinkedId(entity, tr, SourceKey).IsNull;

    internal static Polyline CreateDistributionPolyline(
        Polyline source, BarCurveDocument master, StirrupDistribution distribution, Transaction tr)
    {
        var document = DistributionInstance.Create(master, distribution);
        var polyline = PolylineConverter.CreatePolyline(document);
        // The new polyline takes the source database's defaults and the source's layer, is hidden,
        // and is appended to whichever block table record owns the source.
        polyline.SetDatabaseDefaults(source.Database);
        polyline.LayerId = source.LayerId;
        polyline.Visible = false;
        ((BlockTableRecord)tr.GetObject(source.OwnerId, OpenMode.ForWrite)).AppendEntity(polyline);
        tr.AddNewlyCreatedDBObject(polyline, true);
        // The document is written only after the polyline is in the database and registered with
        // the transaction; the link back to the source is set last.
        BarCurveStorage.WriteDocument(polyline, tr, document);
        BeamOutlineHelper.SetLinkedId(
            polyline, tr, SourceKey, source.ObjectId);
        return polyline;
    }

    internal static int RefreshDistributions(
        BlockTableRecord space, Transaction tr, bool purgeOrphanDisplays = false)
    {
        var n = 0;
        // Ids are copied into an array so erasing displays inside the loop cannot disturb the
        // enumeration; the same array is searched for owning block references.
        var ids = space.Cast<ObjectId>().Where(id => !id.IsErased).ToArray();
        foreach (var id in ids)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not Polyline display)
            {
                continue;
            }

            var source = FindDistributionId(display, tr);
            if (source.IsNull)
            {
                continue;
            }
            // A null link means the polyline is not a display and is skipped; an erased or invalid
            // source marks it as orphaned.
            var missing = source.IsErased || !source.IsValid;
            if (purgeOrphanDisplays && !missing)
            {
                // With purging on, a display whose source still exists still counts as orphaned
                // when no block reference in the space resolves to this display's id through
                // either owner lookup.
                missing = !ids.Any(display => !display.IsErased
                    && tr.GetObject(display, OpenMode.ForRead) is BlockReference r
                    && (BarDistributionOps.FindBarCurveOwner(r, tr) == id || StirrupDistributor.FindOwnerObject(r, tr) == id));
            }
            if (missing)
            {
                // Orphans are opened for write only here, erased and counted in the returned
                // total.
                display.UpgradeOpen();
                display.Erase();
                n++;
                continue;
            }
            if (tr.GetObject(source, OpenMode.ForRead) is not Polyline master)
            {
                continue;
            }
            var masterDocument = BarCurveStorage.ReadDocument(master, tr, false);
            var displayDocument = BarCurveStorage.ReadDocument(display, tr, false);
            // Either document failing to read leaves the display untouched and uncounted.
            if (masterDocument is null || displayDocument is null)
            {
                continue;
            }
            var document = DistributionInstance.Refresh(masterDocument, displayDocument);
            // Equal serialized forms mean the display is already current, so only real changes
            // open it for write and add to the count.
            if (BarCurveCodec.Serialize(document) == BarCurveCodec.Serialize(displayDocument))
            {
                continue;
            }
            display.UpgradeOpen();
            PolylineConverter.ApplyToPolyline(display, document);
            BarCurveStorage.SaveDocument(display, tr, document, true, true);
            n++;
        }
        return n;
    }
}

/// <summary>
/// Preview jig that keeps a list of mark entities it owns and disposes, rebuilt for each new cursor
/// position.
/// </summary>
internal sealed class DistributionJig : DrawJig, IDisposable
{
    private readonly BarCurveDocument _model;
    private readonly BarMarkStyle _style;
    private readonly Database _database;
    private readonly Point3d _start;
    private readonly Vector3d _normal;
    private List<Entity> _entities = new List<Entity>();

    internal Point3d Position { get; private set; }
    internal int Side { get; private set; } = 1;

    internal DistributionJig(
        BarCurveDocument model, BarMarkStyle style, Database database, Point3d point)
    {
        _model = model;
        _style = style;
        _database = database;
        // Uses Distribution when set, else BarDistribution, and converts its start from
        // millimetres to drawing units: StartMm (5000, 2000) with DrawingUnitMm 10 gives (500,
        // 200).
        var distribution = model.Distribution ?? model.BarDistribution;
        _start = new Point3d(
            distribution.StartMm.X / model.DrawingUnitMm,
            distribution.StartMm.Y / model.DrawingUnitMm, 0);
        var angle = MarkPlacement.GetDistributionAngle(model);
        // The distribution direction turned 90° counterclockwise.
        _normal = new Vector3d(-Math.Sin(angle), Math.Cos(angle), 0);
        Update(point);
        Rebuild();
    }

    private void Update(Point3d point)
    {
        // Projects the cursor offset onto the normal so Position only slides along that
        // perpendicular. With angle 0 the normal is (0, 1); start (500, 200) and cursor (520, 180)
        // give delta -20, Side -1 and Position (500, 180).
        var delta = (point - _start).DotProduct(_normal);
        Side = delta >= 0 ? 1 : -1;
        Position = _start + _normal * delta;
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var result = prompts.AcquirePoint(new JigPromptPointOptions(Messages.BreakInPoint)
        { UserInputControls = UserInputControls.Accept3dCoordinates });
        if (result.Status != PromptStatus.OK)
        {
            return SamplerStatus.Cancel;
        }
        var old = Position;
        Update(result.Value);
        // Moves under 1E-08 return NoChange so the entities are not rebuilt for the same position.
        if (old.DistanceTo(Position) < 1E-08)
        {
            return SamplerStatus.NoChange;
        }
        Rebuild();
        return SamplerStatus.OK;
    }

    private void Rebuild()
    {
        Dispose();
        _entities = MarkPlacement.BuildRotatedEntities(_model, Position, _style, Side);
        foreach (var entity in _entities)
        {
            // The colour and text rotation set by the builder are kept across SetDatabaseDefaults
            // and restored; AdjustAlignment then places the text in this database.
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

    protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
    {
        foreach (var entity in _entities)
        {
            draw.Geometry.Draw(entity);
        }
        return true;
    }

    /// <summary>
    /// Rebuild also calls this, so clearing the list leaves the jig usable for the next set.
    /// </summary>
    public void Dispose()
    {
        foreach (var entity in _entities)
        {
            entity.Dispose();
        }
        _entities.Clear();
    }
}
