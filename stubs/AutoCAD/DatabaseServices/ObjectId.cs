// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>Names an object of an in-memory database; the null id names none.</summary>
public readonly struct ObjectId : IEquatable<ObjectId>
{
    internal ObjectId(DBObject target)
    {
        Target = target;
    }

    internal DBObject? Target { get; }

    public static ObjectId Null => default;

    public bool IsNull => Target == null;

    public bool IsValid => Target != null;

    public bool IsErased => Target?.IsErased ?? false;

    public Database Database => Target?.Database!;

    public Handle Handle => Target?.Handle ?? default;

    public bool Equals(ObjectId other) => ReferenceEquals(Target, other.Target);

    public override bool Equals(object? obj) => obj is ObjectId other && Equals(other);

    public override int GetHashCode() => Target == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Target);

    public override string ToString() => $"({Handle})";

    public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);

    public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
}
