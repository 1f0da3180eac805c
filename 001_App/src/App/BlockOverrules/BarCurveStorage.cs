/*
 * Stores a bar curve document on a polyline as an Xrecord in the entity's extension dictionary
 * under DataKey, splitting the serialized text into Text fields of at most 200 characters.
 * WriteDocument creates that record once, SaveDocument rewrites an existing one, and ReadDocument
 * decodes it, resolves it against the drawing's catalogue and can check that the polyline still
 * matches. Both write paths resolve the document against the catalogue and check the polyline
 * geometry before storing it. A new record must pass RegulationAuthority.RequireBar and is stamped
 * with the current regulations fingerprint. SaveDocument does the same when the record has no
 * predecessor or the design changed.
 */
using App.BeamOutlines;
using Autodesk.AutoCAD.DatabaseServices;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace App.BlockOverrules;

internal static class BarCurveStorage
{
    internal const string DataKey = "VELLAVIA_GALBETOR_BAR_V2";
    /// <summary>
    /// At 200 characters per chunk this cap allows 10,000 chunks, the same as the field count limit
    /// in ReadChunks.
    /// </summary>
    private const int MaxRecordChars = 2_000_000;
    private const int ChunkSize = 200;

    /// <summary>
    /// Returns null when there is no extension dictionary or no record; with transform false the
    /// polyline geometry is not checked against the document.
    /// </summary>
    internal static BarCurveDocument? ReadDocument(
        Entity entity, Transaction transaction,
        bool transform = true)
    {
        ArgumentNullException.ThrowIfNull(entity, Localization.Messages.LoadEntityArgument());
        ArgumentNullException.ThrowIfNull(transaction, Localization.Messages.TransactionArgument());
        if (entity.ExtensionDictionary.IsNull) return null;
        var extension = (DBDictionary)transaction.GetObject(
            entity.ExtensionDictionary, OpenMode.ForRead);
        if (!extension.Contains(DataKey)) return null;
        var record = (Xrecord)transaction.GetObject(extension.GetAt(DataKey), OpenMode.ForRead);
        // The record is decoded before the entity type check, so malformed data on any entity
        // fails here first.
        var document = BarCurveCodec.Deserialize(ReadChunks(record.Data?.AsArray()));
        if (entity is not Polyline polyline)
            throw new NotSupportedException(Localization.Messages.UnsupportedEntity());
        if (transform)
            PolylineConverter.ValidatePolyline(polyline, document);
        // Callers get the catalogue-resolved document, not the raw decoded one.
        return CatalogueStore.LoadCatalogue(entity.Database, transaction).Resolve(document);
    }

    internal static void WriteDocument(
        Polyline polyline, Transaction transaction, BarCurveDocument document)
    {
        ArgumentNullException.ThrowIfNull(polyline, Localization.Messages.SaveEntityArgument());
        ArgumentNullException.ThrowIfNull(transaction, Localization.Messages.TransactionArgument());
        ArgumentNullException.ThrowIfNull(document, Localization.Messages.DocumentArgument());
        document = CatalogueStore.LoadCatalogue(polyline.Database, transaction).Resolve(document);
        // The fingerprint is stamped only after RequireBar passes, so a rejected document is never
        // marked with the current revision.
        RegulationAuthority.RequireBar(document, stock: true); document = document with
        {
            RegulationsRevision = RegulationRules.Current.Fingerprint()
        };
        PolylineConverter.ValidatePolyline(polyline, document);
        if (polyline.ExtensionDictionary.IsNull)
            polyline.CreateExtensionDictionary();
        var extension = (DBDictionary)transaction.GetObject(
            polyline.ExtensionDictionary, OpenMode.ForWrite);
        // Writing only creates a record; an existing record or a snapshot entry makes it throw,
        // and updates go through SaveDocument.
        if (extension.Contains(DataKey) || extension.Contains(BarCurveCodec.SnapshotKey))
            throw new InvalidOperationException(Localization.Messages.RepeatedSave());
        var fields = WriteChunks(BarCurveCodec.Serialize(document));
        var record = new Xrecord { Data = new ResultBuffer([.. fields]) };
        extension.SetAt(DataKey, record);
        // Registers the new Xrecord with the transaction so it is committed or rolled back with
        // it.
        transaction.AddNewlyCreatedDBObject(record, true);
    }

