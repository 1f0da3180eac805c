// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);

public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);

public class ObjectEventArgs : EventArgs
{
    internal ObjectEventArgs(DBObject dbObject)
    {
        DBObject = dbObject;
    }

    public DBObject DBObject { get; }
}

/// <summary>
/// These arguments have no Erased flag in this stub; AutoCAD also raises ObjectErased on unerase,
/// with Erased false.
/// </summary>
public sealed class ObjectErasedEventArgs : ObjectEventArgs
{
    internal ObjectErasedEventArgs(DBObject dbObject)
        : base(dbObject)
    {
    }
}

/// <summary>
/// An in-memory drawing. A new one holds what an empty drawing holds: model and paper space, the
/// layer "0", the linetypes ByBlock, ByLayer and Continuous, the text and dimension style
/// "Standard", the reg app "ACAD", and the layouts "Model" and "Layout1" in the named-objects dictionary.
/// </summary>
public sealed class Database : IDisposable
{
    private long _nextHandle = 1;

    public Database()
    {
        TransactionManager = new TransactionManager(this);
        var root = new DBDictionary();
        AddObject(root, null);
        NamedObjectsDictionaryId = root.ObjectId;
        BlockTableId = AddTable(new BlockTable());
        LayerTableId = AddTable(new LayerTable());
        LinetypeTableId = AddTable(new LinetypeTable());
        TextStyleTableId = AddTable(new TextStyleTable());
        DimStyleTableId = AddTable(new DimStyleTable());
        RegAppTableId = AddTable(new RegAppTable());
        Clayer = Table<LayerTable>(LayerTableId).Add(new LayerTableRecord { Name = "0" });
        Table<LinetypeTable>(LinetypeTableId).Add(new LinetypeTableRecord { Name = "ByBlock" });
        Table<LinetypeTable>(LinetypeTableId).Add(new LinetypeTableRecord { Name = "ByLayer" });
        ContinuousLinetype = Table<LinetypeTable>(LinetypeTableId).Add(new LinetypeTableRecord { Name = "Continuous" });
        Table<TextStyleTable>(TextStyleTableId).Add(new TextStyleTableRecord { Name = "Standard" });
        Dimstyle = Table<DimStyleTable>(DimStyleTableId).Add(new DimStyleTableRecord { Name = "Standard" });
        Table<RegAppTable>(RegAppTableId).Add(new RegAppTableRecord { Name = "ACAD" });
        var layouts = new DBDictionary();
        root.SetAt("ACAD_LAYOUT", layouts);
        LayoutDictionaryId = layouts.ObjectId;
        CurrentSpaceId = AddSpace("*Model_Space", "Model", true);
        AddSpace("*Paper_Space", "Layout1", false);
    }

    public event ObjectEventHandler? ObjectAppended;

    public event ObjectEventHandler? ObjectModified;

    public event ObjectErasedEventHandler? ObjectErased;

    public TransactionManager TransactionManager { get; }

    public ObjectId BlockTableId { get; }

    public ObjectId LayerTableId { get; }

    public ObjectId LinetypeTableId { get; }

    public ObjectId TextStyleTableId { get; }

    public ObjectId DimStyleTableId { get; }

    public ObjectId RegAppTableId { get; }

    public ObjectId NamedObjectsDictionaryId { get; }

    private ObjectId LayoutDictionaryId { get; }

    public ObjectId ContinuousLinetype { get; }

    /// <summary>The block record of the space drawn into: model space unless the host switched.</summary>
    public ObjectId CurrentSpaceId { get; set; }

    public ObjectId Clayer { get; set; }

    public ObjectId Dimstyle { get; set; }

    public UnitsValue Insunits { get; set; } = UnitsValue.Millimeters;

    /// <summary>
    /// This only makes the style current in this stub; AutoCAD's SetDimstyleData copies the
    /// record's values into the database's dimension variables.
    /// </summary>
    public void SetDimstyleData(DimStyleTableRecord style) => Dimstyle = style.ObjectId;

    /// <summary>
    /// Dispose does nothing in this stub, unlike AutoCAD's, which frees the native database.
    /// </summary>
    public void Dispose()
    {
    }

    internal void AddObject(DBObject obj, DBObject? owner)
    {
        obj.Attach(this, owner?.ObjectId ?? ObjectId.Null, _nextHandle++);
        ObjectAppended?.Invoke(this, new ObjectEventArgs(obj));
    }

    /// <summary>Takes an object out of its owner's lists, as if it had never been added.</summary>
    internal void Forget(DBObject obj)
    {
        obj.OwnerId.Target?.Forget(obj);
        obj.Drop();
    }

    internal void RaiseModified(DBObject obj) => ObjectModified?.Invoke(this, new ObjectEventArgs(obj));

    internal void RaiseErased(DBObject obj) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(obj));

    private ObjectId AddTable(SymbolTable table)
    {
        AddObject(table, null);
        return table.ObjectId;
    }

    private T Table<T>(ObjectId id) where T : SymbolTable => (T)id.Target!;

    private ObjectId AddSpace(string name, string layoutName, bool model)
    {
        var space = new BlockTableRecord { Name = name };
        Table<BlockTable>(BlockTableId).Add(space);
        var layout = new Layout { ModelType = model };
        ((DBDictionary)LayoutDictionaryId.Target!).SetAt(layoutName, layout);
        space.LayoutId = layout.ObjectId;
        return space.ObjectId;
    }
}
