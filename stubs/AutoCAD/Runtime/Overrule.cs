// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.Runtime;

/// <summary>
/// An overrule and the host's registry of them. Overrules are kept per run-time class in the order
/// added; the host asks <see cref="For"/> which ones apply while <see cref="Overruling"/> is on.
/// </summary>
public abstract class Overrule : RXObject
{
    private static readonly List<(RXClass Class, Overrule Overrule)> Registry = new();

    public static bool Overruling { get; set; }

    /// <summary>The extension-dictionary key an object must carry for this overrule to apply; null: all.</summary>
    public string? ExtensionDictionaryEntryFilter { get; private set; }

    public static void AddOverrule(RXClass targetClass, Overrule overrule, bool addAtHead)
    {
        lock (Registry)
        {
            if (addAtHead) Registry.Insert(0, (targetClass, overrule));
            else Registry.Add((targetClass, overrule));
        }
    }

    public void SetExtensionDictionaryEntryFilter(string entryName) => ExtensionDictionaryEntryFilter = entryName;

    /// <summary>
    /// The overrules of type <typeparamref name="T"/> registered for the class of <paramref name="type"/> (or a
    /// class it derives from), none while overruling is off. The caller checks each one's filter
    /// against the object.
    /// </summary>
    public static IReadOnlyList<T> For<T>(Type type) where T : Overrule
    {
        if (!Overruling) return Array.Empty<T>();
        var objectClass = GetClass(type);
        lock (Registry)
            return Registry.Where(r => objectClass.IsDerivedFrom(r.Class)).Select(r => r.Overrule).OfType<T>().ToArray();
    }
}
