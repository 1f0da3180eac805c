// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using System.Collections;

namespace Autodesk.AutoCAD.DatabaseServices;

public readonly struct DBDictionaryEntry
{
    /// <summary>
    /// The entry holds only the key in this stub; AutoCAD's DBDictionaryEntry also carries the
    /// entry's object id as Value.
    /// </summary>
    internal DBDictionaryEntry(string key) => Key = key;

    public string Key { get; }
}

/// <summary>Named entries that own their objects; keys compare without regard to case.</summary>
public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
{
    private readonly List<(string Key, DBObject Value)> _entries = [];

    private IEnumerable<(string Key, DBObject Value)> Live => _entries.Where(e => !e.Value.IsErased);

    public bool Contains(string key) => Live.Any(e => Same(e.Key, key));

    public ObjectId GetAt(string key) =>
        Live.Where(e => Same(e.Key, key)).Select(e => e.Value.ObjectId).FirstOrDefault() is { IsNull: false } id ? id : throw Errors.KeyNotFound(key);

    /// <summary>Puts the object under the key, in place of what was there, and makes the database hold it.</summary>
    public ObjectId SetAt(string key, DBObject value)
    {
        int index = _entries.FindIndex(e => Same(e.Key, key));
        if (index >= 0)
        {
            var old = _entries[index].Value;
            _entries.RemoveAt(index);
            if (old != value) old.Erase();
        }
        _entries.Add((key, value));
        if (value.ObjectId.IsNull) Database.AddObject(value, this);
        else value.OwnerId = ObjectId;
        return value.ObjectId;
    }

    /// <summary>
    /// Returns nothing in this stub, unlike AutoCAD's Remove, which returns the id of the object
    /// taken out.
    /// </summary>
    public void Remove(string key) => _entries.RemoveAll(e => Same(e.Key, key));

    public IEnumerator<DBDictionaryEntry> GetEnumerator() =>
        Live.Select(e => new DBDictionaryEntry(e.Key)).ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal override void Forget(DBObject child) => _entries.RemoveAll(e => e.Value == child);

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

public sealed class Xrecord : DBObject
{
    public ResultBuffer Data { get; set; } = null!;

    public bool XlateReferences { get; set; }
}

public enum UnitsValue
{
    Undefined = 0,
    Inches = 1,
    Feet = 2,
    Millimeters = 4,
    Centimeters = 5,
    Meters = 6,
}

public enum PlotPaperUnit
{
    Inches,
    Millimeters,
}

public class PlotSettings : DBObject
{
    public bool ModelType { get; set; }

    public PlotPaperUnit PlotPaperUnits { get; set; } = PlotPaperUnit.Millimeters;
}

public sealed class Layout : PlotSettings
{
}
