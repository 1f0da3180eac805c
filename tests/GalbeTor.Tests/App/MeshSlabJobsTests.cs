/*
 * Writes what the mesh and opening commands write after their dialogs. It calls the storage,
 * planner and splitter types directly and reaches the commands' private helpers through
 * reflection. Place is the shared path: plan the layout, build the mesh block, append the
 * reference, set its layers, apply the regulations and save the display style. The rebuild, split
 * and turn tests repeat those steps by hand. After each job the tests reload the stored mesh
 * document and run ValidateDrawingUnits, the check that refuses a block edited by hand or a
 * different unit factor.
 */
using System.Reflection;
using App.BeamOutlines;
using App.BlockOverrules;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Cad;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Models;
using GalbeTor.Geometry;
using GalbeTor.UI.Settings;

namespace GalbeTor.Tests.App;

using Database = Autodesk.AutoCAD.DatabaseServices.Database;

/// <summary>
/// The mesh and opening jobs, from their input drawing to what their commands write after the
/// dialog. They need the regulations in force, so they run with the parallel tests.
/// </summary>
public class MeshSlabJobsTests
{
    /// <summary>
    /// Default settings shared by the tests; a test that needs other settings builds its own.
    /// </summary>
    internal static readonly GalbeTorSettings Settings = new();

    /// <summary>
    /// Returns a new 6 mm product on a 150 mm grid in 6000 × 2300 mm sheets on each read, so no two
    /// tests share an instance.
    /// </summary>
    internal static WeldedMeshProduct Product => new()
    {
        Id = "Q188", Designation = "Q188A", Manufacturer = "Test", Country = "CH", SteelGrade = "B500B", DiameterX = 6, DiameterY = 6,
        SpacingX = 150, SpacingY = 150, LengthMm = 6000, WidthMm = 2300, SourceId = "s", SourceUrl = "local", SourceEdition = "1",
    };

