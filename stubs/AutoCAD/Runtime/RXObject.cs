// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.Runtime;

/// <summary>The root of the host's run-time classes; GetClass names the class of a .NET type.</summary>
public abstract class RXObject
{
    public static RXClass GetClass(Type type) => RXClass.For(type);
}

/// <summary>The run-time class of a type: one instance per type, so it can key a registry.</summary>
public sealed class RXClass
{
    private static readonly Dictionary<Type, RXClass> Classes = new();

    private RXClass(Type type) => Type = type;

    internal Type Type { get; }

    internal static RXClass For(Type type)
    {
        lock (Classes)
        {
            if (!Classes.TryGetValue(type, out var value)) Classes[type] = value = new RXClass(type);
            return value;
        }
    }

    /// <summary>True when an object of this class is also of <paramref name="other"/>.</summary>
    internal bool IsDerivedFrom(RXClass other) => other.Type.IsAssignableFrom(Type);
}
