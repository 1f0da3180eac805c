// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// Hands out the database's objects. Commit raises ObjectModified for what was opened for write,
/// and hands what was added to the enclosing transaction, if any; an abort (or a dispose without
/// commit) forgets the objects added in it.
/// </summary>
public class Transaction : IDisposable
{
    private readonly TransactionManager _manager;
    private readonly List<DBObject> _added = [];
    private readonly List<DBObject> _opened = [];
    private bool _ended;

    private readonly Transaction? _parent;

    internal Transaction(TransactionManager manager)
    {
        _manager = manager;
        _parent = manager.TopTransaction;
    }

    public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);

    public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
    {
        var target = id.Target ?? throw Errors.NullObjectId();
        if (target.IsErased && !openErased) throw Errors.WasErased();
        if (mode == OpenMode.ForWrite)
        {
            target.IsWriteEnabled = true;
            Opened(target);
        }
        return target;
    }

    public void AddNewlyCreatedDBObject(DBObject obj, bool add)
    {
        if (add) _added.Add(obj);
        else _added.Remove(obj);
        Opened(obj);
    }

    public void Commit()
    {
        if (_ended) return;
        End();
        if (_parent is { _ended: false }) _parent._added.AddRange(_added);
        foreach (var obj in _opened.Where(o => !o.IsErased && !_added.Contains(o))) obj.Database?.RaiseModified(obj);
    }

    public void Abort()
    {
        if (_ended) return;
        End();
        foreach (var obj in Enumerable.Reverse(_added)) obj.Database?.Forget(obj);
    }

    public void Dispose() => Abort();

    internal void Opened(DBObject obj)
    {
        if (!_opened.Contains(obj)) _opened.Add(obj);
    }

    private void End()
    {
        _ended = true;
        _manager.Ended(this);
        foreach (var obj in _opened) obj.IsWriteEnabled = false;
    }
}

public sealed class OpenCloseTransaction : Transaction
{
    internal OpenCloseTransaction(TransactionManager manager)
        : base(manager)
    {
    }
}

public class TransactionManager
{
    private readonly List<Transaction> _open = [];

    internal TransactionManager(Database database)
    {
        Database = database;
    }

    internal Database Database { get; }

    public Transaction? TopTransaction => _open.Count == 0 ? null : _open[^1];

    public Transaction StartTransaction()
    {
        var transaction = new Transaction(this);
        _open.Add(transaction);
        return transaction;
    }

    public OpenCloseTransaction StartOpenCloseTransaction()
    {
        var transaction = new OpenCloseTransaction(this);
        _open.Add(transaction);
        return transaction;
    }

    /// <summary>Nothing is drawn here, so there is nothing to flush.</summary>
    public void QueueForGraphicsFlush()
    {
    }

    internal void Ended(Transaction transaction) => _open.Remove(transaction);
}
