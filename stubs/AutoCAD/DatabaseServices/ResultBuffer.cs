// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using System.Collections;

namespace Autodesk.AutoCAD.DatabaseServices;

public readonly struct TypedValue : IEquatable<TypedValue>
{
    public TypedValue(int typeCode, object? value)
    {
        TypeCode = (short)typeCode;
        Value = value!;
    }

    public short TypeCode { get; }

    public object Value { get; }

    public bool Equals(TypedValue other) => TypeCode == other.TypeCode && Equals(Value, other.Value);

    public override bool Equals(object? obj) => obj is TypedValue other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(TypeCode, Value);
}

public sealed class ResultBuffer : IEnumerable<TypedValue>, IDisposable
{
    private readonly List<TypedValue> _values = [];

    /// <summary>
    /// Internal in this stub, while AutoCAD's parameterless constructor is public.
    /// </summary>
    internal ResultBuffer()
    {
    }

    public ResultBuffer(params TypedValue[] values)
    {
        _values.AddRange(values);
    }

    public TypedValue[] AsArray() => [.. _values];

    public IEnumerator<TypedValue> GetEnumerator() => _values.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Does nothing in this stub, while AutoCAD's Dispose releases the buffer's unmanaged memory.
    /// </summary>
    public void Dispose()
    {
    }
}

public enum DxfCode
{
    Start = 0,
    Text = 1,
    Real = 40,
    ExtendedDataRegAppName = 1001,
}
