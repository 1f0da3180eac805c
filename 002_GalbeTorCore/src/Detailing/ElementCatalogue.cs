using GalbeTor.Core.Models;
using GalbeTor.Core.Persistence;

namespace GalbeTor.Core.Detailing;

/// <summary>The drawing's catalogue of structural elements, which the bars, meshes and views name.</summary>
public sealed record ElementCatalogue
{
    public IReadOnlyList<StructuralElement> Elements { get; init; } = [];
    public string? CurrentElementId { get; init; }

    /// <summary>Ids must be unique GUIDs and names unique regardless of case.</summary>
    public void Validate()
    {
        if (Elements is null || Elements.Any(e => e is null)) throw new ArgumentException("Element catalogue is invalid.");
        foreach (var element in Elements)
        {
            if (!Guid.TryParse(element.Id, out _)) throw new ArgumentException("Element id must be a valid GUID.");
            if (string.IsNullOrWhiteSpace(element.Name) || element.Name.Length > 200) throw new ArgumentException("Element name must be 1 to 200 characters.");
            if (element.Kind is not (StructuralElementKind.Plan or StructuralElementKind.Section or StructuralElementKind.Stair or StructuralElementKind.Formwork))
                throw new ArgumentException("Element kind is invalid.");
            if (element.Count < 1) throw new ArgumentException("Element count must be at least 1.");
        }
        if (Elements.Select(e => e.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Elements.Count ||
            Elements.Select(e => e.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Elements.Count)
            throw new ArgumentException("Element ids and names must be unique.");
        if (CurrentElementId is not null && Find(CurrentElementId) is null) throw new ArgumentException("Current element is not in the catalogue.");
    }

    /// <summary>The element with this id, or else the one with this name.</summary>
    public StructuralElement? Find(string? elementId, string? name = null) =>
        (elementId is null ? null : Elements.FirstOrDefault(e => string.Equals(e.Id, elementId, StringComparison.OrdinalIgnoreCase)))
        ?? (string.IsNullOrWhiteSpace(name) ? null : Elements.FirstOrDefault(e => e.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)));

    /// <summary>Adds an element, keeping a given id that is a GUID not yet used.</summary>
    public ElementCatalogue Add(string name, string kind, string? elementId = null)
    {
        string id = elementId is not null && Guid.TryParse(elementId, out _) && Find(elementId) is null ? elementId : Guid.NewGuid().ToString("D");
        var result = this with { Elements = [.. Elements, new StructuralElement(id, name, kind)] };
        result.Validate();
        return result;
    }

    public ElementCatalogue Rename(string id, string name, string kind)
    {
        var element = Find(id) ?? throw new ArgumentException("Element not found.");
        var result = this with { Elements = Elements.Select(e => e == element ? e with { Name = name, Kind = kind } : e).ToArray() };
        result.Validate();
        return result;
    }

    /// <summary>The bar assigned to the element with this id.</summary>
    public BarCurveDocument Assign(BarCurveDocument bar, string elementId)
    {
        var element = Find(elementId) ?? throw new ArgumentException("Element not found.");
        return bar with { ElementId = element.Id, ElementGroup = element.Name };
    }

    /// <summary>The bar with its element's current name; a bar of no catalogued element is returned as it is.</summary>
    public BarCurveDocument Resolve(BarCurveDocument bar) =>
        Find(bar.ElementId) is { } element ? bar with { ElementId = element.Id, ElementGroup = element.Name } : bar;
}
