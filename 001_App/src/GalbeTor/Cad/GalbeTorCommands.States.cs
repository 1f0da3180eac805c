/*
 * Nested helper types for the commands class: two drawing jigs, plus small state holders whose
 * fields are filled in by callers and whose methods serve as predicates, selectors and per-command
 * context. CalloutPointJig rebuilds a preview polyline from the picked points plus the cursor on
 * each sample, and disposes the previous one. CalloutPlacementJig builds its callout and title
 * entities once, keeps the cut entities fixed and drags only the title entities.
 * MultiBarMarkContext gathers the points where bar curves cross a cut line, keyed by source
 * handle, and decides which target owns each source. DelegateCache exposes a singleton with simple
 * projection methods and static nullable delegate fields.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using App.BeamOutlines;
using App.BlockOverrules;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
using GalbeTor.UI.Forms;
using GalbeTor.UI.Settings;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace GalbeTor.Cad;
using Database = Autodesk.AutoCAD.DatabaseServices.Database;

public sealed partial class GalbeTorCommands
{
    sealed partial class CalloutPointJig : DrawJig, IDisposable
    {
        /// <summary>
        /// Reads the next vertex, rubber-banded from the last picked point. A keyword stores
        /// Keyword and an empty Enter sets Finished. Both return Cancel so the drag loop ends and
        /// the caller can inspect those properties.
        /// </summary>
        SamplerStatus SamplePoint(JigPrompts prompts)
        {
            // BasePoint reads the last element of _points, so at least one point must already
            // exist. NullResponseAccepted is what makes a bare Enter come back as
            // PromptStatus.None.
            var options = new JigPromptPointOptions(Localization.Messages.oa()) { BasePoint = _points[_points.Count - 1], UseBasePoint = true, UserInputControls = UserInputControls.Accept3dCoordinates | UserInputControls.NullResponseAccepted | UserInputControls.GovernedByOrthoMode };
            options.Keywords.Add(Localization.Messages.j());
            options.Keywords.Add(Localization.Messages.FM());
            var result = prompts.AcquirePoint(options);
            if (result.Status == PromptStatus.Keyword)
            {
                Keyword = result.StringResult;
                return SamplerStatus.Cancel;
            }

            if (result.Status == PromptStatus.None)
            {
                Finished = true;
                return SamplerStatus.Cancel;
            }

            // Any other non-OK status, such as Esc, cancels without setting Keyword or Finished.
            if (result.Status != PromptStatus.OK) return SamplerStatus.Cancel;

            // A cursor that has not moved returns NoChange, so the preview is not rebuilt and
            // redrawn.
            if (End.DistanceTo(result.Value) < 1e-9) return SamplerStatus.NoChange;

            // The cursor point is appended only as a provisional vertex, and only if it lies more
            // than 1e-7 from the last point. Append yields a new sequence, so _points itself is
            // unchanged. A cursor sitting on the last vertex just redraws the existing path.
            var points = result.Value.DistanceTo(_points[_points.Count - 1]) > 1e-7 ? _points.Append(result.Value).ToArray() : _points.ToArray();
            Polyline? preview = null;
            try
            {
                // With a single point no polyline is built, so preview stays null and WorldDraw
                // draws nothing.
                if (points.Length >= 2)
                {
                    preview = new Polyline(points.Length);
                    preview.SetDatabaseDefaults();
                    // Vertices are flattened to X and Y with zero bulge and width; any Z is
                    // dropped.
                    for (var i = 0; i < points.Length; i++) preview.AddVertexAt(i, new Point2d(points[i].X, points[i].Y), 0d, 0d, 0d);
                }
            }
            catch
            {
                // A polyline that fails part-way is disposed before the exception continues, so it
                // does not leak.
                preview?.Dispose();
                throw;
            }

            // The new preview is stored before the old one is disposed, so _preview never refers
            // to a disposed object.
            var previous = _preview;
            _preview = preview;
            End = result.Value;
            previous?.Dispose();
            return SamplerStatus.OK;
        }

        protected override bool WorldDraw(WorldDraw draw)
        {
            // A drawing failure is recorded in Error instead of thrown. True is still returned, so
            // the jig carries on.
            try { if (_preview != null) draw.Geometry.Draw(_preview); }
            catch (System.Exception ex) { Error = Localization.Messages.oB() + ex.Message; }
            return true;
        }

        public void Dispose()
        {
            // Only the current preview is owned here; clearing the field makes a second Dispose
            // harmless.
            _preview?.Dispose();
            _preview = null;
        }
    }

    /// <summary>
    /// Previews a section callout: the cut entities stay on the path and the title entities follow
    /// the cursor. All of them are owned by this jig and disposed with it.
    /// </summary>
    sealed class CalloutPlacementJig : DrawJig, IDisposable
    {
        readonly List<Entity> _entities;
        readonly List<Entity> cutEntities;

        internal Point3d Position { get; private set; }

        internal CalloutPlacementJig(SectionCalloutOptions options, SectionCalloutStyle style, double unit, Point3d position, Point2[] path, Database database)
        {
            // The cut entities are built along the path. The title entities are built relative to
            // the origin and then shifted to the starting position by the displacement below.
            cutEntities = SectionCalloutFactory.BuildCalloutEntities(path, options, style, unit, true);
            _entities = SectionCalloutFactory.BuildTitleEntities(options, style, unit);
            Position = position;
            var displacement = Matrix3d.Displacement(position - Point3d.Origin);
            foreach (var entity in _entities) entity.TransformBy(displacement);
            // SetDatabaseDefaults overwrites entity properties, so color and text rotation are
            // saved first and restored after. AdjustAlignment then recomputes aligned text
            // positions against the database. rotation is non-null whenever the entity is DBText,
            // because it was read from that same entity.
            foreach (var entity in _entities.Concat(cutEntities))
            {
                var color = entity.Color;
                var rotation = (entity as DBText)?.Rotation;
                entity.SetDatabaseDefaults(database);
                entity.Color = color;
                if (entity is DBText text)
                {
                    text.Rotation = rotation!.Value;
                    text.AdjustAlignment(database);
                }
            }

            // A style whose linetype name equals the FN message keeps the default linetype, and
            // the constructor stops here.
            if (style.LinetypeName == Localization.Messages.FN()) return;

            // The transaction only reads the linetype table; a linetype that is not loaded leaves
            // the polylines on their defaults.
            using var transaction = database.TransactionManager.StartOpenCloseTransaction();
            var linetypes = (LinetypeTable)transaction.GetObject(database.LinetypeTableId, OpenMode.ForRead);
            if (!linetypes.Has(style.LinetypeName)) return;

            // Only polylines among the cut entities get the linetype. Plinegen runs the dash
            // pattern continuously across vertices instead of restarting it at each one.
            foreach (var polyline in cutEntities.OfType<Polyline>())
            {
                polyline.LinetypeId = linetypes[style.LinetypeName];
                polyline.LinetypeScale = style.LinetypeScale;
                polyline.Plinegen = true;
            }
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var options = new JigPromptPointOptions(Localization.Messages.ob()) { UserInputControls = UserInputControls.Accept3dCoordinates };
            var result = prompts.AcquirePoint(options);
            if (result.Status != PromptStatus.OK) return SamplerStatus.Cancel;
            // A point more than 1e-7 off the Z=0 plane cancels the whole drag rather than being
            // projected.
            if (Math.Abs(result.Value.Z) > 1e-7) return SamplerStatus.Cancel;

            if (Position.DistanceTo(result.Value) < 1e-9) return SamplerStatus.NoChange;

            // The title entities move by the offset from the previous position, so they are
            // translated incrementally, never rebuilt. For example, going from (10,0) to (15,5)
            // moves them by (5,5).
            var displacement = Matrix3d.Displacement(result.Value - Position);
            foreach (var entity in _entities) entity.TransformBy(displacement);
            Position = result.Value;
            return SamplerStatus.OK;
        }

        protected override bool WorldDraw(WorldDraw draw)
        {
            // Cut entities are drawn first, then the title entities.
            foreach (var entity in cutEntities.Concat(_entities)) draw.Geometry.Draw(entity);
            return true;
        }

        public void Dispose()
        {
            foreach (var entity in _entities.Concat(cutEntities)) entity.Dispose();
        }
    }

    /// <summary>
    /// Holds the settings, open write transaction and source id for one command run; every lookup
    /// goes through write.
    /// </summary>
    sealed class CommandState
    {
        public GalbeTorSettings settings;
        public Transaction write;
        public ObjectId sourceId;

        internal void ApplyStyle(Entity entity)
        {
            ApplyBarStyle(entity, settings, false, Localization.Messages.Bc());
        }

        /// <summary>The object is opened ForRead; callers must upgrade it before making any change.</summary>
        internal DBObject GetForRead(ObjectId id)
        {
            return write.GetObject(id, OpenMode.ForRead);
        }

        internal bool IsSourceReference(BlockReference b)
        {
            // A block reference counts as the source's if either the stirrup owner lookup or the
            // bar-curve owner lookup returns sourceId.
            return StirrupDistributor.FindOwnerObject(b, write) == sourceId || BarDistributionOps.FindBarCurveOwner(b, write) == sourceId;
        }
    }

    /// <summary>
    /// Gathers bar crossings along cutLine. Multiplying a drawing coordinate by unit gives the
    /// coordinates stored in hits, and ToDrawingPoint divides by unit to go back.
    /// </summary>
    sealed class MultiBarMarkContext
    {
        public Line cutLine;
        public double unit;
        public PromptPointResult first;
        public PromptPointResult last;
        public Dictionary<string, MultiMarkSource> sources;
        public List<MultiBarMarkHit> hits;
        public Func<MultiBarMarkHit, ObjectId> hitToObjectId;

        internal void AddHits(Curve curve, ObjectId sourceId, ObjectId target, BarCurveDocument model, Point3d? regionHit = null)
        {
            using var points = new Point3dCollection();
            // A supplied regionHit is used as the only crossing, and no intersection is computed.
            if (regionHit.HasValue)
            {
                var point = regionHit.GetValueOrDefault();
                points.Add(point);
            }
            else
            {
                curve.IntersectWith(cutLine, Intersect.OnBothOperands, points, IntPtr.Zero, IntPtr.Zero);
                // Fallback when IntersectWith finds nothing: a straight two-vertex polyline lying
                // near Z=0 is tested as a 2D segment, in scaled units. With unit 10, a Z of 0.0005
                // scales to 0.005, which is under 0.01 and passes.
                if (points.Count == 0 && curve is Polyline line && line.NumberOfVertices == 2 && Math.Abs(line.GetBulgeAt(0)) < 1e-12)
                {
                    var start = line.GetPoint3dAt(0);
                    var end = line.GetPoint3dAt(1);
                    if (Math.Abs(start.Z * unit) < 0.01 && Math.Abs(end.Z * unit) < 0.01)
                    {
                        var crossing = MultiMarkCrossing.Segment(new Point2(cutLine.StartPoint.X * unit, cutLine.StartPoint.Y * unit), new Point2(cutLine.EndPoint.X * unit, cutLine.EndPoint.Y * unit), new Point2(start.X * unit, start.Y * unit), new Point2(end.X * unit, end.Y * unit));
                        if (crossing.HasValue)
                        {
                            var point = crossing.GetValueOrDefault();
                            points.Add(new Point3d(point.X / unit, point.Y / unit, 0));
                        }
                    }
                }
            }

            // Hits and sources are grouped by the source's handle string.
            var key = sourceId.Handle.ToString();
            var length = cutLine.StartPoint.DistanceTo(cutLine.EndPoint);
            // The cut line is read in world coordinates (cutLine), not from the picks in first and
            // last, which are in the user's; length is read before this early return.
            if (points.Count == 0) return;
            // One target per source: an entry aimed at a different target outranks one aimed at
            // the source itself. A self-targeted call after a foreign one is ignored. A foreign
            // call after a self-targeted one removes the earlier hits. A second, different foreign
            // target is ignored, so the first one wins.
            if (sources.TryGetValue(key, out var current))
            {
                if (target == sourceId && current.Target != sourceId) return;
                if (target != sourceId && current.Target == sourceId) hits.RemoveAll(h => h.SourceKey == key);
                if (target != sourceId && current.Target != sourceId && current.Target != target) return;
            }

            foreach (var point in points)
            {
                // Crossings more than 0.01 scaled units off the plane are skipped.
                if (Math.Abs(point.Z * unit) > 0.01) continue;
                // The check sits inside the loop, so a unit mismatch throws only when at least one
                // crossing survives the Z test.
                if (model.DrawingUnitMm != unit) throw new ArgumentException(Localization.Messages.oc());

                // Quantity comes from the stirrup distribution's station count if present, then
                // from the bar distribution's, and otherwise from model.Quantity.
                var quantity = model.Distribution?.StationsMm().Count ?? model.BarDistribution?.StationsMm().Count ?? model.Quantity;
                hits.Add(new MultiBarMarkHit(key, model.Mark, model.DiameterMm, model.SteelGrade, quantity, new Point2(point.X * unit, point.Y * unit), cutLine.StartPoint.DistanceTo(point) / length, model.ReinforcementRole));
                // A self-targeted call never overwrites an existing entry; a call with a foreign
                // target always replaces it.
                if (!sources.ContainsKey(key) || target != sourceId) sources[key] = new(sourceId, target, model);
            }
        }

        internal Point3d ToDrawingPoint(Point2 p)
        {
            return new Point3d(p.X / unit, p.Y / unit, 0);
        }

        internal ObjectId SourceIdOf(MultiBarMarkHit h)
        {
            // The Dictionary indexer throws KeyNotFoundException for a hit whose key was never
            // recorded.
            return sources[h.SourceKey].Id;
        }
    }

    sealed class MarkKeyFilter
    {
        public string key;

        internal bool MatchesKey(MultiBarMarkHit h)
        {
            return h.SourceKey == key;
        }
    }

    sealed class PolylineToBarState
    {
        public Document doc;
        public GalbeTorSettings settings;
        public TransientPreview draft;
        public double factor;

        internal void ApplyBarStyle(Polyline entity, BarCurveDocument model)
        {
            GalbeTorCommands.ApplyBarStyle(entity, settings, false, model.ReinforcementRole);
        }

        internal void WriteScaledDocument(BarCurveDocument? model)
        {
            // The transient preview shows a copy of the model with DrawingUnitMm set to factor,
            // and null is passed through unchanged. A failure is written to the command line
            // instead of thrown.
            try { draft.Show(model == null ? null : model with { DrawingUnitMm = factor }); }
            catch (System.Exception ex) { doc.Editor.WriteMessage(Localization.Messages.oD() + ex.Message); }
        }
    }

    sealed class DetailPathScaler
    {
        public ObjectId[] existing;
        public ObjectId[] slabs;
        public DetailScalePlan plan;
        public Func<Point2, Point2> pointScaler;

        internal IReadOnlyList<Point2> ScalePath(IReadOnlyList<Point2> path)
        {
            // On first use pointScaler is set to ScalePoint if it was unset, and it keeps that
            // value afterwards.
            return path.Select(pointScaler ??= ScalePoint).ToArray();
        }

        internal Point2 ScalePoint(Point2 p)
        {
            // Divides by plan.Factor: with a factor of 2, (100,50) becomes (50,25).
            return new Point2(p.X / plan.Factor, p.Y / plan.Factor);
        }
    }

    sealed class DetailReadState
    {
        public Transaction read;
        public DetailPathScaler scaler;

        internal bool PassesBlockFilter(Entity e)
        {
            return DetailScaleHelper.HasScaleRecord(e, read);
        }

        internal bool HasBlockOwner(BlockReference b)
        {
            return SlabRebarPlacement.GetBoundaryPolyline(b, read) != null;
        }

        internal bool IsUnclaimed(Entity e)
        {
            // An entity is unclaimed only if it is in neither the existing nor the slabs ids and
            // has no conflicting scale keys.
            return !scaler.existing.Contains(e.ObjectId) && !scaler.slabs.Contains(e.ObjectId) && DetailScaleStorage.HasNoConflictingScaleKeys(e, read);
        }

        internal IEnumerable<ObjectId> GetBlockMembers(ObjectId id)
        {
            // The cast throws if id does not refer to a BlockReference.
            return DetailScaleHelper.GetSourceIds((BlockReference)read.GetObject(id, OpenMode.ForRead), read);
        }
    }

    sealed class DetailUpdateState
    {
        public Transaction update;

        internal int NeedsUpdate(ObjectId id)
        {
            // Returns 1 when the entity has a linked id under the bA key, and 0 otherwise.
            return !BeamOutlineHelper.GetLinkedId((Entity)update.GetObject(id, OpenMode.ForRead), update, Localization.Messages.bA()).IsNull ? 1 : 0;
        }
    }

    sealed class CoverTracker
    {
        public HashSet<ObjectId> covered;
        public Func<ObjectId, bool> IdPredicate;

        internal bool IsNotCovered(ObjectId id)
        {
            return !covered.Contains(id);
        }
    }

    sealed class CatalogueProvider
    {
        public Document doc;

        internal ElementCatalogue GetCatalogue()
        {
            // The catalogue is picked from the document's database on every call; nothing is
            // cached here.
            return PickElementCatalogue(doc.Database);
        }
    }

    sealed partial class SectionSession
    {
        public SingleBarSectionForm dialog;
        public BarCurveDocument host;
        public BarSectionProjection projection;
        public StirrupSectionGuides settings;
        public List<Point3d> guidePoints;
        public double factor;
        public ObjectId hostId;
        public List<Point3d> placed;
        public Func<Point3d, bool> PointFilter;
    }

    /// <summary>
    /// Instance is a shared singleton. The static delegate fields have no initializers, so each
    /// starts as null.
    /// </summary>
    [Serializable]
    sealed class DelegateCache
    {
        public static readonly DelegateCache Instance = new();

        public static Action<Polyline, BarCurveDocument>? ApplyDocumentToPolyline;
        public static Action<Polyline, BarCurveDocument>? StoreDocumentOnPolyline;
        public static Func<string, bool>? IsLineMatch;
        public static Func<(Polyline, BarCurveDocument), BarCurveDocument>? SelectDocumentFromPair;
        public static Func<(Polyline, BarCurveDocument), string>? SelectEntityIdFromPair;
        public static Func<(Polyline, BarCurveDocument), BarCurveDocument>? PairDocumentSelector;
        public static Func<(ObjectId, SectionBarChoice), SectionBarChoice>? SelectChoiceFromPair;
        public static Func<BarCurveDocument, string>? SelectDocumentEntityId;
        public static Func<BarCurveDocument, string>? SelectDocumentName;
        public static Func<string, int>? ParseIntText;
        public static Func<int, bool>? IsPositiveInt;
        public static Func<BarPathSegment, bool>? IsPathSegmentValid;
        public static Func<KeyValuePair<string, double>, string>? SelectKeyFromPair;
        public static Func<KeyValuePair<string, double>, string>? SelectKeyFromPairAlt;
        public static EventHandler? OnSelectionChanged;
        public static Func<ObjectId, bool>? IsObjectIdNotErased;
        public static Action<Polyline, BarCurveDocument>? ApplyPolylineDocument;
        public static Func<(ObjectId, SectionBarChoice), SectionBarChoice>? SelectChoiceForObject;
        public static Func<MultiBarMarkGroup, string>? SelectMarkGroupLabel;
        public static Func<KeyValuePair<string, MultiMarkSource>, string>? SelectSourceKey;
        public static Func<KeyValuePair<string, MultiMarkSource>, BarCurveDocument>? SelectSourceDocument;
        public static Func<BeamSource, BarCurveDocument>? SelectBeamDocument;
        public static Func<BarCurveDocument, string>? SelectDocumentMark;
        public static Func<Entity, bool>? IsEntityVisible;
        public static Func<Entity, ObjectId>? SelectEntityObjectId;
        public static Func<BlockReference, ObjectId>? SelectBlockObjectId;
        public static Func<Entity, ObjectId>? SelectEntityObjectIdAlt;
        public static Func<Entity, Extents3d>? SelectEntityExtents;
        public static Func<Extents3d, double>? SelectMinX;
        public static Func<Extents3d, double>? SelectMinY;
        public static Func<Point3d, double>? SelectPointX;
        public static Func<Point3d, double>? SelectPointY;
        public static Func<(ObjectId, SectionBarChoice), string>? SelectChoiceLabel;
        public static Func<(ObjectId, SectionBarChoice), double>? SelectChoiceValue;
        public static Func<Point2, double>? SelectPoint2X;
        public static Func<Point2, double>? SelectPoint2Y;
        public static Func<SlabRebarMember, string>? SelectSlabMemberLabel;
        public static Func<Polyline, ObjectId>? SelectPolylineObjectId;
        public static Func<Point2, double>? SelectPoint2Station;
        public static Func<Point2, double>? SelectPoint2Offset;
        public static Func<Point2, double>? SelectPoint2Distance;
        public static Func<Point2, double>? SelectPoint2Span;
        public static Func<Polyline, ObjectId>? SelectPolylineId;
        public static Func<(StirrupDistribution, double), double>? SelectStirrupSpacing;
        public static Func<BarPathSegment, bool>? IsBarSegmentValid;

        /// <summary>
        /// The match is an ordinal, case-sensitive substring test.
        /// </summary>
        internal bool MatchesLine(string line) => line.Contains(Localization.Messages.jQ(), StringComparison.Ordinal);

        internal string EntityIdOf(BarCurveDocument x) => x.EntityId;

        internal string EntityIdOfDocument(BarCurveDocument b) => b.EntityId;

        internal bool IsNotErased(ObjectId id) => !id.IsErased;

        /// <summary>
        /// Returns true for entities that are not visible.
        /// </summary>
        internal bool IsHidden(Entity e) => !e.Visible;

        internal ObjectId ObjectIdOf(Entity e) => e.ObjectId;

        internal ObjectId BlockObjectIdOf(BlockReference b) => b.ObjectId;

        internal ObjectId EntityObjectIdOf(Entity e) => e.ObjectId;

        internal Extents3d GeometricExtentsOf(Entity e) => e.GeometricExtents;

        internal double MinXOf(Extents3d b) => b.MinPoint.X;

        internal double MinYOf(Extents3d b) => b.MinPoint.Y;
    }
}
