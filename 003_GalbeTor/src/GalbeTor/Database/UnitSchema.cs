using GalbeTor.Core.Detailing;

namespace GalbeTor.Database;

/// <summary>
/// SQL text of the catalogue database: the tables (safe to run on an existing file) and the
/// statements of the bar-shape and mesh catalogues, which take their values as $-parameters.
/// </summary>
internal static class UnitSchema
{
    /// <summary>
    /// RuntimeShape is the view of the shapes not deleted; its triggers pass the catalogue's updates
    /// and deletes on to the stored rows. Built_In marks rows the catalogue seeds itself.
    /// </summary>
    internal const string CatalogTables = $"""
CREATE TABLE IF NOT EXISTS RuntimeShapeRow(
    Id TEXT PRIMARY KEY, Json TEXT NOT NULL, Disabled INTEGER NOT NULL DEFAULT 0,
    Modified TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP, Built_In INTEGER NOT NULL DEFAULT 0);
CREATE VIEW IF NOT EXISTS RuntimeShape AS SELECT * FROM RuntimeShapeRow WHERE Disabled=0;
CREATE TRIGGER IF NOT EXISTS RuntimeShapeUpdate INSTEAD OF UPDATE ON RuntimeShape BEGIN
    UPDATE RuntimeShapeRow SET Disabled=NEW.Disabled, Modified=NEW.Modified WHERE Id=OLD.Id; END;
CREATE TRIGGER IF NOT EXISTS RuntimeShapeDelete INSTEAD OF DELETE ON RuntimeShape BEGIN
    DELETE FROM RuntimeShapeRow WHERE Id=OLD.Id; END;
CREATE TABLE IF NOT EXISTS MeshManufacturer(Id TEXT PRIMARY KEY, Name TEXT NOT NULL, Note TEXT);
CREATE TABLE IF NOT EXISTS MeshSource(
    Id TEXT PRIMARY KEY, Manufacturer_Id TEXT NOT NULL REFERENCES MeshManufacturer(Id),
    Edition TEXT NOT NULL, Url TEXT);
CREATE TABLE IF NOT EXISTS MeshSteelGrade(
    Id TEXT PRIMARY KEY, Name TEXT NOT NULL, Country TEXT NOT NULL,
    Manufacturer_Id TEXT NOT NULL REFERENCES MeshManufacturer(Id));
CREATE TABLE IF NOT EXISTS MeshProduct(
    Id TEXT PRIMARY KEY, Designation TEXT NOT NULL,
    Manufacturer_Id TEXT NOT NULL REFERENCES MeshManufacturer(Id), Country TEXT NOT NULL,
    Steel_Grade_Id TEXT REFERENCES MeshSteelGrade(Id), Dx REAL NOT NULL, Dy REAL NOT NULL,
    Sx REAL NOT NULL, Sy REAL NOT NULL, Length_Mm REAL NOT NULL, Width_Mm REAL NOT NULL, Mass_Kg REAL,
    Source_Id TEXT NOT NULL REFERENCES MeshSource(Id), Source_Url TEXT,
    Status TEXT NOT NULL DEFAULT '{ValidationStates.Unverified}', Built_In INTEGER NOT NULL DEFAULT 0);
""";

    internal const string ForeignKeys = "PRAGMA foreign_keys=ON;";

    /// <summary>Leaves an existing row alone, so edits and deletions of a default persist.</summary>
    internal const string InsertRuntimeShapeDefault =
        "INSERT INTO RuntimeShapeRow(Id, Json, Built_In) VALUES($id, $json, 1) ON CONFLICT(Id) DO NOTHING;";

    internal const string UpsertRuntimeShape =
        "INSERT INTO RuntimeShapeRow(Id, Json) VALUES($id, $json) ON CONFLICT(Id) DO UPDATE SET " +
        "Json=excluded.Json, Disabled=0, Modified=CURRENT_TIMESTAMP;";

    internal const string RestoreDeletedRuntimeShapes =
        "UPDATE RuntimeShapeRow SET Disabled=0, Modified=CURRENT_TIMESTAMP WHERE Disabled=1;";

