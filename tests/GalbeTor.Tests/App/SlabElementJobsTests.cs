/*
 * Runs the element, slab rebar and grip jobs on standalone databases and checks what each writes
 * back to the drawing. Place and Area come in through the static using of MeshSlabJobsTests.
 * BarDrawingTests supplies the template bar and draws it. NewSlabRebar is the shared setup that
 * writes a rebar area as the rectangle mode does; two tests start from its result. The catalogue
 * tests commit and then read back through new transactions. The slab rebar and grip tests read
 * their results inside the transaction that wrote them, which is never committed.
 */
using App.BeamOutlines;
using App.BlockOverrules;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Models;
using GalbeTor.Geometry;
using static GalbeTor.Tests.App.MeshSlabJobsTests;

namespace GalbeTor.Tests.App;

using Database = Autodesk.AutoCAD.DatabaseServices.Database;

/// <summary>
/// The element, slab rebar and grip jobs, from their input drawing to what they write after the
/// dialog or the grip drag. They need the regulations in force, so they run with the parallel tests.
/// </summary>
public class SlabElementJobsTests
{
    [Fact]
    public void ElementsTakesUpTheElementsTheDrawingNamesAndKeepsTheDialogsCatalogue()
    {
        using var db = new Database();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // Place writes a mesh area carrying the element name Slab S1 into a fresh database, so
            // the rebuild has to take the element up from the drawing.
            Place(db, tr, Area(8000, 5000) with { ElementName = "Slab S1" });
            tr.Commit();
        }
        var catalogue = CatalogueStore.RebuildCatalogue(db);
        var slab = Assert.Single(catalogue.Elements);
        Assert.Equal("Slab S1", slab.Name);
        // Exactly one object in the drawing carries the new element's id.
        Assert.Equal(1, CatalogueStore.CountElementsPerId(db)[slab.Id]);

