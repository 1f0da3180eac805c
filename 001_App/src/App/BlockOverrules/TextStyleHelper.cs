/*
 * Finds or creates a text style for an annotation font, named from a SHA-256 hash of its family,
 * bold and italic values, so equal fonts always get the same name and reuse one style.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using GalbeTor.Core.Detailing;
using System.Security.Cryptography;
using System.Text;

namespace App.BlockOverrules;

// Registers the annotation font as a text style named after a hash of its family, weight and slant.
internal static class TextStyleHelper
{
    internal static ObjectId GetOrCreateTextStyle(Database db, Transaction tr, AnnotationFont font)
    {
        font.Validate();
        var key = font.Family + Localization.Messages.gG() + font.Bold + Localization.Messages.gG() + font.Italic;
        // Twenty hex characters keep 80 of the hash's 256 bits in the name.
        var name = Localization.Messages.gg() + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 20);
        var table = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead)!;
        if (table.Has(name))
        {
            return table[name];
        }
        if (!table.IsWriteEnabled) table.UpgradeOpen();
        // TextSize 0 leaves the text height to whatever uses the style, such as Dimtxt in the
        // dimension styles.
        using var record = new TextStyleTableRecord { Name = name, TextSize = 0, XScale = 1, Font = new FontDescriptor(font.Family, font.Bold, font.Italic, 0, 0) };
        var id = table.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
        return id;
    }
}
