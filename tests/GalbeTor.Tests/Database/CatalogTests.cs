/*
 * Runs the SQLite-backed catalogues on a new database path each time. The mesh catalogue must give
 * the same seeded products on every read, the lap rules must accept its first 50 products, and a
 * custom import must add one row with a custom id while empty or conflicting batches are refused.
 * The bar shape catalogue must let built-in shapes be edited, deleted and restored, while a
 * deleted user shape stays gone.
 */
using GalbeTor.Core.Detailing;
using GalbeTor.Database;

namespace GalbeTor.Tests.Database;

public class CatalogTests
{
    /// <summary>
    /// A new GUID directory per call keeps tests from sharing a database file.
    /// </summary>
    private static string TempDatabase() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "mesh.db");

    [Fact]
    public void MeshCatalogueIsSeededOnEveryReadAndTakesCustomImports()
    {
        var catalog = new MeshProductCatalog(TempDatabase());
        var products = catalog.Read();
        Assert.Equal(50 + 25 + 25 + 17, products.Count);
        // A second read gives the same count, so seeding does not add the rows again.
        Assert.Equal(products.Count, catalog.Read().Count);
        Assert.All(products.Take(50), p => Assert.Equal("Sidenor", p.Manufacturer));
        // NEWMESH asks the regulations for the first product's laps: the reference grade is one they carry.
        Assert.All(products.Take(50), p => MeshLapRules2004.Calculate(p, RegulationAuthority.MeshInput(p)));

        var custom = products[0] with { Manufacturer = "Local mill", Designation = "LM-150", SheetMassKg = 30 };
        Assert.Equal(1, catalog.ImportCustom([custom]));
        var imported = catalog.Read()[^1];
        Assert.Equal(("Local mill", "LM-150", 30.0), (imported.Manufacturer, imported.Designation, imported.SheetMassKg));
        Assert.StartsWith("custom:", imported.Id);
        // A batch holding the same product twice, one copy with a changed spacing, is refused; the
        // count check below shows refused batches add nothing.
        Assert.Throws<ArgumentException>(() => catalog.ImportCustom([custom, custom with { SpacingX = 1 }]));
        Assert.Throws<ArgumentException>(() => catalog.ImportCustom([]));
        Assert.Equal(products.Count + 1, catalog.Read().Count);
    }

    [Fact]
    public void DeletedShapesLeaveTheCatalogueUntilRestoredAndUserShapesGoForGood()
    {
        var catalog = new BarShapeCatalog(TempDatabase());
        var shapes = catalog.Read();
        Assert.Equal(BarShapeLibrary.Defaults.Select(s => s.Id).Order(), shapes.Select(s => s.Id));
        var builtIn = shapes[0];
        catalog.Save(builtIn with { Id = "user-1", Name = "Mine" });
        // Saving under a built-in id overwrites that shape, and the edited A = 1500 is what comes
        // back after restoring.
        catalog.Save(builtIn with { A = 1500 });
        Assert.Equal(1500, catalog.Read().Single(s => s.Id == builtIn.Id).A);

        catalog.Delete(builtIn.Id);
        catalog.Delete("user-1");
        Assert.DoesNotContain(catalog.Read(), s => s.Id == builtIn.Id || s.Id == "user-1");
        // Only the built-in shape comes back; the deleted user shape does not.
        Assert.Equal(1, catalog.RestoreDeleted());
        Assert.Equal(1500, catalog.Read().Single(s => s.Id == builtIn.Id).A);
        Assert.DoesNotContain(catalog.Read(), s => s.Id == "user-1");
    }
}
