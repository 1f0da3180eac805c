/*
 * Keeps a line-hosted bar from taking an entity id that another data-carrying line in the same
 * owner block already uses.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace App.BlockOverrules;

internal static class EntityStyler
{
    /// <summary>
    /// Throws if the host carries no data. It then scans its siblings, skipping the host and any
    /// line whose data loads as null, and throws on the first case-insensitive id match.
    /// </summary>
    internal static void EnsureUniqueEntityId(Line hostLine, Transaction transaction, string mark)
    {
        if (!LineDataStore.HasData(hostLine, transaction))
            throw new InvalidOperationException(Localization.Messages.GF());
        var container = (BlockTableRecord)transaction.GetObject(hostLine.OwnerId, OpenMode.ForRead);
        foreach (ObjectId id in container)
        {
            if (id == hostLine.ObjectId) continue;
            if (transaction.GetObject(id, OpenMode.ForRead) is Line line && LineDataStore.HasData(line, transaction))
            {
                BarEntityData? data = LineDataStore.LoadData(line, transaction, false);
                if (data is not null && string.Equals(data.EntityId, mark, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(Localization.Messages.Gf());
            }
        }
    }
}
