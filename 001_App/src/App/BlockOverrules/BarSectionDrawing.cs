/*
 * Draws bar cross-section symbols as AutoCAD block references tied to a bar centre-line polyline,
 * and keeps them in step with it. Inserts either reuse or create a block definition whose name
 * encodes its geometry. Each inserted reference stores its link to the centre line, an info
 * record, an optional fixed drawing unit and, for arrays, the array layout as JSON in its
 * extension dictionary. RefreshSectionBlocks walks the layouts and erases references whose source
 * is gone or is no longer a centre-line bar. It rebinds the rest when their block, info, layer,
 * colour, lineweight or scale has drifted. Every method works inside a transaction the caller
 * supplies and keeps open.
 */
using App.BeamOutlines;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using System.Text.Json;

namespace App.BlockOverrules;

internal static class BarSectionDrawing
{
    /// <summary>
    /// Keys in the section reference's extension dictionary; a value under UnitKey overrides the
    /// bar's own drawing unit during refresh.
    /// </summary>
    private const string UnitKey = "VELLAVIA_GALBETOR_SECTION_UNIT";
    private const string SourceKey = "VELLAVIA_GALBETOR_BAR_SECTION_SOURCE";
    private const string ArrayKey = "VELLAVIA_GALBETOR_BAR_SECTION_ARRAY";
    private const string InfoKey = "VELLAVIA_GALBETOR_BAR_SECTION_INFO";
    /// <summary>
    /// Block references find their centre line through SourceKey and circles through
    /// BlockPartSynchronizer; any other entity yields ObjectId.Null, which HasPlacement and
    /// RefreshSectionBlocks read as "not a section".
    /// </summary>
    internal static ObjectId ResolvePlacementId(Entity entity, Transaction transaction) =>
        entity switch
        {
            BlockReference => BeamOutlineHelper.GetLinkedId(entity, transaction, SourceKey),
            Circle => BlockPartSynchronizer.GetLinkId(entity, transaction),
            _ => ObjectId.Null
        };

    internal static bool HasPlacement(Entity entity, Transaction transaction) =>
        !ResolvePlacementId(entity, transaction).IsNull;

    /// <summary>
    /// The definition name is the prefix plus the radius's exact 64-bit pattern in hex, so equal
    /// radii share one definition and any bit difference makes a new one; for example radius 0.5
    /// gives the suffix 3FE0000000000000.
    /// </summary>
    private static ObjectId GetCircleBlock(Database database, Transaction transaction, double radius)
    {
        string blockName = $"{BarSectionMarkCatalog.Prefix}{BitConverter.DoubleToInt64Bits(radius):X16}";
        var blocks = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        if (blocks.Has(blockName))
            return blocks[blockName];

        // The table was opened for read above, so it is upgraded only when a new definition must
        // be added.
        if (!blocks.IsWriteEnabled) blocks.UpgradeOpen();
        using var definition = new BlockTableRecord { Name = blockName, Explodable = false };
        blocks.Add(definition);
        transaction.AddNewlyCreatedDBObject(definition, true);

        using var circle = new Circle(Point3d.Origin, Vector3d.ZAxis, radius);
        circle.SetDatabaseDefaults(database);
        circle.Layer = BarSectionLayerStandard.LayerName;
        circle.ColorIndex = 0;
        definition.AppendEntity(circle);
        transaction.AddNewlyCreatedDBObject(circle, true);

        using var hatch = new Hatch();
        hatch.SetDatabaseDefaults(database);
        hatch.Layer = BarSectionLayerStandard.LayerName;
        hatch.ColorIndex = 0;
        definition.AppendEntity(hatch);
        transaction.AddNewlyCreatedDBObject(hatch, true);
        hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
        hatch.Associative = true;
        // The boundary loop refers to circle.ObjectId, which exists only once the circle has been
        // appended to the definition.
        hatch.AppendLoop(HatchLoopTypes.External, new ObjectIdCollection([circle.ObjectId]));
        hatch.EvaluateHatch(true);
        return definition.ObjectId;
    }

