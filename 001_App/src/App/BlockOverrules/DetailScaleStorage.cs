/*
 * Stores a detail scale plan as JSON in an Xrecord under a fixed key of an entity's extension
 * dictionary, reads it back, and rescales the entity to a new plan. ApplyScalePlan first reads the
 * plan already stored on the entity. It then scales the geometry about a base point by the factor
 * between the two plans and restores the text, width, dimension-style, leader and multileader
 * sizes it captured beforehand. Last, it overwrites the stored plan, so the next call measures
 * from the new one. HasNoConflictingScaleKeys reports whether the same dictionary holds other keys
 * that share a prefix.
 */
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Detailing;

namespace App.BlockOverrules;

internal static class DetailScaleStorage
{
    private const string Key = "VELLAVIA_GALBETOR_NATIVE_PRESENTATION_SCALE";

    /// <summary>
    /// Returns true when the entity has no extension dictionary or when no key starts with the
    /// prefix, which is matched case-insensitively. The one exempt key is compared
    /// case-sensitively, so that key in a different case still counts as a conflict.
    /// </summary>
    internal static bool HasNoConflictingScaleKeys(Entity entity, Transaction transaction)
    {
        if (entity.ExtensionDictionary.IsNull)
            return true;

        DBDictionary dictionary = (DBDictionary)transaction.GetObject(
            entity.ExtensionDictionary,
            OpenMode.ForRead);
        foreach (DBDictionaryEntry item in dictionary)
        {
            if (item.Key.StartsWith(Localization.Messages.aa(), StringComparison.OrdinalIgnoreCase)
                && item.Key != Localization.Messages.io())
            {
                return false;
            }
        }

        return true;
    }

    internal static DetailScalePlan? ReadScalePlan(Entity entity, Transaction transaction)
    {
        if (entity.ExtensionDictionary.IsNull)
            return null;

        DBDictionary dictionary = (DBDictionary)transaction.GetObject(
            entity.ExtensionDictionary,
            OpenMode.ForRead);
        if (!dictionary.Contains(Key))
            return null;

        Xrecord record = (Xrecord)transaction.GetObject(
            dictionary.GetAt(Key),
            OpenMode.ForRead);
        using ResultBuffer buffer = record.Data;
        // Joins every value in the record as a string, so JSON split across several text entries
        // reads as one document. A value that is not a string makes the cast throw.
        string json = string.Concat(buffer.AsArray().Select(value => (string)value.Value!));
        // A JSON literal null deserializes to null, which is returned without validation. A plan
        // that fails Validate throws instead of being returned.
        DetailScalePlan? plan = JsonSerializer.Deserialize<DetailScalePlan>(json);
        plan?.Validate();
        return plan;
    }

    internal static void ApplyScalePlan(
        Entity entity,
        Transaction transaction,
        DetailScalePlan plan,
        Point3d basePoint)
    {
        plan.Validate();
        LayerTableRecord layer = (LayerTableRecord)transaction.GetObject(
            entity.LayerId,
            OpenMode.ForRead);
        // A locked layer is rejected before the entity is opened for write or changed in any way.
        if (layer.IsLocked)
            throw new ArgumentException(Localization.Messages.iP());

        // Reads the stored plan before the entity is upgraded for write. When no plan is stored,
        // null is passed to RelativeFactorFrom.
        double dynamicRelative = plan.RelativeFactorFrom(ReadScalePlan(entity, transaction));
        if (!entity.IsWriteEnabled)
            entity.UpgradeOpen();

        // These sizes are captured before TransformBy and written back after it. The uniform
        // scaling therefore moves and resizes the geometry, while text heights, MText width,
        // dimension style data, leader dimscale and multileader text height and arrow size keep
        // their earlier values.
        double textHeight = entity switch
        {
            DBText text => text.Height,
            MText mtext => mtext.TextHeight,
            _ => 0
        };
        double mtextWidth = entity is MText width ? width.Width : 0;
        using DimStyleTableRecord? dimensionStyle =
            (entity as Dimension)?.GetDimstyleData();
        double dimensionFactor = entity is Dimension sourceDimension
            ? sourceDimension.Dimlfac
            : 1;
        double dimensionScale = entity is Leader sourceLeader
            ? sourceLeader.Dimscale
            : 1;
        double multileaderTextHeight = entity is MLeader mleader
            && mleader.ContentType == ContentType.MTextContent
            ? mleader.TextHeight
            : 0;
        double multileaderArrowSize = entity is MLeader arrows
            ? arrows.ArrowSize
            : 0;

        entity.TransformBy(Matrix3d.Scaling(dynamicRelative, basePoint));

        switch (entity)
        {
            case DBText text:
                text.Height = textHeight;
                break;
            case MText mtext:
                mtext.TextHeight = textHeight;
                mtext.Width = mtextWidth;
                break;
            case Dimension dimension:
                dimension.SetDimstyleData(dimensionStyle);
                if (entity is not LineAngularDimension2
                    && entity is not Point3AngularDimension)
                {
                    // Dividing the linear factor by the relative scale keeps the displayed
                    // measurement. For example, with Dimlfac 1 and a relative factor of 2, a
                    // 100-unit dimension grows to 200 and Dimlfac becomes 0.5, so it still reads
                    // 100. Angular dimensions are left alone because uniform scaling does not
                    // change angles.
                    dimension.Dimlfac = dimensionFactor / dynamicRelative;
                }
                dimension.RecomputeDimensionBlock(true);
                break;
            case Leader leader:
                leader.Dimscale = dimensionScale;
                break;
            case MLeader multileader:
                if (multileader.ContentType == ContentType.MTextContent)
                    multileader.TextHeight = multileaderTextHeight;
                multileader.ArrowSize = multileaderArrowSize;
                break;
        }

        // The dictionary is created here if the entity had none, so the plan can always be stored.
        if (entity.ExtensionDictionary.IsNull)
            entity.CreateExtensionDictionary();
        DBDictionary dictionary = (DBDictionary)transaction.GetObject(
            entity.ExtensionDictionary,
            OpenMode.ForWrite);
        // The whole plan is written as one text value. It either replaces the data of the existing
        // record or goes into a new Xrecord, which the transaction must be told about.
        string json = JsonSerializer.Serialize(plan);
        using var buffer = new ResultBuffer(new TypedValue(
            (int)DxfCode.Text,
            json));
        if (dictionary.Contains(Key))
        {
            Xrecord existing = (Xrecord)transaction.GetObject(
                dictionary.GetAt(Key),
                OpenMode.ForWrite);
            existing.Data = buffer;
        }
        else
        {
            var record = new Xrecord { Data = buffer };
            dictionary.SetAt(Key, record);
            transaction.AddNewlyCreatedDBObject(record, true);
        }

        // Flags the entity's graphics as changed so the display picks up the rescale.
        entity.RecordGraphicsModified(true);
    }
}
