// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.DatabaseServices;

public enum OpenMode
{
    ForRead = 0,
    ForWrite = 1,
}

/// <summary>
/// An object that a database can hold. Objects are not copied when opened: every transaction hands
/// out the one instance, and the open mode only sets <see cref="IsWriteEnabled"/>.
/// </summary>
public abstract class DBObject : Autodesk.AutoCAD.GraphicsInterface.Drawable, IDisposable
{
    private List<TypedValue> _xdata = [];

    public ObjectId ObjectId { get; private set; }

    public ObjectId OwnerId { get; internal set; }

    public Database Database { get; private set; } = null!;

    public Handle Handle { get; private set; }

    public bool IsErased { get; private set; }

    public bool IsWriteEnabled { get; internal set; } = true;

    public ObjectId ExtensionDictionary { get; private set; }

    /// <summary>XData, one group per application, each starting with its 1001 name. Setting a group
    /// replaces that application's data; a group with the name alone removes it.</summary>
    public ResultBuffer XData
    {
        get => _xdata.Count == 0 ? null! : new ResultBuffer([.. _xdata]);
        set
        {
            foreach (var group in Groups([.. value ?? new ResultBuffer()]))
            {
                var name = group[0].Value as string;
                var kept = Groups(_xdata).Where(g => !string.Equals(g[0].Value as string, name, StringComparison.OrdinalIgnoreCase)).ToList();
                if (group.Count > 1) kept.Add(group);
                _xdata = [.. kept.SelectMany(g => g)];
            }
        }
    }

    public ResultBuffer GetXDataForApplication(string application)
    {
        var group = Groups(_xdata).FirstOrDefault(g => string.Equals(g[0].Value as string, application, StringComparison.OrdinalIgnoreCase));
        return group == null ? null! : new ResultBuffer([.. group]);
    }

    private static List<List<TypedValue>> Groups(IEnumerable<TypedValue> values)
    {
        var groups = new List<List<TypedValue>>();
        foreach (var value in values)
        {
            if (value.TypeCode == (short)DxfCode.ExtendedDataRegAppName) groups.Add([value]);
            else if (groups.Count > 0) groups[^1].Add(value);
        }
        return groups;
    }

    public void CreateExtensionDictionary()
    {
        if (!ExtensionDictionary.IsNull) return;
        var dictionary = new DBDictionary();
        Database.AddObject(dictionary, this);
        ExtensionDictionary = dictionary.ObjectId;
    }

    public void UpgradeOpen()
    {
        IsWriteEnabled = true;
        Database?.TransactionManager.TopTransaction?.Opened(this);
    }

    public void Erase()
    {
        if (IsErased) return;
        IsErased = true;
        Database?.RaiseErased(this);
    }

    /// <summary>A copy that no database holds; subclasses copy what they keep in lists.</summary>
    public virtual object Clone()
    {
        var copy = (DBObject)MemberwiseClone();
        copy.ObjectId = ObjectId.Null;
        copy.OwnerId = ObjectId.Null;
        copy.Database = null!;
        copy.Handle = default;
        copy.IsErased = false;
        copy.IsWriteEnabled = true;
        copy.ExtensionDictionary = ObjectId.Null;
        copy._xdata = [.. _xdata];
        return copy;
    }

    public void Dispose()
    {
    }

    /// <summary>Makes the object one the database holds, under the given owner.</summary>
    internal void Attach(Database database, ObjectId owner, long handle)
    {
        Database = database;
        OwnerId = owner;
        Handle = new Handle(handle);
        ObjectId = new ObjectId(this);
    }

    /// <summary>Takes a child out of the lists this object keeps (when its adding is aborted).</summary>
    internal virtual void Forget(DBObject child)
    {
    }

    /// <summary>Ends the object's life in the database without raising ObjectErased.</summary>
    internal void Drop() => IsErased = true;
}