    /// <summary>
    /// Inserts a single-bar section; when drawingUnitMm is given it is checked, applied to the
    /// projection before the radius is read, and stored on the reference.
    /// </summary>
    internal static ObjectId InsertBarSectionAt(BlockTableRecord modelSpace, Transaction transaction,
        Polyline centreLine, BarSectionProjection projection, Point3d insertionPoint,
        double? drawingUnitMm = null)
    {
        if (drawingUnitMm is double unit)
        {
            // Only 1, 10 and 1000 are accepted, the same set that ReadCommittedUnit accepts back.
            if (unit != 1D && unit != 10D && unit != 1000D)
                throw new ArgumentException("Drawing unit must be 1, 10 or 1000 millimetres.");
            projection = projection with { DrawingUnitMm = unit };
        }
        using var block = new BlockReference(insertionPoint,
            GetCircleBlock(modelSpace.Database, transaction, projection.RadiusDrawingUnits));
        // Defaults are applied first so that CopyFoundationIdentity's layer, colour and lineweight
        // are not overwritten by them.
        block.SetDatabaseDefaults();
        CopyFoundationIdentity(block, centreLine);
        modelSpace.AppendEntity(block);
        transaction.AddNewlyCreatedDBObject(block, true);
        BeamOutlineHelper.SetLinkedId(block, transaction, SourceKey, centreLine.ObjectId);
        PersistInfo(block, projection, transaction);
        // The unit record is written only for an explicit unit, so blocks placed without one
        // follow the bar's own unit on refresh.
        if (drawingUnitMm is double committedUnit)
        {
            // The extension dictionary already exists here because PersistInfo created it.
            var dictionary = (DBDictionary)transaction.GetObject(block.ExtensionDictionary, OpenMode.ForWrite);
            using var xrecord = new Xrecord
            {
                Data = new ResultBuffer(new TypedValue((int)DxfCode.Real, committedUnit))
            };
            dictionary.SetAt(UnitKey, xrecord);
            transaction.AddNewlyCreatedDBObject(xrecord, true);
        }
        return block.ObjectId;
    }

    /// <summary>
    /// Collects the world position of every circle centre under the reference, composing block
    /// transforms down through nested references.
    /// </summary>
    internal static IReadOnlyList<Point3d> CollectCircleCentres(BlockReference reference, Transaction transaction)
    {
        var centres = new List<Point3d>();
        Collect(reference.BlockTableRecord, reference.BlockTransform, 0, ref centres);
        return centres;

        void Collect(ObjectId blockId, Matrix3d transform, int depth,
            ref List<Point3d> found)
        {
            // Depth 0 is the reference's own definition, so definitions are visited at most four
            // levels deep before this throws.
            if (depth > 3)
                throw new ArgumentException("Bar representation nesting is too deep.");
            foreach (ObjectId entityId in (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead))
            {
                if (entityId.IsErased) continue;
                DBObject child = transaction.GetObject(entityId, OpenMode.ForRead);
                // Centres pass through the accumulated matrix; for example, a nested circle placed
                // at x = 5 in an array definition is moved by that offset and then by the outer
                // reference's transform.
                if (child is Circle circle)
                    found.Add(circle.Center.TransformBy(transform));
                else if (child is BlockReference nested)
                    Collect(nested.BlockTableRecord, transform * nested.BlockTransform, depth + 1, ref found);
            }
        }
    }

    /// <summary>
    /// Returns a unit only when the record holds one of the three accepted values; a missing
    /// dictionary, missing record, empty data or any other value yields null.
    /// </summary>
    private static double? ReadCommittedUnit(BlockReference reference, Transaction transaction)
    {
        if (reference.ExtensionDictionary.IsNull)
            return null;
        var dictionary = (DBDictionary)transaction.GetObject(reference.ExtensionDictionary, OpenMode.ForRead);
        if (!dictionary.Contains(UnitKey))
            return null;
        using var data = ((Xrecord)transaction.GetObject(dictionary.GetAt(UnitKey), OpenMode.ForRead)).Data;
        object? value = data?.AsArray().FirstOrDefault().Value;
        return value is double unit && (unit == 1D || unit == 10D || unit == 1000D) ? unit : null;
    }

