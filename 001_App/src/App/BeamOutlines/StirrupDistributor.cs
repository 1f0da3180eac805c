/*
 * Reconciles the stirrup-distribution block references in model space with the distribution plans
 * stored on path polylines, and lets a stirrup preview be dragged in the XY plane.
 * DistributeStirrups first commits stretches on linked references. It then collects polylines that
 * carry a distribution plan and the lines, texts and block references linked to them. It erases
 * linked entities whose path has no plan, follows moves of a lone reference, and keeps a matching
 * block or rebuilds its definition. ValidateDistribution throws when a reference or its definition
 * deviates from the plan. StirrupDragJig moves the preview polyline and an optional beam outline
 * with the cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.BlockOverrules;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
using GalbeTor.UI.Settings;
using Localization;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace App.BeamOutlines;

/// <summary>Repairs retained visual objects toward the committed stirrup plan.</summary>
internal static class StirrupDistributor
{
    private const string OwnerKey = "VELLAVIA_GALBETOR_DISTRIBUTION_OWNER";
    private const string LayerName = "GALBETOR_STIRRUP_DISTRIBUTION";

    /// <summary>
    /// Reads the path id linked from the entity; a null ObjectId means no link, which is what
    /// HasOwner tests.
    /// </summary>
    internal static ObjectId FindOwnerObject(Entity entity, Transaction transaction) =>
        BeamOutlineHelper.GetLinkedId(entity, transaction, Messages.OE());

    internal static bool HasOwner(Entity entity, Transaction transaction) =>
        !BeamOutlineHelper.GetLinkedId(entity, transaction, Messages.OE()).IsNull;

    /// <summary>
    /// Returns the number of refreshed plans plus erased orphans. Every change is made in the
    /// caller's transaction, so nothing persists unless that transaction is committed.
    /// </summary>
    internal static int DistributeStirrups(BlockTableRecord modelSpace, Transaction transaction)
    {
        DistributionTools.RefreshDistributions(modelSpace, transaction, false);
        DistributionGripOverrule.EnsureRegApp(modelSpace.Database, transaction);
        var refreshed = 0;
        foreach (var objectId in modelSpace)
        {
            // Skips erased ids and anything that is not a block reference.
            if (objectId.IsErased ||
                transaction.GetObject(objectId, OpenMode.ForRead) is not BlockReference reference)
            {
                continue;
            }

            // A reference is committed only when it links to a live polyline whose stored document
            // has a distribution plan; a true result from CommitStretch counts as one refresh.
            var pathId = FindOwnerObject(reference, transaction);
            if (pathId.IsNull || pathId.IsErased ||
                transaction.GetObject(pathId, OpenMode.ForRead) is not Polyline polyline)
            {
                continue;
            }

            var document = BarCurveStorage.ReadDocument(polyline, transaction, false);
            if (document?.Distribution is null)
            {
                continue;
            }

            if (DistributionGripOverrule.CommitStretch(reference, transaction, polyline, document, true))
            {
                refreshed++;
            }
        }

        // Second scan, run after the commits: candidateModels maps each plan-bearing polyline to
        // its document, and debris groups linked entities by the path id they point at.
        var candidateModels = new Dictionary<ObjectId, BarCurveDocument>();
        var debris = new Dictionary<ObjectId, List<Entity>>();
        foreach (var objectId in modelSpace)
        {
            if (objectId.IsErased || transaction.GetObject(objectId, OpenMode.ForRead) is not Entity entity)
            {
                continue;
            }

            if (entity is Polyline polyline && BarCurveStorage.HasDocument(polyline, transaction))
            {
                var model = BarCurveStorage.ReadDocument(polyline, transaction, false);
                if (model?.Distribution is not null)
                {
                    candidateModels[objectId] = model;
                }
            }

            // Only lines, texts and block references are gathered. Their linked id is not checked
            // here, so any link to an id that is not in candidateModels turns the group into
            // orphans below.
            if (entity is Line or DBText or BlockReference)
            {
                var pathId = BeamOutlineHelper.GetLinkedId(entity, transaction, Messages.OE());
                if (pathId.IsNull)
                {
                    continue;
                }

                if (!debris.TryGetValue(pathId, out var entities))
                {
                    debris.Add(pathId, entities = new List<Entity>());
                }

                entities.Add(entity);
            }
        }

        GalbeTorSettings settings = GalbeTorSettingsStore.Load();
        var consumed = 0;
        // Each entity in a group whose path has no plan is erased and counted in consumed.
        foreach (var orphan in debris.Where(p => !candidateModels.ContainsKey(p.Key)))
        {
            foreach (var entity in orphan.Value)
            {
                entity.UpgradeOpen();
                entity.Erase();
                consumed++;
            }
        }

        foreach (var (objectId, candidate) in candidateModels)
        {
            var model = candidate;
            // The model is validated before its plan is used, and anything Validate raises
            // propagates out of the whole call.
            model.Validate();
            var plan = model.Distribution!;
            // The factor is millimetres per drawing unit, because origin divides mm by it: StartMm
            // (2500, 1000) with factor 10 gives origin (250, 100).
            var factor = model.DrawingUnitMm;
            var existing = debris.GetValueOrDefault(objectId) ?? new List<Entity>();
            var references = existing.OfType<BlockReference>().ToArray();
            var origin = new Point3d(plan.StartMm.X / factor, plan.StartMm.Y / factor, 0.0);
            // Moves are followed only when the path's single linked entity is a block reference.
            // An XY offset is turned back into mm and added to both plan ends: a reference at
            // (252, 100) against origin (250, 100) with factor 10 adds 20 mm to both X values. An
            // offset along Z throws instead. The moved plan is saved on the polyline, and origin
            // becomes the reference position.
            if (references.Length == 1 && existing.Count == 1)
            {
                var reference = references[0];
                var delta = reference.Position - origin;
                if (Math.Abs(delta.X) > 1.0e-7 || Math.Abs(delta.Y) > 1.0e-7)
                {
                    if (Math.Abs(delta.Z) > 1.0e-7)
                    {
                        throw new InvalidOperationException(Messages.Oe());
                    }

                    var moved = plan with
                    {
                        StartMm = new Point2(plan.StartMm.X + (delta.X * factor), plan.StartMm.Y + (delta.Y * factor)),
                        EndMm = new Point2(plan.EndMm.X + (delta.X * factor), plan.EndMm.Y + (delta.Y * factor))
                    };
                    plan = moved;
                    var movedModel = model with { Distribution = plan };
                    movedModel.Validate();
                    BarCurveStorage.SaveDocument((Polyline)transaction.GetObject(objectId, OpenMode.ForWrite),
                        transaction, movedModel, true, true);
                    model = movedModel;
                    origin = reference.Position;
                    refreshed++;
                }
            }

            // Expected stirrup lines are computed in mm from the model, then converted to drawing
            // units with the same factor.
            var expected = GalbeTor.Core.Detailing.StirrupElevationGeometry.Lines(model)
                .Select(l => (
                    GalbeTor.Core.Detailing.DrawingUnits.FromMm(l.Item1, factor),
                    GalbeTor.Core.Detailing.DrawingUnits.FromMm(l.Item2, factor)))
                .ToArray();
            // Reuse is only considered for a lone reference with unit scale, zero rotation, a
            // world Z normal, and a Z position within 0.01 mm.
            var compatibleDebris = references.Length == 1 && existing.Count == 1 &&
                                   references[0].ScaleFactors.Equals(new Scale3d(1.0)) &&
                                   Math.Abs(references[0].Rotation) < 1.0e-8 &&
                                   (references[0].Normal - Vector3d.ZAxis).Length < 1.0e-8 &&
                                   Math.Abs(references[0].Position.Z) * factor < 0.01;
            if (compatibleDebris)
            {
                var definition = (BlockTableRecord)transaction.GetObject(
                    references[0].BlockTableRecord, OpenMode.ForRead);
                var actual = new List<(Point3d Start, Point3d End)>();
                // Every entity in the definition must be an open, straight, two-vertex polyline
                // lying flat in the XY plane; a Line or any other entity rules out reuse.
                foreach (var id in definition)
                {
                    if (transaction.GetObject(id, OpenMode.ForRead) is Line)
                    {
                        compatibleDebris = false;
                        break;
                    }

                    if (transaction.GetObject(id, OpenMode.ForRead) is Polyline line &&
                        line.NumberOfVertices == 2 && !line.Closed &&
                        Math.Abs(line.Elevation) * factor < 0.01 &&
                        (line.Normal - Vector3d.ZAxis).Length < 1.0e-8 &&
                        Math.Abs(line.GetBulgeAt(0)) < 1.0e-8)
                    {
                        actual.Add((line.GetPoint3dAt(0), line.GetPoint3dAt(1)));
                        continue;
                    }

                    compatibleDebris = false;
                    break;
                }

                // The counts must match, and the lines are compared pairwise in order with a
                // tolerance of 1e-5 drawing units. Each expected line is shifted by origin because
                // the definition stores geometry relative to the insertion point. The same lines
                // in a different order do not match.
                compatibleDebris &= actual.Count == expected.Length;
                for (var i = 0; compatibleDebris && i < expected.Length; i++)
                {
                    compatibleDebris =
                        actual[i].Start.DistanceTo(new Point3d(
                            expected[i].Item1.X - origin.X,
                            expected[i].Item1.Y - origin.Y, 0.0)) < 1.0e-5 &&
                        actual[i].End.DistanceTo(new Point3d(
                            expected[i].Item2.X - origin.X,
                            expected[i].Item2.Y - origin.Y, 0.0)) < 1.0e-5;
                }
            }

            // A matching block only gets restyled, and it counts as a refresh only when styling
            // reports a change.
            if (compatibleDebris)
            {
                if (DistributionStyler.ApplyDistributionStyle(references[0], transaction, settings, Messages.Bc()))
                {
                    refreshed++;
                }
            }
            else
            {
                // On a mismatch the first linked block reference, if any, is kept, and every other
                // linked entity is erased.
                var retained = references.FirstOrDefault();
                foreach (var stale in existing.Where(e => retained is null || e.ObjectId != retained.ObjectId))
                {
                    stale.UpgradeOpen();
                    stale.Erase();
                }

                EnsureLayer(modelSpace.Database, transaction);
                var table = (BlockTable)transaction.GetObject(modelSpace.Database.BlockTableId, OpenMode.ForWrite);
                // Each rebuild adds a new definition with a name made unique by a fresh GUID; the
                // definition the kept reference used before is left in the block table.
                var definition = new BlockTableRecord { Name = Messages.OF() + Guid.NewGuid().ToString(Messages.t()) };
                var definitionId = table.Add(definition);
                transaction.AddNewlyCreatedDBObject(definition, true);
                // Lines are stored relative to origin, so a reference inserted at origin
                // reproduces their model positions.
                foreach (var line in expected)
                {
                    var polyline = new Polyline();
                    polyline.AddVertexAt(0, new Point2d(
                        line.Item1.X - origin.X, line.Item1.Y - origin.Y), 0.0, 0.0, 0.0);
                    polyline.AddVertexAt(1, new Point2d(line.Item2.X - origin.X, line.Item2.Y - origin.Y), 0.0,
                        0.0, 0.0);
                    polyline.SetDatabaseDefaults();
                    definition.AppendEntity(polyline);
                    transaction.AddNewlyCreatedDBObject(polyline, true);
                }

                if (!modelSpace.IsWriteEnabled)
                {
                    modelSpace.UpgradeOpen();
                }

                // A kept reference is pointed at the new definition and reset to an identity
                // placement at origin. A new reference gets the distribution layer and is appended
                // to model space. Either way it is styled, linked back to the path polyline and
                // counted once.
                var reference = retained ?? new BlockReference(origin, definitionId);
                if (retained is null)
                {
                    reference.SetDatabaseDefaults();
                    reference.Layer = Messages.Of();
                    modelSpace.AppendEntity(reference);
                    transaction.AddNewlyCreatedDBObject(reference, true);
                }
                else
                {
                    reference.UpgradeOpen();
                    reference.BlockTableRecord = definitionId;
                    reference.Position = origin;
                    reference.ScaleFactors = new Scale3d(1.0);
                    reference.Normal = Vector3d.ZAxis;
                    reference.Rotation = 0.0;
                    reference.RecordGraphicsModified(true);
                }

                DistributionStyler.ApplyDistributionStyle(reference, transaction, settings, Messages.Bc());
                BeamOutlineHelper.SetLinkedId(reference, transaction, Messages.OE(), objectId);
                refreshed++;
            }
        }

        return refreshed + consumed;
    }

    /// <summary>
    /// Reports failure only by throwing. The reference must have unit scale, no rotation and a Z
    /// normal, and it must sit within 0.01 mm of the plan start.
    /// </summary>
    internal static void ValidateDistribution(BlockReference reference, Polyline path, BarCurveDocument document,
        Transaction transaction)
    {
        var plan = document.Distribution!;
        var unit = document.DrawingUnitMm;
        if (!reference.ScaleFactors.Equals(new Scale3d(1.0)) ||
            Math.Abs(reference.Rotation) > 1.0e-8 ||
            (reference.Normal - Vector3d.ZAxis).Length > 1.0e-8 ||
            reference.Position.DistanceTo(new Point3d(
                plan.StartMm.X / unit, plan.StartMm.Y / unit, 0.0)) * unit > 0.01)
        {
            throw new InvalidOperationException(Messages.OG());
        }

        var expected = GalbeTor.Core.Detailing.StirrupElevationGeometry.Lines(document);
        var definition = (BlockTableRecord)transaction.GetObject(
            reference.BlockTableRecord, OpenMode.ForRead);
        var actual = new List<(Point2, Point2)>();
        // Any erased, bent, closed, off-plane or non-polyline entity throws. Each vertex is
        // converted back to mm model coordinates before DistributionLineIntegrity.Validate
        // compares the lines with the expected geometry.
        foreach (var id in definition)
        {
            if (id.IsErased ||
                transaction.GetObject(id, OpenMode.ForRead) is not Polyline line || line.NumberOfVertices != 2 ||
                line.Closed || Math.Abs(line.Elevation) * unit > 0.01 ||
                (line.Normal - Vector3d.ZAxis).Length > 1.0e-8 || Math.Abs(line.GetBulgeAt(0)) > 1.0e-8)
            {
                throw new InvalidOperationException(Messages.Og());
            }

            actual.Add((ToModelPoint(line.GetPoint2dAt(0), unit, plan), ToModelPoint(line.GetPoint2dAt(1), unit, plan)));
        }

        DistributionLineIntegrity.Validate(expected, actual);
    }

    private static Point3d ToPoint3d(Point2 point) => new(point.X, point.Y, 0.0);

    /// <summary>
    /// Adds the layer only when it is missing, so repeated calls add nothing; the table is opened
    /// for write only in that case.
    /// </summary>
    private static void EnsureLayer(Database database, Transaction transaction)
    {
        var layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (layers.Has(Messages.Of()))
        {
            return;
        }

        layers.UpgradeOpen();
        var layer = new LayerTableRecord { Name = Messages.Of() };
        layers.Add(layer);
        transaction.AddNewlyCreatedDBObject(layer, true);
    }

    /// <summary>
    /// Reverses the definition layout by scaling local drawing units to mm and adding the plan
    /// start: (1.5, 0) with unit 10 and StartMm (2500, 1000) gives (2515, 1000).
    /// </summary>
    private static Point2 ToModelPoint(Point2d point, double unit, StirrupDistribution plan) =>
        new(point.X * unit + plan.StartMm.X, point.Y * unit + plan.StartMm.Y);
}

/// <summary>
/// Both polylines are transformed in place, so the caller keeps ownership and sees their final
/// positions. Position is the last accepted point, and InvalidPlane records a cancel caused by an
/// off-plane pick.
/// </summary>
internal sealed class StirrupDragJig : DrawJig
{
    private readonly Polyline _preview;
    private readonly Polyline? _beam;
    private readonly double _factor;
    private Point3d _position;

    internal StirrupDragJig(Polyline preview, Point3d position, Polyline? beam = null, double factor = 1.0)
    {
        _preview = preview;
        _beam = beam;
        _position = position;
        _factor = factor;
    }

    internal Point3d Position => _position;
    internal bool InvalidPlane { get; private set; }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        // The prompt accepts 3D input so that off-plane picks reach the Z check below rather than
        // being projected silently.
        var result = prompts.AcquirePoint(new JigPromptPointOptions(
            _beam is null ? Messages.Oh() : Messages.OH()) { UserInputControls = UserInputControls.Accept3dCoordinates });
        if (result.Status != PromptStatus.OK)
        {
            return SamplerStatus.Cancel;
        }

        // Z scaled by the factor is checked against 0.01 mm. An off-plane point cancels the drag
        // and sets InvalidPlane, so the caller can tell it from a user cancel.
        if (Math.Abs(result.Value.Z * _factor) > 0.01)
        {
            InvalidPlane = true;
            return SamplerStatus.Cancel;
        }

        var point = new Point3d(result.Value.X, result.Value.Y, 0.0);
        // Movements under 1e-7 return NoChange, which avoids a redraw.
        if (_position.DistanceTo(point) < 1.0e-7)
        {
            return SamplerStatus.NoChange;
        }

        // The displacement is incremental from the last position, so _position must be updated
        // after each transform or later moves would accumulate wrongly.
        var displacement = Matrix3d.Displacement(point - _position);
        _preview.TransformBy(displacement);
        _beam?.TransformBy(displacement);
        _position = point;
        return SamplerStatus.OK;
    }

    protected override bool WorldDraw(WorldDraw draw)
    {
        // The beam outline is drawn only when one was supplied; the preview is always drawn.
        if (_beam is not null)
        {
            draw.Geometry.Draw(_beam);
        }

        draw.Geometry.Draw(_preview);
        return true;
    }
}
