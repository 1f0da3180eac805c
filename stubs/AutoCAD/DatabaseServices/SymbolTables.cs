// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using System.Collections;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>A table of named records; names compare without regard to case.</summary>
public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
{
    private readonly List<SymbolTableRecord> _records = [];

    public ObjectId this[string name] =>
        _records.FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))?.ObjectId
        ?? throw Errors.KeyNotFound(name);

    public bool Has(string name) => _records.Any(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

    public ObjectId Add(SymbolTableRecord record)
    {
        if (Has(record.Name)) throw Errors.DuplicateRecordName(record.Name);
        _records.Add(record);
        Database.AddObject(record, this);
        return record.ObjectId;
    }

    public IEnumerator<ObjectId> GetEnumerator() => _records.Where(r => !r.IsErased).Select(r => r.ObjectId).ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal override void Forget(DBObject child) => _records.Remove((SymbolTableRecord)child);
}

public abstract class SymbolTableRecord : DBObject
{
    public string Name { get; set; } = string.Empty;
}

public sealed class BlockTable : SymbolTable
{
}

public sealed class LayerTable : SymbolTable
{
}

public sealed class LinetypeTable : SymbolTable
{
}

public sealed class TextStyleTable : SymbolTable
{
}

public sealed class DimStyleTable : SymbolTable
{
}

public sealed class RegAppTable : SymbolTable
{
}

public sealed class RegAppTableRecord : SymbolTableRecord
{
}

public sealed class LayerTableRecord : SymbolTableRecord
{
    public bool IsFrozen { get; set; }

    public bool IsLocked { get; set; }

    public bool IsOff { get; set; }

    public bool IsPlottable { get; set; } = true;

    public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;

    public Autodesk.AutoCAD.Colors.Color Color { get; set; } = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7);
}

/// <summary>A linetype: its description and its dashes (positive drawn, negative a gap, zero a dot).</summary>
public sealed class LinetypeTableRecord : SymbolTableRecord
{
    private double[] _dashes = [];

    public string AsciiDescription { get; set; } = string.Empty;

    public double PatternLength { get; set; }

    public bool IsDependent => Name.Contains('|');

    public int NumDashes
    {
        get => _dashes.Length;
        set => Array.Resize(ref _dashes, value);
    }

    public double DashLengthAt(int index) => _dashes[index];

    public void SetDashLengthAt(int index, double value) => _dashes[index] = value;

    public override object Clone()
    {
        var copy = (LinetypeTableRecord)base.Clone();
        copy._dashes = (double[])_dashes.Clone();
        return copy;
    }
}

public sealed class FontDescriptor
{
    /// <summary>
    /// This stub ignores the character set and pitch-and-family arguments, while AutoCAD's
    /// FontDescriptor keeps them as CharacterSet and PitchAndFamily.
    /// </summary>
    public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily)
    {
        TypeFace = typeFace;
        Bold = bold;
        Italic = italic;
    }

    public string TypeFace { get; }

    public bool Bold { get; }

    public bool Italic { get; }
}

public sealed class TextStyleTableRecord : SymbolTableRecord
{
    public FontDescriptor Font { get; set; } = new(string.Empty, false, false, 0, 0);

    public double TextSize { get; set; }

    public double XScale { get; set; } = 1;
}