    internal static BarSectionArray? ReadBarSectionArray(BlockReference reference, Transaction transaction)
    {
        if (reference.ExtensionDictionary.IsNull)
            return null;
        var dictionary = (DBDictionary)transaction.GetObject(reference.ExtensionDictionary, OpenMode.ForRead);
        if (!dictionary.Contains(ArrayKey))
            return null;
        using var data = ((Xrecord)transaction.GetObject(dictionary.GetAt(ArrayKey), OpenMode.ForRead)).Data;
        // All values are concatenated as text, with non-strings counting as empty, so JSON split
        // across several values still reads back whole.
        string json = string.Concat(data?.AsArray().Select(value => value.Value as string ?? string.Empty) ?? []);
        var plan = JsonSerializer.Deserialize<BarSectionArray>(json);
        // A JSON null literal deserializes to null and is rejected here; malformed text makes the
        // deserializer throw instead.
        if (plan is null) throw new ArgumentException("Bar section array data is invalid.");
        plan.Validate();
        // The stored angle is replaced by the reference's live rotation converted to degrees, so a
        // rotation applied to the block carries into any rebinding.
        return plan with { AngleDegrees = reference.Rotation * 180D / Math.PI };
    }

    /// <summary>
    /// Validates before writing, then stores the plan as one Text value, replacing an existing
    /// record's data or adding a new record.
    /// </summary>
    private static void PersistArray(BlockReference reference, BarSectionArray plan, Transaction transaction)
    {
        plan.Validate();
        if (reference.ExtensionDictionary.IsNull)
            reference.CreateExtensionDictionary();
        var dictionary = (DBDictionary)transaction.GetObject(reference.ExtensionDictionary, OpenMode.ForWrite);
        using var data = new ResultBuffer(new TypedValue((int)DxfCode.Text, JsonSerializer.Serialize(plan)));
        if (dictionary.Contains(ArrayKey))
            ((Xrecord)transaction.GetObject(dictionary.GetAt(ArrayKey), OpenMode.ForWrite)).Data = data;
        else
        {
            using var xrecord = new Xrecord { Data = data };
            dictionary.SetAt(ArrayKey, xrecord);
            transaction.AddNewlyCreatedDBObject(xrecord, true);
        }
    }

    /// <summary>
    /// Array variant: lengths are divided by the plan's placement unit, or by the projection's unit
    /// when there is no plan. For example, diameter 16, unit 10, spacing 150, first offset 50 and
    /// count 3 give radius 0.8 and circles at x = 5, 20 and 35.
    /// </summary>
    private static ObjectId GetCircleBlock(Database database, Transaction transaction,
        BarSectionProjection projection, BarSectionArray? plan)
    {
        double unit = plan?.PlacementUnitMm ?? projection.DrawingUnitMm;
        double radius = projection.DiameterMm / (2D * unit);
        if (plan is null) return GetCircleBlock(database, transaction, radius);
        plan.Validate();
        double spacing = plan.SpacingMm / unit;
        double firstOffset = plan.FirstOffsetMm / unit;
        // The name encodes radius, count, spacing and offset, so identical layouts share one
        // definition.
        string blockName = $"{BarSectionMarkCatalog.ArrayPrefix}{BitConverter.DoubleToInt64Bits(radius):X16}-{plan.Count}-{BitConverter.DoubleToInt64Bits(spacing):X16}-{BitConverter.DoubleToInt64Bits(firstOffset):X16}";
        var blocks = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        if (blocks.Has(blockName))
            return blocks[blockName];
        // Each array member is a nested reference to the shared single-circle definition rather
        // than its own circle, which is why CollectCircleCentres recurses.
        ObjectId circleId = GetCircleBlock(database, transaction, radius);
        if (!blocks.IsWriteEnabled) blocks.UpgradeOpen();
        using var definition = new BlockTableRecord { Name = blockName, Explodable = false };
        blocks.Add(definition);
        transaction.AddNewlyCreatedDBObject(definition, true);
        for (int i = 0; i < plan.Count; i++)
        {
            using var circle = new BlockReference(new Point3d(firstOffset + i * spacing, 0, 0), circleId);
            circle.SetDatabaseDefaults(database);
            circle.Layer = BarSectionLayerStandard.LayerName;
            circle.ColorIndex = 0;
            definition.AppendEntity(circle);
            transaction.AddNewlyCreatedDBObject(circle, true);
        }
        return definition.ObjectId;
    }

