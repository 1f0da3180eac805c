using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using App.BeamOutlines;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace App.BlockOverrules;

/// <summary>
/// Keeps a master block's linked display parts consistent with the master. Each part carries its recorded state
/// (<see cref="State"/>); parts follow the master's transform, are patched from freshly built sources, are created
/// when missing and erased when stale.
/// </summary>
internal static class BlockPartSynchronizer {
	private const string Key = "PNZ_GALBETOR_CROSS_PART";

	private const string Owner = "PNZ_GALBETOR_CROSS_PART_OWNER";

	private const string MarksCreatedKey = "PNZ_GALBETOR_CROSS_MARKS_CREATED";

	/// <summary>The part's master, or null when it isn't linked to a live master.</summary>
	internal static ObjectId GetValidLinkId(Entity entity, Transaction tr) {
		ObjectId id = BeamOutlineHelper.GetLinkedId(entity, tr, Localization.Messages.hb());
		return id.IsNull || !id.IsValid || id.IsErased ? ObjectId.Null : id;
	}

	/// <summary>The id stored on the part under the master flag.</summary>
	internal static ObjectId GetLinkId(Entity entity, Transaction tr) => BeamOutlineHelper.GetLinkedId(entity, tr, Localization.Messages.hC());

	/// <summary>
	/// Stores on each linked part the id that the given map holds for the part's kind.
	/// </summary>
	internal static void RelinkParts(BlockReference master, Transaction tr, IReadOnlyDictionary<string, ObjectId> ids)
	{
		foreach ((Entity part, State state) in GetParts(master, tr))
			if (ids.TryGetValue(state.Kind, out ObjectId id))
				BeamOutlineHelper.SetLinkedId(part, tr, Localization.Messages.hC(), id);
	}

	private static State? ReadState(Entity entity, Transaction tr) {
		if (entity.ExtensionDictionary.IsNull) return null;
		DBDictionary dictionary = (DBDictionary)tr.GetObject(entity.ExtensionDictionary, OpenMode.ForRead);
		if (!dictionary.Contains(Localization.Messages.hc())) return null;
		using ResultBuffer data = ((Xrecord)tr.GetObject(dictionary.GetAt(Localization.Messages.hc()), OpenMode.ForRead)).Data;
		// The chunks are joined back in order before parsing; every value is expected to be a
		// string.
		return JsonSerializer.Deserialize<State>(string.Concat(data.AsArray().Select(value => (string)value.Value)));
	}

	// The state is stored as JSON split into 1000-character chunks.
	private static void WriteState(Entity entity, Transaction tr, State state) {
		if (!entity.IsWriteEnabled) entity.UpgradeOpen();
		if (entity.ExtensionDictionary.IsNull) entity.CreateExtensionDictionary();
		DBDictionary dictionary = (DBDictionary)tr.GetObject(entity.ExtensionDictionary, OpenMode.ForWrite);
		string json = JsonSerializer.Serialize(state);
		using ResultBuffer data = new(Enumerable.Range(0, (json.Length + 999) / 1000).Select(i => new TypedValue(1, json.Substring(i * 1000, Math.Min(1000, json.Length - i * 1000)))).ToArray());
		if (dictionary.Contains(Localization.Messages.hc())) ((Xrecord)tr.GetObject(dictionary.GetAt(Localization.Messages.hc()), OpenMode.ForWrite)).Data = data;
		else {
			Xrecord record = new() { Data = data };
			dictionary.SetAt(Localization.Messages.hc(), record);
			tr.AddNewlyCreatedDBObject(record, true);
		}
	}

	// The master's sibling entities that are linked to it and carry recorded state.
	private static List<(Entity Part, State State)> GetParts(BlockReference master, Transaction tr) {
		var parts = new List<(Entity Part, State State)>();
		// The ids are copied into an array before the loop, so entities added or erased while the
		// parts are handled do not disturb it.
		foreach (ObjectId id in ((BlockTableRecord)tr.GetObject(master.OwnerId, OpenMode.ForRead)).Cast<ObjectId>().ToArray()) {
			// Only entities that link to this exact, live master are taken; an entity without
			// recorded state is ignored even when it is linked.
			if (id.IsErased || tr.GetObject(id, OpenMode.ForRead) is not Entity entity || GetValidLinkId(entity, tr) != master.ObjectId) continue;
			if (ReadState(entity, tr) is not { } state) continue;
			parts.Add((entity, state));
		}
		return parts;
	}

