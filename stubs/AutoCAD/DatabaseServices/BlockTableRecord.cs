// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using System.Collections;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>A block: its entities in the order they were appended. Enumerating skips erased ones.</summary>
public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
{
    private readonly List<Entity> _entities = [];

    public ObjectId LayoutId { get; internal set; }

    public bool IsLayout => !LayoutId.IsNull;

    public bool IsFromExternalReference { get; set; }

    public bool Explodable { get; set; } = true;

    public UnitsValue Units { get; set; }

    public ObjectId AppendEntity(Entity entity)
    {
        _entities.Add(entity);
        Database.AddObject(entity, this);
        return entity.ObjectId;
    }

    /// <summary>The references to this block in the blocks of its database.</summary>
    public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
    {
        var ids = new ObjectIdCollection();
        foreach (var blockId in (BlockTable)Database.BlockTableId.Target!)
            foreach (var id in (BlockTableRecord)blockId.Target!)
                if (id.Target is BlockReference reference && reference.BlockTableRecord == ObjectId) ids.Add(id);
        return ids;
    }

    public IEnumerator<ObjectId> GetEnumerator() => _entities.Where(e => !e.IsErased).Select(e => e.ObjectId).ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal IEnumerable<Entity> Entities => _entities.Where(e => !e.IsErased);

    internal override void Forget(DBObject child) => _entities.Remove((Entity)child);
}