    internal static ObjectId InsertArrayInstance(BlockTableRecord modelSpace, Transaction transaction,
        Polyline centreLine, BarSectionProjection projection, BarSectionArray plan, Point3d insertionPoint)
    {
        using var block = new BlockReference(insertionPoint,
            GetCircleBlock(modelSpace.Database, transaction, projection, plan));
        block.SetDatabaseDefaults();
        CopyFoundationIdentity(block, centreLine);
        // Stored in degrees and converted to radians here; ReadBarSectionArray converts back.
        block.Rotation = plan.AngleDegrees * Math.PI / 180D;
        modelSpace.AppendEntity(block);
        transaction.AddNewlyCreatedDBObject(block, true);
        BeamOutlineHelper.SetLinkedId(block, transaction, SourceKey, centreLine.ObjectId);
        PersistInfo(block, projection, transaction);
        PersistArray(block, plan, transaction);
        return block.ObjectId;
    }

    /// <summary>
    /// Rebinds an existing reference to the definition for the given projection and plan, and
    /// rewrites its rotation, link, info and array records.
    /// </summary>
    internal static void RebindSectionBlock(BlockReference block, Transaction transaction, Polyline centreLine,
        BarSectionProjection projection, BarSectionArray plan)
    {
        block.UpgradeOpen();
        block.BlockTableRecord = GetCircleBlock(block.Database, transaction, projection, plan);
        block.Rotation = plan.AngleDegrees * Math.PI / 180D;
        // Scale is reset to 1 because the definition is already sized in drawing units, and
        // refresh treats any other scale as out of date.
        block.ScaleFactors = new Scale3d(1D);
        CopyFoundationIdentity(block, centreLine);
        BeamOutlineHelper.SetLinkedId(block, transaction, SourceKey, centreLine.ObjectId);
        PersistInfo(block, projection, transaction);
        PersistArray(block, plan, transaction);
    }

    /// <summary>
    /// Copies the centre line's layer, colour and lineweight onto the section so that it displays
    /// like its bar.
    /// </summary>
    private static void CopyFoundationIdentity(BlockReference block, Polyline centreLine)
    {
        block.LayerId = centreLine.LayerId;
        block.Color = centreLine.Color;
        block.LineWeight = centreLine.LineWeight;
    }

    /// <summary>
    /// True only if the info record has exactly four values that equal the projection's in order;
    /// Equals compares boxed values, so a stored value of a different type counts as a mismatch.
    /// </summary>
    private static bool MatchesExpectedInfo(BlockReference block, BarSectionProjection projection,
        Transaction transaction)
    {
        if (block.ExtensionDictionary.IsNull)
            return false;
        var dictionary = (DBDictionary)transaction.GetObject(block.ExtensionDictionary, OpenMode.ForRead);
        if (!dictionary.Contains(InfoKey))
            return false;
        using var data = ((Xrecord)transaction.GetObject(dictionary.GetAt(InfoKey), OpenMode.ForRead)).Data;
        var values = data?.AsArray();
        return values is not null && values.Length == 4
            && Equals(values[0].Value, projection.SourceEntityId)
            && Equals(values[1].Value, projection.Mark)
            && Equals(values[2].Value, projection.DiameterMm)
            && Equals(values[3].Value, projection.DrawingUnitMm);
    }

    private static void PersistInfo(BlockReference block, BarSectionProjection projection,
        Transaction transaction)
    {
        if (block.ExtensionDictionary.IsNull)
            block.CreateExtensionDictionary();
        var dictionary = (DBDictionary)transaction.GetObject(block.ExtensionDictionary, OpenMode.ForWrite);
        using var data = new ResultBuffer(
            new TypedValue((int)DxfCode.Text, projection.SourceEntityId),
            new TypedValue((int)DxfCode.Text, projection.Mark),
            new TypedValue((int)DxfCode.Real, projection.DiameterMm),
            new TypedValue((int)DxfCode.Real, projection.DrawingUnitMm));
        // An existing record is overwritten in place; otherwise a new one is added and registered
        // with the transaction.
        if (dictionary.Contains(InfoKey))
        {
            var useInfo = (Xrecord)transaction.GetObject(dictionary.GetAt(InfoKey), OpenMode.ForWrite);
            useInfo.Data = data;
            return;
        }
        using var xrecord = new Xrecord { Data = data };
        dictionary.SetAt(InfoKey, xrecord);
        transaction.AddNewlyCreatedDBObject(xrecord, true);
    }

