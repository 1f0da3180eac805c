/*
 * Stores and reads bar data on a Line. The data lives as JSON, split into text entries of an
 * Xrecord under a fixed key in the line's extension dictionary. SaveData will not overwrite it,
 * UpdateData overwrites it or falls back to SaveData, and LoadData reads it back. When there is no
 * such record, LoadData builds straight bar data from the line's registered-application xdata, or
 * returns null. Every method works through the caller's open transaction.
 */
using Autodesk.AutoCAD.DatabaseServices;
using GalbeTor.Drawing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace App.BlockOverrules;

internal static class LineDataStore
{
    private const string DataKey = "PNZ_GALBETOR_BAR_V1";

    /// <summary>
    /// True only when the extension dictionary exists and contains the key; xdata is not checked,
    /// so a line that LoadData can read from xdata still returns false here.
    /// </summary>
    internal static bool HasData(Line line, Transaction transaction)
    {
        if (line.ExtensionDictionary.IsNull)
            return false;
        var dictionary = (DBDictionary)transaction.GetObject(
            line.ExtensionDictionary,
            OpenMode.ForRead);
        return dictionary.Contains(DataKey);
    }

    internal static void SaveData(
        Line line,
        Transaction transaction,
        BarEntityData data)
    {
        data.Validate();
        if (line.ExtensionDictionary.IsNull)
            line.CreateExtensionDictionary();
        var dictionary = (DBDictionary)transaction.GetObject(
            line.ExtensionDictionary,
            OpenMode.ForWrite);
        // Existing data is never replaced here; callers that must overwrite use UpdateData
        // instead.
        if (dictionary.Contains(DataKey))
            throw new InvalidOperationException(
                "BAR 線段已經有扭彎或掛鉤資料。");

        string json = BarEntityCodec.Serialize(data);
        var chunks = new List<TypedValue>();
        // Splits the JSON into pieces of at most 200 characters, each stored as a text entry; a
        // 450-character string gives pieces of 200, 200 and 50.
        for (int index = 0; index < json.Length; index += 200)
            chunks.Add(new TypedValue(
                (int)DxfCode.Text,
                json.Substring(index, Math.Min(200, json.Length - index))));
        var record = new Xrecord
        {
            Data = new ResultBuffer(chunks.ToArray())
        };
        dictionary.SetAt(DataKey, record);
        transaction.AddNewlyCreatedDBObject(record, true);
    }

    internal static void UpdateData(
        Line line,
        Transaction transaction,
        BarEntityData data)
    {
        data.Validate();
        if (line.ExtensionDictionary.IsNull)
        {
            SaveData(line, transaction, data);
            return;
        }

        var dictionary = (DBDictionary)transaction.GetObject(
            line.ExtensionDictionary,
            OpenMode.ForWrite);
        // A dictionary without the key is handled like a missing dictionary: SaveData is called,
        // and its duplicate check then passes.
        if (!dictionary.Contains(DataKey))
        {
            SaveData(line, transaction, data);
            return;
        }

        var record = (Xrecord)transaction.GetObject(
            dictionary.GetAt(DataKey),
            OpenMode.ForWrite);
        string json = BarEntityCodec.Serialize(data);
        var chunks = new List<TypedValue>();
        for (int index = 0; index < json.Length; index += 200)
            chunks.Add(new TypedValue(
                (int)DxfCode.Text,
                json.Substring(index, Math.Min(200, json.Length - index))));
        // Replaces the whole buffer, so a shorter JSON leaves no leftover chunks from the earlier
        // data.
        record.Data = new ResultBuffer(chunks.ToArray());
    }

    internal static BarEntityData? LoadData(
        Line line,
        Transaction transaction,
        bool validateGeometry = true)
    {
        if (!line.ExtensionDictionary.IsNull)
        {
            var dictionary = (DBDictionary)transaction.GetObject(
                line.ExtensionDictionary,
                OpenMode.ForRead);
            if (dictionary.Contains(DataKey))
            {
                var record = (Xrecord)transaction.GetObject(
                    dictionary.GetAt(DataKey),
                    OpenMode.ForRead);
                TypedValue[]? values = record.Data?.AsArray();
                // Every entry must be a text string; any other type, or an empty buffer, raises
                // FormatException instead of returning null.
                if (values is null || values.Length == 0 ||
                    values.Any(v => v.TypeCode != (int)DxfCode.Text ||
                        v.Value is not string))
                    throw new FormatException(
                        "BAR 線段的擴充字典資料已損壞。");
                var data = BarEntityCodec.Deserialize(string.Concat(
                    values.Select(v => (string)v.Value!)));
                if (data.ShapeKind != BarShapeKinds.Line)
                    throw new NotSupportedException(
                        "目前僅支援 BAR LINE 扭彎與掛鉤。");
                Point2 start = data.VerticesMm[0];
                Point2 end = data.VerticesMm[1];
                // Line endpoints are compared directly with the first two stored vertices using a
                // 0.01 tolerance, and both Z values must be within 0.01 of zero; passing false
                // skips this check.
                if (validateGeometry && (
                    Math.Abs(line.StartPoint.X - start.X) > .01 ||
                    Math.Abs(line.StartPoint.Y - start.Y) > .01 ||
                    Math.Abs(line.EndPoint.X - end.X) > .01 ||
                    Math.Abs(line.EndPoint.Y - end.Y) > .01 ||
                    Math.Abs(line.StartPoint.Z) > .01 ||
                    Math.Abs(line.EndPoint.Z) > .01))
                    throw new InvalidOperationException(
                        "BAR 線段的幾何座標與資料不一致。");
                return data;
            }
        }

        // Reached when there is no extension dictionary or it lacks the key.
        var xdata = line.GetXDataForApplication(
            RecordBarMetadataCommand.RegisteredAppName);
        try
        {
            TypedValue[]? values = xdata?.AsArray();
            // Needs at least six xdata values and a version string at index 1 that matches the
            // command's version; otherwise null. The remaining values are read by position, and
            // index 5 is passed before index 4.
            if (values is null || values.Length < 6 ||
                values[1].Value is not string version ||
                version != RecordBarMetadataCommand.Version)
                return null;
            return BarEntityData.CreateStraight(
                (string)values[2].Value!,
                Convert.ToDouble(values[3].Value),
                (string)values[5].Value!,
                Convert.ToInt32(values[4].Value),
                new Point2(line.StartPoint.X, line.StartPoint.Y),
                new Point2(line.EndPoint.X, line.EndPoint.Y),
                (string?)null);
        }
        finally
        {
            // The xdata buffer is disposed even when a conversion throws.
            xdata?.Dispose();
        }
    }
}
