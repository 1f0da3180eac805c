/*
 * Stores a StirrupSectionGuides value as JSON text in an Xrecord under a fixed key in an entity's
 * extension dictionary, and reads it back. SaveGuides serializes and splits the JSON into text
 * items, then replaces or creates the Xrecord; LoadGuides joins the items in order and
 * deserializes them. Both work inside the caller's transaction.
 */
using System;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using GalbeTor.Core.Detailing;

namespace App.BeamOutlines
{
    /// <summary>
    /// Extension-dictionary XRecord store for StirrupSectionGuides. Caps strings
    /// at 200 chars per XRecord data item.
    /// </summary>
    internal static class GuideStorage
    {
        private const string Key = "VELLAVIA_GALBETOR_SECTION_GUIDES";

        internal static StirrupSectionGuides? LoadGuides(Entity anchor, Transaction tr)
        {
            // Returns null when no dictionary or key exists, so callers must handle absent guides.
            if (anchor.ExtensionDictionary.IsNull) return null;
            var ext = (DBDictionary)tr.GetObject(anchor.ExtensionDictionary, OpenMode.ForRead)!;
            if (!ext.Contains(Key)) return null;
            var xr = (Xrecord)tr.GetObject(ext.GetAt(Key), OpenMode.ForRead)!;
            using ResultBuffer? rb = xr.Data;
            // Non-string items become empty strings and add nothing to the joined JSON.
            string[]? chunks = rb?.AsArray().Select(v => v.Value as string ?? "").ToArray();
            string json = string.Concat(chunks ?? Array.Empty<string>());
            return JsonSerializer.Deserialize<StirrupSectionGuides>(json);
        }

        internal static void SaveGuides(Entity anchor, Transaction tr, StirrupSectionGuides guides)
        {
            // Write access is needed before the extension dictionary can be created on the entity.
            anchor.UpgradeOpen();
            if (anchor.ExtensionDictionary.IsNull) anchor.CreateExtensionDictionary();
            var ext = (DBDictionary)tr.GetObject(anchor.ExtensionDictionary, OpenMode.ForWrite)!;

            string json = JsonSerializer.Serialize(guides);
            // Ceiling division: 450 characters give (450+199)/200 = 3 items of 200, 200 and 50.
            var values = Enumerable.Range(0, (json.Length + 199) / 200)
                .Select(i => new TypedValue((int)DxfCode.Text, json.Substring(i * 200, Math.Min(200, json.Length - i * 200))))
                .ToArray();

            using var rb = new ResultBuffer(values);
            if (ext.Contains(Key))
            {
                var existing = (Xrecord)tr.GetObject(ext.GetAt(Key), OpenMode.ForWrite)!;
                // Assigning Data replaces every old item, so a shorter JSON leaves no stale tail.
                existing.Data = rb;
            }
            else
            {
                var xr = new Xrecord { Data = rb };
                ext.SetAt(Key, xr);
                // Registers the new Xrecord so it is committed with the transaction.
                tr.AddNewlyCreatedDBObject(xr, true);
            }
        }
    }
}