    /// <summary>
    /// Returns the combined count of erased and rebound references.
    /// </summary>
    internal static int RefreshSectionBlocks(Database database, Transaction transaction)
    {
        int refreshed = 0;
        var blocks = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        // Layout ids are gathered first and then opened again one by one.
        var layoutIds = new List<ObjectId>();
        foreach (ObjectId layoutId in blocks)
            if (((BlockTableRecord)transaction.GetObject(layoutId, OpenMode.ForRead)).IsLayout)
                layoutIds.Add(layoutId);
        foreach (ObjectId layoutId in layoutIds)
        {
            var layout = (BlockTableRecord)transaction.GetObject(layoutId, OpenMode.ForRead);
            // Layouts that come from external references are left untouched.
            if (!layout.IsLayout || layout.IsFromExternalReference) continue;
            foreach (ObjectId entityId in layout)
            {
                if (entityId.IsErased || transaction.GetObject(entityId, OpenMode.ForRead) is not BlockReference block)
                    continue;
                ObjectId sourceId = ResolvePlacementId(block, transaction);
                if (sourceId.IsNull) continue;
                // References on locked layers are skipped entirely, including the erase cases
                // below.
                if (((LayerTableRecord)transaction.GetObject(block.LayerId, OpenMode.ForRead)).IsLocked) continue;
                // A link that is invalid or erased, points to something other than a polyline, or
                // points to a polyline with no bar document gets its section erased.
                if (!sourceId.IsValid || sourceId.IsErased
                    || transaction.GetObject(sourceId, OpenMode.ForRead) is not Polyline centreLine
                    || !BarCurveStorage.HasDocument(centreLine, transaction))
                {
                    block.UpgradeOpen();
                    block.Erase();
                    refreshed++;
                    continue;
                }
                BarCurveDocument? bar = BarCurveStorage.ReadDocument(centreLine, transaction, false);
                // Bars whose role is not the centre-line role also get their sections erased.
                if (bar is null || bar.ReinforcementRole != BarDrawingStandard.CenterLineRole)
                {
                    block.UpgradeOpen();
                    block.Erase();
                    refreshed++;
                    continue;
                }
                var projection = BarSectionProjection.FromBar(bar);
                // A committed unit overrides the unit from the bar, so that sections placed at a
                // fixed unit keep it.
                if (ReadCommittedUnit(block, transaction) is double committedUnit)
                    projection = projection with { DrawingUnitMm = committedUnit };
                var plan = ReadBarSectionArray(block, transaction);
                // Computing the expected block may create definitions, even for references that
                // then turn out to need no change.
                ObjectId expectedBlock = GetCircleBlock(database, transaction, projection, plan);
                // Colour is compared by method, index and ARGB value, and scale must be exactly 1,
                // before a reference is left as it is.
                if (block.BlockTableRecord == expectedBlock
                    && MatchesExpectedInfo(block, projection, transaction)
                    && block.LayerId == centreLine.LayerId
                    && block.Color.ColorMethod == centreLine.Color.ColorMethod
                    && block.Color.ColorIndex == centreLine.Color.ColorIndex
                    && block.Color.ColorValue.ToArgb() == centreLine.Color.ColorValue.ToArgb()
                    && block.LineWeight == centreLine.LineWeight
                    && block.ScaleFactors.Equals(new Scale3d(1D)))
                    continue;
                // Refresh rewrites the block, scale, display identity and info record, but leaves
                // the link and the array record as they are.
                block.UpgradeOpen();
                block.BlockTableRecord = expectedBlock;
                block.ScaleFactors = new Scale3d(1D);
                CopyFoundationIdentity(block, centreLine);
                PersistInfo(block, projection, transaction);
                refreshed++;
            }
        }
        return refreshed;
    }
}