    /// <summary>The reference manufacturer is named by its id and is its own source.</summary>
    internal const string UpsertMeshManufacturer = """
INSERT INTO MeshManufacturer(Id, Name) VALUES($id, $id) ON CONFLICT(Id) DO NOTHING;
INSERT INTO MeshSource(Id, Manufacturer_Id, Edition, Url) VALUES($id, $id, $edition, $url)
    ON CONFLICT(Id) DO UPDATE SET Edition=excluded.Edition, Url=excluded.Url;
""";

    /// <summary>Grade of the reference products, from the reference source.</summary>
    internal const string UpsertMeshSteelGrade = """
INSERT INTO MeshSteelGrade(Id, Name, Country, Manufacturer_Id) VALUES($mid || ':grade', 'B500B', 'GR', $mid)
    ON CONFLICT(Id) DO UPDATE SET Name=excluded.Name, Country=excluded.Country;
""";

    /// <summary>Removes the seeded products, which the seeding then writes again; imports stay.</summary>
    internal const string PruneMeshProducts = "DELETE FROM MeshProduct WHERE Built_In=1;";

    /// <summary>A reference product: standard 6000 × 2150 sheet, no mass, the reference grade and source.</summary>
    internal const string UpsertMeshProduct = """
INSERT OR REPLACE INTO MeshProduct(Id, Designation, Manufacturer_Id, Country, Steel_Grade_Id, Dx, Dy, Sx, Sy,
    Length_Mm, Width_Mm, Mass_Kg, Source_Id, Source_Url, Built_In)
SELECT $id, $name, $mid, g.Country, g.Id, $dx, $dy, $sx, $sy, 6000, 2150, NULL, s.Id, s.Url, 1
  FROM MeshSteelGrade AS g, MeshSource AS s WHERE g.Id=$mid || ':grade' AND s.Id=$mid;
""";

    /// <summary>A catalogue source is its own manufacturer, named after the source's manufacturer.</summary>
    internal const string UpsertMeshSource = """
INSERT INTO MeshManufacturer(Id, Name) VALUES($id, $manufacturer) ON CONFLICT(Id) DO UPDATE SET Name=excluded.Name;
INSERT INTO MeshSource(Id, Manufacturer_Id, Edition, Url) VALUES($id, $id, $edition, $url)
    ON CONFLICT(Id) DO UPDATE SET Edition=excluded.Edition, Url=excluded.Url;
""";

    internal const string UpsertMeshSourceSteelGrade = """
INSERT INTO MeshSteelGrade(Id, Name, Country, Manufacturer_Id) VALUES($id, $name, $country, $mid)
    ON CONFLICT(Id) DO UPDATE SET Name=excluded.Name, Country=excluded.Country, Manufacturer_Id=excluded.Manufacturer_Id;
""";

    internal const string UpsertMeshSourceProduct = """
INSERT OR REPLACE INTO MeshProduct(Id, Designation, Manufacturer_Id, Country, Steel_Grade_Id, Dx, Dy, Sx, Sy,
    Length_Mm, Width_Mm, Mass_Kg, Source_Id, Source_Url, Built_In)
SELECT $id, $name, $mid, $country, $grade, $dx, $dy, $sx, $sy, $length, $width, $mass, Id, Url, 1
  FROM MeshSource WHERE Id=$mid;
""";

    /// <summary>An imported product's own manufacturer, with its source under the same id.</summary>
    internal const string InsertMeshManufacturer = """
INSERT INTO MeshManufacturer(Id, Name, Note) VALUES($id, $manufacturer, $note);
INSERT INTO MeshSource(Id, Manufacturer_Id, Edition, Url) VALUES($id, $id, $edition, $url);
""";

    internal const string InsertMeshSteelGrade =
        "INSERT INTO MeshSteelGrade(Id, Name, Country, Manufacturer_Id) VALUES($id, $name, $country, $mid);";

    internal const string InsertMeshProduct = """
INSERT INTO MeshProduct(Id, Designation, Manufacturer_Id, Country, Steel_Grade_Id, Dx, Dy, Sx, Sy,
    Length_Mm, Width_Mm, Mass_Kg, Source_Id, Source_Url)
SELECT $id, $name, $mid, $country, $grade, $dx, $dy, $sx, $sy, $length, $width, $mass, Id, Url
  FROM MeshSource WHERE Id=$mid;
""";
}