        using (var tr = db.TransactionManager.StartTransaction())
        {
            // Wall W1 is added with no drawing object using it. The next rebuild still lists it
            // after Slab S1, so saved entries are kept alongside the ones found in the drawing.
            CatalogueStore.SaveCatalogue(db, tr, catalogue.Add("Wall W1", StructuralElementKind.Plan));
            tr.Commit();
        }
        Assert.Equal(["Slab S1", "Wall W1"], CatalogueStore.RebuildCatalogue(db).Elements.Select(e => e.Name));
    }

    [Fact]
    public void AssignElementGivesTheChosenElementToTheSelectedBarsAndMeshes()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var mesh = Place(db, tr, Area(8000, 5000));
        var bar = BarDrawingTests.Draw((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite), tr, BarDrawingTests.Bar());
        // Both the mesh area and the bar carry their stored data before the assignment writes into
        // it.
        Assert.True(MeshAreaStorage.HasMeshExtension(mesh, tr) && BarCurveStorage.HasDocument(bar, tr));

        var catalogue = CatalogueStore.LoadCatalogue(db, tr).Add("Slab S2", StructuralElementKind.Plan);
        // With null as its first argument, Find looks the element up by name; the Id it returns is
        // what both objects store.
        var selected = catalogue.Find(null, "Slab S2")!;
        // The catalogue is saved before the bar and mesh documents reference the new id.
        CatalogueStore.SaveCatalogue(db, tr, catalogue);
        // Assign returns the bar document with the element set, and it is saved onto the bar.
        BarCurveStorage.SaveDocument(bar, tr, catalogue.Assign(BarCurveStorage.ReadDocument(bar, tr, false)!, selected.Id), false, true);
        // The mesh takes the element's id and name through a with-expression on its loaded
        // document.
        MeshAreaStorage.SaveDocument(mesh, tr, MeshAreaStorage.LoadDocument(mesh, tr)! with { ElementId = selected.Id, ElementName = selected.Name });
        tr.Commit();

        // Two objects, the bar and the mesh, now count under the element's id.
        Assert.Equal(2, CatalogueStore.CountElementsPerId(db)[selected.Id]);
        using var read = db.TransactionManager.StartTransaction();
        // The bar keeps the element id and also the element's name as its group.
        Assert.Equal((selected.Id, "Slab S2"), (BarCurveStorage.ReadDocument(bar, read)!.ElementId, BarCurveStorage.ReadDocument(bar, read)!.ElementGroup));
        Assert.Equal("Slab S2", MeshAreaStorage.LoadDocument(mesh, read)!.ElementName);
    }

    [Fact]
    public void NewSlabRebarLaysTheTemplateBarOutBetweenTheTwoCorners()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var (space, template, parameters, layout, host) = NewSlabRebar(db, tr);
        MarkPlacement.RefreshMarks(space, tr, null);

        Assert.Equal(parameters.Id, SlabRebarStore.ReadRecord(host, tr)!.Model.Id);
        // The planner gives 21 members for the run from y=0 to y=3000 that the setup creates.
        Assert.Equal(21, layout.Members.Count);
        // The space holds exactly one block reference, the display block, and it leads back to the
        // outline host.
        var display = Assert.Single(space.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<BlockReference>());
        Assert.Equal(host.ObjectId, SlabRebarPlacement.GetBoundaryPolyline(display, tr)!.ObjectId);
        // The template bar's document is linked to the new area by its id.
        Assert.Equal(parameters.Id, BarCurveStorage.ReadDocument(template, tr)!.SlabRebarAreaId);
    }

    /// <summary>What NEWSLABREBAR writes in its rectangle mode once the dialog gives the area.</summary>
    private static (BlockTableRecord, Polyline, SlabRebarDocument, SlabRebarLayout, Polyline) NewSlabRebar(Database db, Transaction tr)
    {
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        // The template bar is drawn with its steel grade changed to Fe 500.
        var template = BarDrawingTests.Draw(space, tr, BarDrawingTests.Bar() with { SteelGrade = "Fe 500" });
        // ResetForTemplate turns the template bar's stored document into the starting point of the
        // new series.
        var existing = RebarSourceOps.ResetForTemplate(BarCurveStorage.ReadDocument(template, tr, true)!);

        // The dialog's result: no cover (the rectangle's frame leaves none) and no mark, so no tag to drag.
        var created = SlabConstantSeries.Create(existing, new Point2(0, 0), new Point2(0, 3000), 1);
        // Both overrides use with-expressions, so the created document and its placement are left
        // unchanged.
        var parameters = created with { CoverMm = 0, SourcePlacement = created.SourcePlacement! with { ShowMark = false } };
        var layout = SlabRebarPlanner.Plan(parameters);
        // Call invokes CollectUsedMarks by name with the template's id in the set, and its result
        // is cast to the set of marks already taken.
        var marks = (HashSet<string>)Call("CollectUsedMarks", db, space, tr, new HashSet<ObjectId> { template.ObjectId })!;
        // The four nulls leave those arguments empty, and the template's id goes last. The
        // returned polyline is the outline that hosts the stored record.
        var host = SlabRebarStore.WriteRebarLayout(space, tr, parameters, layout, Settings, marks, null, null, null, null, template.ObjectId);
        // With ShowMark off, the presentation for the slab bar settings shows no tags.
        Assert.False(parameters.SourcePlacement!.Presentation(Settings.SlabBars).ShowTags);
        return (space, template, parameters, layout, host);
    }

    [Fact]
    public void EditSlabRebarOpensOnTheStoredAreaOfItsOutline()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var (_, _, parameters, _, outline) = NewSlabRebar(db, tr);

        // (The display block links to its outline under Messages.Nn(), which this lookup doesn't read.)
        Assert.Equal(outline.ObjectId, SlabRebarStore.GetOrCreateRecordId(outline, tr));
        // The record stored on the outline gives back the rebar document that the setup wrote.
        var record = SlabRebarStore.ReadRecord(outline, tr)!;
        Assert.Equal(parameters.Id, RebarSourceOps.ReadRebarDocument(outline, record, tr).Id);
        // Each slot of the record has exactly one bar polyline.
        Assert.Equal(record.Slots.Length, SlabRebarStore.CollectBarPolylines(outline, record, record.Model, tr, false).Count);
    }

    [Fact]
    public void DistributionGripStretchesTheBarSetWhenItsDragIsCommitted()
    {
        using var db = new Database();
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        // The plan runs 1000 mm with at most 500 mm spacing. The bar's quantity is set to its
        // station count, so the stored bar starts out consistent.
        var plan = new StirrupDistribution { StartMm = new Point2(0, 0), EndMm = new Point2(0, 1000), MaximumSpacingMm = 500 };
        var bar = BarDrawingTests.Draw(space, tr, BarDrawingTests.Bar() with { BarDistribution = plan, Quantity = plan.StationsMm().Count });
        // This first update draws the distribution set, a block reference that FindBarCurveOwner
        // leads back to the bar.
        BarDistributionOps.UpdateBarDistributions(space, tr);
        var set = space.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<BlockReference>()
            .First(r => BarDistributionOps.FindBarCurveOwner(r, tr) == bar.ObjectId);

        // The grip at the far end dragged 500 mm along the set, as the overrule records the drag.
        set.UpgradeOpen();
        // The drag is recorded as the overrule records it: the application name under 1001, the
        // grip kind under 1070, and two reals under 1040, here 0 and 500.
        set.XData = new ResultBuffer(new TypedValue(1001, Localization.Messages.ht()), new TypedValue(1070, (short)DistributionGripKind.Right), new TypedValue(1040, 0.0), new TypedValue(1040, 500.0));
        // The update picks up the recorded drag and reports at least one change.
        Assert.True(BarDistributionOps.UpdateBarDistributions(space, tr) > 0);

        var stored = BarCurveStorage.ReadDocument(bar, tr)!;
        // The far end moves from y=1000 to y=1500 by the 500 mm drag.
        Assert.Equal(new Point2(0, 1500), stored.BarDistribution!.EndMm);
        // The quantity follows the new station count.
        Assert.Equal(stored.BarDistribution.StationsMm().Count, stored.Quantity);
        // A second update finds no change, so the recorded drag is not applied twice.
        Assert.Equal(0, BarDistributionOps.UpdateBarDistributions(space, tr));
    }
}