	private static Point3d[] GetPoints(Entity entity) => entity switch {
		Line line => [line.StartPoint, line.EndPoint],
		Circle circle => [circle.Center],
		DBText text => [text.Position, text.AlignmentPoint],
		Polyline polyline => Enumerable.Range(0, polyline.NumberOfVertices).Select(polyline.GetPoint3dAt).ToArray(),
		RotatedDimension dimension => [dimension.XLine1Point, dimension.XLine2Point, dimension.DimLinePoint],
		Hatch hatch => [hatch.GeometricExtents.MinPoint],
		_ => [],
	};

	private static State CreateState(string kind, Entity entity, BlockReference master) {
		double[] view = master.BlockTransform.ToArray();
		double[][] points = GetPoints(entity).Select(p => new[] { p.X, p.Y, p.Z }).ToArray();
		// The view is recorded as the master's transform at this moment. The dimension slot stays
		// empty here, so parts created through this path are always aligned by their points.
		return new State(kind, view, null, points, (entity as Circle)?.Radius);
	}

	// Refuses to change a part that lies on a locked layer.
	private static void EnsureLayerUnlocked(Entity entity, Transaction tr) {
		if (((LayerTableRecord)tr.GetObject(entity.LayerId, OpenMode.ForRead)).IsLocked)
			throw new ArgumentException(Localization.Messages.hD());
	}

	private static void AddPart(Entity part, BlockReference master, Transaction tr, State state) {
		BlockTableRecord owner = (BlockTableRecord)tr.GetObject(master.OwnerId, OpenMode.ForWrite);
		// SetDatabaseDefaults resets a new entity's layer, colour AND text style, so put each back:
		Color color = part.Color;
		ObjectId? textStyle = (part as DBText)?.TextStyleId;
		part.SetDatabaseDefaults(master.Database);
		part.LayerId = master.LayerId;
		part.Color = color;
		if (part is DBText styled && textStyle is { } styleId) styled.TextStyleId = styleId;
		owner.AppendEntity(part);
		tr.AddNewlyCreatedDBObject(part, true);
		// Alignment can only be adjusted once the text belongs to a database.
		if (part is DBText text) text.AdjustAlignment(master.Database);
		BeamOutlineHelper.SetLinkedId(part, tr, Localization.Messages.hb(), master.ObjectId);
		WriteState(part, tr, state);
	}

	// Explodes parts that are block references into their entities and records each one as a part of its own.
	private static void ExplodeBlockParts(BlockReference master, Transaction tr) {
		foreach ((Entity part, State state) in GetParts(master, tr)) {
			if (part is not BlockReference nested) continue;
			EnsureLayerUnlocked(nested, tr);
			using DBObjectCollection pieces = [];
			nested.Explode(pieces);
			int index = 0;
			foreach (DBObject piece in pieces) {
				if (piece is not Entity entity) {
					piece.Dispose();
					continue;
				}
				using (entity) using (Entity copy = (Entity)entity.Clone()) {
					// Brings the exploded copy back from the nested block's current pose to the
					// pose recorded in its state, so the piece's recorded points match the
					// master's recorded view; the piece itself is added unchanged.
					copy.TransformBy(new Matrix3d(state.View) * nested.BlockTransform.Inverse());
					State pieceState = CreateState(state.Kind + Localization.Messages.hd() + index++.ToString(), copy, master);
					AddPart(entity, master, tr, pieceState);
				}
			}
			// The nested reference is erased only after all of its pieces have become parts of
			// their own.
			nested.UpgradeOpen();
			nested.Erase();
		}
	}

	/// <summary>
	/// Moves each stored part by the change of the master's transform since the part was recorded and records the
	/// new pose; then reattaches connecting parts. Returns the number of parts changed.
	/// </summary>
	internal static int SyncBlockTransforms(BlockReference master, Transaction tr) {
		int count = 0;
		Matrix3d transform = master.BlockTransform;
		foreach ((Entity part, State state) in GetParts(master, tr)) {
			// Parts whose recorded view matches the current transform are skipped; the comparison
			// is exact, element by element, so any rounding in the matrix counts as a change.
			if (state.View.SequenceEqual(transform.ToArray())) continue;
			EnsureLayerUnlocked(part, tr);
			part.UpgradeOpen();
			// Maps the recorded view onto the current one, so a part with its own offset from the
			// master keeps that offset; recorded points move by the same matrix so later patches
			// still measure the user's offset against them.
			Matrix3d delta = transform * new Matrix3d(state.View).Inverse();
			part.TransformBy(delta);
			WriteState(part, tr, state with { View = transform.ToArray(), Points = state.Points?.Select(p => new Point3d(p).TransformBy(delta)).Select(p => new[] { p.X, p.Y, p.Z }).ToArray() });
			count++;
		}
		// Anchors are reattached after every part has moved, so they compare against poses that
		// are already updated.
		return count + ReattachAnchors(master, tr);
	}

