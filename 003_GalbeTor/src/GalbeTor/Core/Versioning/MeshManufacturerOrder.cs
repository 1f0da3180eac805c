using Catalog;

namespace GalbeTor.Core.Versioning;

/// <summary>
/// Order of manufacturers in the mesh catalogue: the reference manufacturer first, then the
/// catalogue's sources in their listed order, then every other (imported) manufacturer.
/// </summary>
internal static class MeshManufacturerOrder
{
    internal static int Rank(string manufacturer)
    {
        if (manufacturer == SourceCatalog.ManufacturerId) return 0;
        var index = Array.FindIndex(SourceCatalog.Sources, source => source.Manufacturer == manufacturer);
        return index >= 0 ? index + 1 : SourceCatalog.Sources.Length + 1;
    }
}
