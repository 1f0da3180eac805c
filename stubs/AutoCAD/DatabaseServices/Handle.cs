// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using System.Globalization;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>The number a database gives each object it holds, written in hexadecimal.</summary>
public readonly struct Handle : IEquatable<Handle>
{
    public Handle(long value)
    {
        Value = value;
    }

    public long Value { get; }

    public bool Equals(Handle other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is Handle other && Equals(other);

    public override int GetHashCode() => Value.GetHashCode();

    public override string ToString() => Value.ToString("X", CultureInfo.InvariantCulture);
}