	// Moves the start of each connecting line recorded at an anchor circle's center onto that circle's current
	// center, and shifts the hatch that follows the anchor by the anchor's offset.
	private static int ReattachAnchors(BlockReference master, Transaction tr) {
		int count = 0;
		List<(Entity Part, State State)> all = GetParts(master, tr);
		foreach ((Entity part, State state) in all) {
			if (part is not Circle anchor || !state.Kind.StartsWith(Localization.Messages.hE())) continue;
			// The first recorded point of an anchor circle is its center at the time it was
			// recorded; the drift is measured from there.
			if (state.Points is not { Length: > 0 } pts) continue;
			Point3d center = new(pts[0]);
			Vector3d delta = anchor.Center - center;
			foreach ((Entity other, State otherState) in all) {
				if (other is Line line && otherState.Kind.StartsWith(Localization.Messages.he()) && otherState.Points is { Length: > 0 } linePts
					&& new Point3d(linePts[0]).DistanceTo(center) < 0.000001
					&& line.StartPoint.DistanceTo(anchor.Center) > 0.000001) {
					EnsureLayerUnlocked(other, tr);
					line.UpgradeOpen();
					line.StartPoint = anchor.Center;
					other.RecordGraphicsModified(true);
					count++;
				}
				// The hatch that follows anchor N is the part whose kind is the anchor prefix
				// followed by N+1; it is moved by the anchor's drift so that its lower-left extent
				// ends at its recorded point plus that drift.
				if (other is Hatch hatch && int.TryParse(state.Kind.AsSpan(Localization.Messages.hE().Length), out int index)) {
					if (otherState.Kind == string.Concat(Localization.Messages.hE(), (index + 1).ToString())
						&& otherState.Points is { Length: > 0 } hatchPts) {
						Vector3d offset = new Point3d(hatchPts[0]) + delta - hatch.GeometricExtents.MinPoint;
						if (offset.Length > 0.000001) {
							EnsureLayerUnlocked(hatch, tr);
							hatch.UpgradeOpen();
							hatch.TransformBy(Matrix3d.Displacement(offset));
							hatch.RecordGraphicsModified(true);
							count++;
						}
					}
				}
			}
		}
		return count;
	}

	// Patches an existing part from its freshly built source, keeping any offset the part has from its recorded
	// points. Returns false when the two entities differ in type (or vertex count), so the caller replaces the
	// part; true after patching in place.
	private static bool PatchPart(Entity part, Entity source, State state) {
		PartAlignment alignment = new() { old = GetPoints(part), source = GetPoints(source), baseline = state.Points };
		switch (part, source) {
			case (Line old, Line src):
				old.StartPoint = AlignPoint(0, ref alignment);
				old.EndPoint = AlignPoint(1, ref alignment);
				return true;
			case (Circle old, Circle src):
				old.Center = AlignPoint(0, ref alignment);
				// Keeps any manual change of radius: source 5, old 6, recorded 5 gives 6. The
				// result is floored at 1e-4 so the circle never gets a zero or negative radius.
				old.Radius = Math.Max(1e-4, src.Radius + old.Radius - (state.Radius ?? old.Radius));
				return true;
			case (DBText old, DBText src):
				old.Position = AlignPoint(0, ref alignment);
				old.AlignmentPoint = AlignPoint(1, ref alignment);
				old.TextString = src.TextString;
				old.Height = src.Height;
				old.TextStyleId = src.TextStyleId;
				return true;
			case (Polyline old, Polyline src):
				if (old.NumberOfVertices != src.NumberOfVertices) return false;
				for (int j = 0; j < old.NumberOfVertices; j++) {
					Point3d p = AlignPoint(j, ref alignment);
					old.SetPointAt(j, new Point2d(p.X, p.Y));
					old.SetBulgeAt(j, src.GetBulgeAt(j));
				}
				old.Closed = src.Closed;
				old.ConstantWidth = src.ConstantWidth;
				old.LineWeight = src.LineWeight;
				return true;
			case (RotatedDimension old, RotatedDimension src):
				old.XLine1Point = src.XLine1Point;
				old.XLine2Point = src.XLine2Point;
				// Dimensions recorded with only a dimension-line point keep their offset from that
				// point; otherwise they are aligned like the other kinds through the recorded
				// points.
				old.DimLinePoint = state.Points is null && state.Dimension is { } recorded
					? src.DimLinePoint + (old.DimLinePoint - new Point3d(recorded))
					: AlignPoint(2, ref alignment);
				old.DimensionText = src.DimensionText;
				old.Rotation = src.Rotation;
				return true;
			default:
				return false;
		}
	}

