// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.DatabaseServices;

public sealed class ObjectIdCollection : Collection<ObjectId>, IDisposable
{
    internal ObjectIdCollection()
    {
    }

    public ObjectIdCollection(ObjectId[] ids)
        : base(new List<ObjectId>(ids))
    {
    }

    /// <summary>
    /// Dispose does nothing in this stub, unlike AutoCAD's, which frees the native collection.
    /// </summary>
    public void Dispose()
    {
    }
}

public sealed class DBObjectCollection : Collection<DBObject>, IDisposable
{
    public void Dispose()
    {
    }
}

public sealed class AttributeCollection : Collection<ObjectId>
{
}

public sealed class DoubleCollection : Collection<double>
{
    public DoubleCollection(double[] values)
        : base(new List<double>(values))
    {
    }
}