    internal static void SaveDocument(
        Polyline polyline, Transaction transaction, BarCurveDocument document,
        bool refreshGeometry = true, bool allowSnapshotRepair = true)
    {
        ArgumentNullException.ThrowIfNull(polyline, Localization.Messages.SaveEntityArgument());
        ArgumentNullException.ThrowIfNull(transaction, Localization.Messages.TransactionArgument());
        ArgumentNullException.ThrowIfNull(document, Localization.Messages.DocumentArgument());
        document = CatalogueStore.LoadCatalogue(polyline.Database, transaction).Resolve(document);
        document.Validate();
        // The previous record is read with transform false, so geometry that no longer matches the
        // old document does not stop the comparison.
        if (allowSnapshotRepair && refreshGeometry)
        {
            var previous = ReadDocument(polyline, transaction, false);
            // A missing predecessor counts as a design change and goes through the full regulation
            // check.
            if (previous is null || RegulationAuthority.IsDesignChange(previous, document))
            {
                RegulationAuthority.RequireBar(document, stock: true);
                document = document with { RegulationsRevision = RegulationRules.Current.Fingerprint() };
            }
        }
        // With refreshGeometry false the polyline is not checked against the document.
        if (refreshGeometry)
            PolylineConverter.ValidatePolyline(polyline, document);
        // Unlike WriteDocument, saving never creates the dictionary; the record must already
        // exist.
        if (polyline.ExtensionDictionary.IsNull)
            throw new InvalidOperationException(Localization.Messages.UpdateMetadataRequired());
        var extension = (DBDictionary)transaction.GetObject(
            polyline.ExtensionDictionary, OpenMode.ForRead);
        if (!extension.Contains(DataKey) || extension.Contains(BarCurveCodec.SnapshotKey))
            throw new InvalidOperationException(Localization.Messages.UpdateRecordPair());
        var record = (Xrecord)transaction.GetObject(extension.GetAt(DataKey), OpenMode.ForWrite);
        var fields = WriteChunks(BarCurveCodec.Serialize(document));
        // Replaces all fields at once, so a shorter document leaves no old chunks behind.
        record.Data = new ResultBuffer([.. fields]);
    }

    /// <summary>
    /// Checks only that the key exists, not that its content decodes.
    /// </summary>
    internal static bool HasDocument(Polyline polyline, Transaction transaction)
    {
        if (polyline.ExtensionDictionary.IsNull) return false;
        var extension = (DBDictionary)transaction.GetObject(
            polyline.ExtensionDictionary, OpenMode.ForRead);
        return extension.Contains(DataKey);
    }

    private static IReadOnlyList<TypedValue> WriteChunks(string value)
    {
        // Empty or oversized text is rejected; a 450-character string becomes chunks of 200, 200
        // and 50.
        if (value.Length == 0 || value.Length > MaxRecordChars)
            throw new FormatException(Localization.Messages.InvalidRecord());
        var chunks = new List<TypedValue>();
        for (int offset = 0; offset < value.Length; offset += ChunkSize)
            chunks.Add(new TypedValue((short)DxfCode.Text,
                value[offset..Math.Min(value.Length, offset + ChunkSize)]));
        return chunks;
    }

    private static string ReadChunks(TypedValue[]? fields)
    {
        // Allows between 1 and 10,000 fields.
        if (fields is null || fields.Length is <= 0 or > 10_000)
            throw new FormatException(Localization.Messages.InvalidRecordFieldCount());
        int length = 0;
        var values = new List<string>(fields.Length);
        foreach (var field in fields)
        {
            // Each field must be a non-empty Text string of at most 200 characters, and the
            // running total is checked only after those tests pass.
            if (field.TypeCode != (short)DxfCode.Text ||
                field.Value is not string text || text.Length is < 1 or > ChunkSize ||
                (length += text.Length) > MaxRecordChars)
                throw new FormatException(Localization.Messages.InvalidRecordChunk());
            values.Add(text);
        }
        return string.Concat(values);
    }
}