	// True once the master carries the flag set by Mark.
	private static bool IsMarked(BlockReference master, Transaction tr) => !master.ExtensionDictionary.IsNull && ((DBDictionary)tr.GetObject(master.ExtensionDictionary, OpenMode.ForRead)).Contains(Localization.Messages.hF());

	// Stamps the master once with the flag.
	private static void Mark(BlockReference master, Transaction tr) {
		// The flag is written only once; later calls leave the existing record as it is.
		if (IsMarked(master, tr)) return;
		if (!master.IsWriteEnabled) master.UpgradeOpen();
		if (master.ExtensionDictionary.IsNull) master.CreateExtensionDictionary();
		DBDictionary dictionary = (DBDictionary)tr.GetObject(master.ExtensionDictionary, OpenMode.ForWrite);
		using ResultBuffer data = new(new TypedValue(70, 1));
		Xrecord record = new() { Data = data };
		dictionary.SetAt(Localization.Messages.hF(), record);
		tr.AddNewlyCreatedDBObject(record, true);
	}

	/// <summary>
	/// Reconciles all linked parts with this one master: applies the master's transform, explodes nested block parts,
	/// patches or replaces each existing part from the given sources, creates missing parts, and erases stale ones.
	/// </summary>
	internal static void UpdateParts(BlockReference master, Transaction tr, List<(string Kind, Entity Part)> parts) {
		SyncBlockTransforms(master, tr);
		ExplodeBlockParts(master, tr);
		// ToDictionary throws on a duplicate kind, so each kind may appear on only one linked
		// part.
		var existing = GetParts(master, tr).ToDictionary(item => item.State.Kind);
		// Once the master has been marked or already has parts, only anchor-prefixed kinds are
		// created again; other missing kinds are treated as deliberately removed and stay absent.
		bool marksCreated = IsMarked(master, tr) || existing.Count > 0;
		foreach (var (kind, src) in parts) {
			using (src) {
				// Sources come in block coordinates; moving them into the master's pose first
				// makes the new state and the patch comparisons share one space.
				src.TransformBy(master.BlockTransform);
				State state = CreateState(kind, src, master);
				if (existing.Remove(kind, out var have)) {
					Entity old = have.Part;
					EnsureLayerUnlocked(old, tr);
					old.UpgradeOpen();
					if (PatchPart(old, src, have.State)) {
						WriteState(old, tr, state);
						if (old is DBText txt) txt.AdjustAlignment(master.Database);
						old.RecordGraphicsModified(true);
						continue;
					}
					// incompatible shape: re-anchor the replacement so it keeps the old part's offset from its recorded points
					Point3d[] now = GetPoints(old);
					double[][]? pts = have.State.Points;
					// Shifts the replacement by the distance between the old part's first point
					// and its recorded first point, which keeps a manual move across the change of
					// type.
					if (pts is { Length: > 0 } && now.Length > 0) src.TransformBy(Matrix3d.Displacement(now[0] - new Point3d(pts[0])));
					old.Erase();
					AddPart(src, master, tr, state);
					continue;
				}
				if (marksCreated && !kind.StartsWith(Localization.Messages.hE(), StringComparison.Ordinal)) continue;
				AddPart(src, master, tr, state);
			}
		}
		// Whatever is left was not produced by this build and is erased; a locked layer stops the
		// whole update with an exception.
		foreach ((Entity part, State _) in existing.Values) {
			EnsureLayerUnlocked(part, tr);
			part.UpgradeOpen();
			part.Erase();
		}
		// An empty source list leaves the master unmarked, so a later build can still create all
		// kinds.
		if (parts.Count > 0) Mark(master, tr);
	}

	/// <summary>
	/// With no baseline, or an index past the baseline or the part's own points, the source point
	/// is taken unchanged.
	/// </summary>
	private static Point3d AlignPoint(int index, ref PartAlignment alignment) => alignment.baseline is null || index >= alignment.baseline.Length || index >= alignment.old.Length
		? alignment.source[index]
		: alignment.source[index] + (alignment.old[index] - new Point3d(alignment.baseline[index]));

	private sealed record State(string Kind, double[] View, double[]? Dimension = null, double[][]? Points = null, double? Radius = null);

	[StructLayout(LayoutKind.Auto)]
	private struct PartAlignment {
		public Point3d[] old, source;
		public double[][]? baseline;
	}
}