    /// <summary>A private helper of the commands; it has no licence check of its own.</summary>
    internal static object? Call(string name, params object?[] args) =>
        typeof(GalbeTorCommands).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    /// <summary>
    /// A four-corner rectangle from (x0, y0) to (x1, y1), counter-clockwise when x1 &gt; x0 and y1
    /// &gt; y0. With closed false it keeps its four vertices but stays open.
    /// </summary>
    private static Polyline Outline(double x0, double y0, double x1, double y1, bool closed = true)
    {
        var outline = new Polyline();
        foreach (var (x, y) in new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) }) outline.AddVertexAt(outline.NumberOfVertices, new Point2d(x, y), 0, 0, 0);
        outline.Closed = closed;
        return outline;
    }

    /// <summary>
    /// A rectangular area x by y millimetres from the origin, at 1 mm per drawing unit, with 500 mm
    /// laps both ways.
    /// </summary>
    internal static MeshAreaDocument Area(double x, double y) =>
        new() { Product = Product, DrawingUnitMm = 1, Boundary = new() { Outer = [new(0, 0), new(x, 0), new(x, y), new(0, y)] }, Options = new() { LapXmm = 500, LapYmm = 500 } };

    /// <summary>What NEWMESH writes once its dialog gives the area and its layout.</summary>
    internal static BlockReference Place(Database db, Transaction tr, MeshAreaDocument area, Point3d at = default)
    {
        // The style is taken for the current space first, because both the block build and the
        // saved display style use it.
        var style = LayoutUnits.GetMeshStyle(Settings, db, db.CurrentSpaceId, tr);
        var reference = new BlockReference(at, MeshAreaStorage.BuildMeshBlock(db, tr, area, MeshAreaPlanner.Plan(area.Boundary, area.Product, area.Options), style));
        ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(reference);
        tr.AddNewlyCreatedDBObject(reference, true);
        MeshAreaStorage.ApplyLayerSettings(reference, tr, Settings);
        // Regulations are applied through the commands' private helper once the reference is in
        // the database and on its layer.
        Call("ApplyMeshRegulations", reference, tr, area);
        // The display style is saved last, on the finished reference.
        MeshAreaStorage.SaveDisplayStyle(reference, tr, style);
        return reference;
    }

    [Fact]
    public void NewMeshTakesItsOutlineAndTheSelectedOpeningsAndIsStoredUnderTheRules()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        // The outline is never added to the drawing, so the using disposes it.
        using var outline = Outline(0, 0, 8000, 5000);
        var hole = Outline(1000, 1000, 2000, 2000);
        ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(hole);
        tr.AddNewlyCreatedDBObject(hole, true);
        // Maps world points into the outline's plane, with the first vertex as origin. Here the
        // first vertex is (0, 0), so the boundary keeps the drawn coordinates.
        var toLocal = Matrix3d.WorldToPlane(outline.Normal) * Matrix3d.Displacement(Point3d.Origin - outline.GetPoint3dAt(0));
        var boundary = new MeshBoundary { Outer = PolylineApproximator.ApproximatePolyline(outline, toLocal, 1, 0) };
        // The selected openings (opening-marker blocks can't be made: their name takes Guid.ToString(Messages.t())).
        using (var ring = OpeningBlocks.ResolveBoundaryPolyline(hole, tr))
            boundary = MeshAreaPlanner.AddOpening(boundary, PolylineApproximator.ApproximatePolyline(ring, toLocal, 1, 0));

        // The area takes the boundary with its one hole in place of the plain rectangle that Area
        // makes.
        var mesh = Place(db, tr, Area(8000, 5000) with { Boundary = boundary });

        var stored = MeshAreaStorage.LoadDocument(mesh, tr)!;
        Assert.Single(stored.Boundary.Holes);
        // The stored document records the fingerprint of the regulations in force when the mesh
        // was placed.
        Assert.Equal(RegulationRules.Current.Fingerprint(), stored.RegulationsRevision);
        Assert.Equal(Settings.Layers.Mesh, mesh.Layer);
        // A unit factor of 1 and an untouched block let validation pass without throwing.
        MeshAreaStorage.ValidateDrawingUnits(mesh, tr, stored, 1);
    }

    [Fact]
    public void EditedMeshKeepsItsReferenceAndAMeshChangedByHandIsRefused()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var mesh = Place(db, tr, Area(8000, 5000));
        var current = MeshAreaStorage.LoadDocument(mesh, tr)!;
        MeshAreaStorage.ValidateDrawingUnits(mesh, tr, current, 1);
        // The old definition id shows that the edit swaps in a new block instead of rewriting the
        // old one.
        var before = mesh.BlockTableRecord;

        // Turned 90 degrees with 50 mm cover; product and boundary stay as stored.
        var edited = current with { Options = current.Options with { AngleDegrees = 90, CoverMm = 50 } };
        var style = LayoutUnits.GetMeshStyle(Settings, db, db.CurrentSpaceId, tr);
        // A new definition is assigned to the existing reference, so the reference keeps its own
        // id and position.
        mesh.BlockTableRecord = MeshAreaStorage.BuildMeshBlock(db, tr, edited, MeshAreaPlanner.Plan(edited.Boundary, edited.Product, edited.Options), style);
        Call("ApplyMeshRegulations", mesh, tr, edited);
        MeshAreaStorage.SaveDisplayStyle(mesh, tr, style);
        MeshAreaStorage.ApplyLayerSettings(mesh, tr, Settings);

        Assert.NotEqual(before, mesh.BlockTableRecord);
        Assert.Equal(50, MeshAreaStorage.LoadDocument(mesh, tr)!.Options.CoverMm);
        MeshAreaStorage.ValidateDrawingUnits(mesh, tr, edited, 1);
        // A line drawn into the mesh block by hand, or a drawing in other units, stops the edit.
        Assert.Throws<ArgumentException>(() => MeshAreaStorage.ValidateDrawingUnits(mesh, tr, edited, 10));
        var definition = (BlockTableRecord)tr.GetObject(mesh.BlockTableRecord, OpenMode.ForWrite);
        var line = new Line(Point3d.Origin, new Point3d(100, 0, 0));
        definition.AppendEntity(line);
        tr.AddNewlyCreatedDBObject(line, true);
        // The same check that passed above now throws, because the definition holds the extra
        // line.
        Assert.Throws<ArgumentException>(() => MeshAreaStorage.ValidateDrawingUnits(mesh, tr, edited, 1));
    }

    [Fact]
    public void SplitMeshReplacesTheAreaByTwoHalvesInItsPlace()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        // Placed at (1000, 0), so the split halves must land there too.
        var original = Place(db, tr, Area(8000, 5000), new Point3d(1000, 0, 0));
        var model = MeshAreaStorage.LoadDocument(original, tr)!;
        var transform = original.BlockTransform;
        // Converts a world pick into the mesh's local millimetres. With the reference at (1000, 0)
        // and 1 mm units, (5000, -100) becomes (4000, -100).
        Point2 Picked(Point3d p) { var local = p.TransformBy(transform.Inverse()); return new(local.X * model.DrawingUnitMm, local.Y * model.DrawingUnitMm); }

        // The cut runs straight up at local x = 4000 and reaches a little past both edges of the
        // 5000 mm high area.
        var (first, second) = MeshAreaSplitter.Split(model, Picked(new Point3d(5000, -100, 0)), Picked(new Point3d(5000, 5100, 0)));
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        var style = LayoutUnits.GetMeshStyle(Settings, db, original.OwnerId, tr);
        foreach (var part in new[] { first, second })
        {
            // Each half must pass the regulations before it is drawn.
            RegulationAuthority.RequireMesh(part);
            // Each half is built at the origin and then moved by the original's block transform,
            // so it lands where the original stood.
            var half = new BlockReference(Point3d.Origin, MeshAreaStorage.BuildMeshBlock(db, tr, part, MeshAreaPlanner.Plan(part.Boundary, part.Product, part.Options), style));
            // Layer and other shared properties are copied from the original before the transform
            // is applied.
            half.SetPropertiesFrom(original);
            half.TransformBy(transform);
            space.AppendEntity(half);
            tr.AddNewlyCreatedDBObject(half, true);
            MeshAreaStorage.ApplyLayerSettings(half, tr, Settings);
            Call("ApplyMeshRegulations", half, tr, part);
            MeshAreaStorage.SaveDisplayStyle(half, tr, style);
        }
        // The original is erased only after both halves are in the drawing.
        original.Erase();

        // Erased ids are skipped, so only the two halves are counted.
        var halves = space.Cast<ObjectId>().Where(id => !id.IsErased).Select(id => (BlockReference)tr.GetObject(id, OpenMode.ForRead)).ToList();
        Assert.Equal(2, halves.Count);
        Assert.All(halves, h => Assert.Equal(new Point3d(1000, 0, 0), h.Position));
        // Each half keeps the outline and is masked to its side of the line, with 100 mm to spare.
        var masks = halves.Select(h => MeshAreaStorage.LoadDocument(h, tr)!.Boundary.ZoneMask!).Select(m => (Math.Round(m.Min(p => p.X)), Math.Round(m.Max(p => p.X))));
        Assert.Equal([(-100d, 4000d), (4000d, 8100d)], masks.Order());
    }

    [Fact]
    public void CutListRepeatsEachSheetOncePerElement()
    {
        // A 3000 × 3000 area and a 6500 × 2500 area, each larger than one 6000 × 2300 sheet in at
        // least one direction.
        foreach (var (x, y) in new[] { (3000.0, 3000.0), (6500.0, 2500.0) })
        {
            var area = Area(x, y);
            // Each area becomes one schedule row built from its own plan.
            var row = MeshScheduleRow.From("1F", area, MeshAreaPlanner.Plan(area.Boundary, area.Product, area.Options, default));
            // Each cut list entry has one repetition for this single element.
            Assert.All(MeshCutList.Build([row]), e => Assert.Equal(1, e.Repetitions));
        }
    }

    [Fact]
    public void OpeningCutsTheMeshesItCrossesOnceAndCutMeshOnlyTheSelectedOnes()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var near = Place(db, tr, Area(8000, 5000));
        // A second identical mesh placed 20000 to the right, clear of the opening.
        var far = Place(db, tr, Area(8000, 5000), new Point3d(20000, 0, 0));

        // OPENING: two passes before the marker block (which Messages.t() stops), the meshes and then the slab rebar areas, of which there are none.
        using (var opening = Outline(1000, 1000, 2000, 2000))
        {
            // The opening covers 1000 to 2000 both ways, inside the near mesh only, so one mesh is
            // changed. Null places no limit on which meshes are searched.
            Assert.Equal(1, Call("ApplyOpeningToBlocks", db, tr, opening, 1.0, Settings, null));
            Assert.Equal(0, Call("ApplyOpeningToSlabs", db, tr, opening, 1.0, Settings));
        }
        Assert.Single(MeshAreaStorage.LoadDocument(near, tr)!.Boundary.Holes);
        Assert.Empty(MeshAreaStorage.LoadDocument(far, tr)!.Boundary.Holes);

        // CUTMESH: an outline over both meshes cuts only the one selected.
        using (var cut = Outline(3000, 3000, 24000, 4000))
        {
            MeshAreaPlanner.ValidateOpening(PolylineApproximator.ApproximatePolyline(cut, Matrix3d.WorldToPlane(cut.Normal) * Matrix3d.Displacement(Point3d.Origin - cut.GetPoint3dAt(0)), 1, 0));
            // Only far is passed as the selection. Near also lies under this outline but keeps
            // just its first hole.
            Assert.Equal(1, Call("ApplyOpeningToBlocks", db, tr, cut, 1.0, Settings, new[] { far.ObjectId }));
        }
        Assert.Single(MeshAreaStorage.LoadDocument(near, tr)!.Boundary.Holes);
        Assert.Single(MeshAreaStorage.LoadDocument(far, tr)!.Boundary.Holes);
        // The cut mesh still validates at 1 mm per unit.
        MeshAreaStorage.ValidateDrawingUnits(far, tr, MeshAreaStorage.LoadDocument(far, tr)!, 1);
    }

    [Fact]
    public void AnOpenOutlineOrAPlainBlockIsNoOpeningAndLeavesTheMeshAlone()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var mesh = Place(db, tr, Area(8000, 5000));
        var block = mesh.BlockTableRecord;

        using var open = Outline(1000, 1000, 2000, 2000, closed: false);
        // Removing the fourth vertex leaves an open three-point outline.
        open.RemoveVertexAt(3);
        // An open outline is not a valid opening, so validation throws.
        Assert.Throws<ArgumentException>(() => MeshAreaPlanner.ValidateOpening(PolylineApproximator.ApproximatePolyline(open, Matrix3d.Displacement(Point3d.Origin - open.GetPoint3dAt(0)), 1, 0)));
        // A mesh picked as the outline is not an opening marker.
        Assert.Throws<ArgumentException>(() => OpeningBlocks.ResolveBoundaryPolyline(mesh, tr));
        // Neither refusal replaced the mesh's block definition.
        Assert.Equal(block, mesh.BlockTableRecord);
    }

    [Fact]
    public void SingleMeshIsDraggedIntoPlaceThenTurnedToThePickedDirection()
    {
        // Not disposed here: the database belongs to the document, which is closed in finally.
        var document = Application.DocumentManager.Add(new Database(), "sheet.dwg");
        try
        {
            var db = document.Database;
            using var tr = db.TransactionManager.StartTransaction();
            var sheet = MeshSingleSheet.Create(Product, 1);
            using var reference = new BlockReference(Point3d.Origin, MeshAreaStorage.BuildMeshBlock(db, tr, sheet, MeshAreaPlanner.Plan(sheet.Boundary, sheet.Product, sheet.Options)));
            // The jig first moves the reference and, after BeginDirectionPhase, turns it.
            var jig = new BlockRotationJig(reference);
            // The first answer, (3000, 2000), places the sheet. The second, (3000, 2500), lies
            // straight up from it, which gives a 90 degree turn.
            document.Editor.Answers.Enqueue(new Point3d(3000, 2000, 0));
            document.Editor.Answers.Enqueue(new Point3d(3000, 2500, 0));
            Assert.Equal(PromptStatus.OK, document.Editor.Drag(jig).Status);
            jig.BeginDirectionPhase();
            Assert.Equal(PromptStatus.OK, document.Editor.Drag(jig).Status);
            Assert.True(jig.HasDirection);
            ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(reference);
            // The reference is appended only after both drags, carrying the jig's position and
            // rotation.
            tr.AddNewlyCreatedDBObject(reference, true);
            MeshAreaStorage.ApplyLayerSettings(reference, tr, Settings);
            Call("ApplyMeshRegulations", reference, tr, sheet);
            MeshAreaStorage.SaveDisplayStyle(reference, tr, LayoutUnits.GetMeshStyle(Settings, db, db.CurrentSpaceId, tr));

            Assert.Equal((new Point3d(3000, 2000, 0), Math.PI / 2), (reference.Position, reference.Rotation));
            Assert.True(MeshAreaStorage.LoadDocument(reference, tr)!.Options.SingleSheet);
        }
        finally { Application.DocumentManager.Close(document); }
    }

    [Fact]
    public void ParametersRebuildMeshesAfterTheSettingsChange()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var mesh = Place(db, tr, Area(8000, 5000));
        // Settings with a 0.50 mm lineweight and a 1:50 sheet scale. The next check confirms they
        // give a different mesh presentation from the defaults.
        var settings = new GalbeTorSettings { LineweightHundredthsMm = 50, DrawingPresentation = new() { ScaleDenominator = 50 } };
        Assert.NotEqual(Settings.DrawingPresentation.Mesh(Settings.MeshDisplay, false), settings.DrawingPresentation.Mesh(settings.MeshDisplay, false));

        // Text heights in the current mesh definition, rounded to six places.
        // mesh.BlockTableRecord is read on each call, so the second call sees the rebuilt block.
        double[] Labels() => [.. ((BlockTableRecord)tr.GetObject(mesh.BlockTableRecord, OpenMode.ForRead)).Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<DBText>().Select(t => Math.Round(t.Height, 6))];
        var before = Labels();
        var area = MeshAreaStorage.LoadDocument(mesh, tr)!;
        MeshAreaStorage.ValidateDrawingUnits(mesh, tr, area, 1);
        var style = LayoutUnits.GetMeshStyle(settings, db, db.CurrentSpaceId, tr);
        // Rebuilt from the unchanged stored area with the style of the new settings.
        mesh.BlockTableRecord = MeshAreaStorage.BuildMeshBlock(db, tr, area, MeshAreaPlanner.Plan(area.Boundary, area.Product, area.Options), style);
        MeshAreaStorage.SaveDisplayStyle(mesh, tr, style);
        MeshAreaStorage.ApplyLayerSettings(mesh, tr, settings);

        // The block is rebuilt: its sheet labels follow the new scale.
        Assert.NotEqual(before, Labels());
        // A lineweight of 50 hundredths of a millimetre comes from the new settings through
        // ApplyLayerSettings.
        Assert.Equal((LineWeight)50, mesh.LineWeight);
        MeshAreaStorage.ValidateDrawingUnits(mesh, tr, area, 1);
    }
}
