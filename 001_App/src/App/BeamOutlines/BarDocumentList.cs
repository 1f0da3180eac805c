using System.Collections.ObjectModel;

namespace App.BeamOutlines;

/// <summary>A read-only list of the given items.</summary>
internal sealed class BarDocumentList<T>(IEnumerable<T> items) : ReadOnlyCollection<T>(items.ToList());
