using System.Collections.ObjectModel;

namespace App.BeamOutlines;

/// <summary>A read-only list over the given items.</summary>
internal sealed class BarDocumentList<T>(IList<T> items) : ReadOnlyCollection<T>(items);
