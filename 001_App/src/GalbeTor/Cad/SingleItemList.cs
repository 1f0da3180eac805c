using System.Collections.ObjectModel;

namespace GalbeTor.Cad;

/// <summary>A read-only list of one item.</summary>
internal sealed class SingleItemList<T>(T item) : ReadOnlyCollection<T>([item]);
