/*
 * Runs plug-in code inside a live host. The first class adds real documents to the host's document
 * manager and closes them in finally blocks, so a failed assertion never leaves a drawing open in
 * the shared process. The second class builds standalone databases in transactions and checks what
 * the audit and the rebar annotations make of them. Append is the shared helper: it adds an entity
 * to the current space in a transaction of its own and commits, so the returned id is already in
 * the database for later calls.
 */
using App.BeamOutlines;
using App.BlockOverrules;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.UI.Settings;

namespace GalbeTor.Tests.App;

using Database = Autodesk.AutoCAD.DatabaseServices.Database;

/// <summary>The host's drawings and the active one are process-wide, so these run apart from other tests.</summary>
[CollectionDefinition(nameof(RuntimeTests), DisableParallelization = true)]
public class RuntimeCollection;

[Collection(nameof(RuntimeTests))]
public class RuntimeTests
{
    private static ObjectId Append(Database db, Entity entity)
    {
        // Each call commits its own transaction, so entities added one after another are each
        // stored before the next call starts.
        using var tr = db.TransactionManager.StartTransaction();
        ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(entity);
        // AddNewlyCreatedDBObject registers the new entity with the transaction, so the commit
        // writes and closes it; AppendEntity alone would leave it unregistered.
        tr.AddNewlyCreatedDBObject(entity, true);
        tr.Commit();
        return entity.ObjectId;
    }

    [Fact]
    public void FirstOpenLeavesADrawingWithContentAsItIsAndRefusesAUnitWithoutDrawingUnits()
    {
        // A fresh Database added as a host document gets an editor and a current view, which the
        // assertions below read.
        var document = Application.DocumentManager.Add(new Database(), "Prepared.dwg");
        try
        {
            var settings = new GalbeTorSettings { LengthUnit = Localization.Messages.aH() };
            // Millimetres have no INSUNITS value of their own in the plug-in's unit names.
            Assert.Throws<ArgumentException>(() => DocumentStartup.PrepareDocument(document, new GalbeTorSettings(), true));
            // The refused call leaves INSUNITS at millimetres, the value the untouched new
            // database has.
            Assert.Equal(UnitsValue.Millimeters, document.Database.Insunits);

            // With one line in it the drawing has content, so the second call, now with valid
            // settings, is checked to change neither the units nor the view.
            Append(document.Database, new Line(Point3d.Origin, new Point3d(100, 0, 0)));
            DocumentStartup.PrepareDocument(document, settings, true);
            Assert.Equal(UnitsValue.Millimeters, document.Database.Insunits);
            // A view height still at 0 shows the call set no view around the line.
            Assert.Equal(0, document.Editor.GetCurrentView().Height);
        }
        finally { Application.DocumentManager.Close(document); }
    }

    [Fact]
    public void AHookGripQueuesItsRequestForTheCommandItSends()
    {
        var document = Application.DocumentManager.Add(new Database(), "Hooks.dwg");
        try
        {
            // The grip's request carries this id as its source, as the tuple check below shows, so
            // an empty polyline is enough.
            var id = Append(document.Database, new Polyline());
            var ran = new List<string>();
            // Commands that end are recorded by global name, so the list shows which command the
            // grip sent and that it finished before OnHotGrip returned.
            document.CommandEnded += (_, e) => ran.Add(e.GlobalCommandName);

            // The true and 135 come back below as the request's Start and Degrees; default is
            // passed for the second argument.
            new BarEndHookGripOverrule.HookGrip(true, 135).OnHotGrip(id, default);

            // Exactly one command ended, and it is the end-hook command.
            Assert.Equal(["GALBETOR_ENDHOOK"], ran);
            // The licence stops the command before it takes the request, so the request is still queued.
            var request = RotationQueue.TakePending();
            // One tuple comparison checks all five fields: the request belongs to this document
            // and polyline, keeps the grip's end and angle, and has no flip.
            Assert.Equal((document, id, true, 135, false), (request!.Document, request.Source, request.Start, request.Degrees, request.Flip));
            // TakePending removes what it returns, so a second call finds the queue empty and the
            // grip queued exactly one request.
            Assert.Null(RotationQueue.TakePending());
        }
        finally { Application.DocumentManager.Close(document); }
    }
}

/// <summary>
/// These need the regulations in force, which the start and the settings tests can mark unavailable
/// for the process: they run with the parallel tests, before those.
/// </summary>
public class RuntimeDrawingTests
{
    [Fact]
    public void AuditReportsABrokenBarAnUnreadableHostAndAMissingStirrup()
    {
        using var db = new Database();
        var bar = BarCurveDocumentFactory.Create("A1", 12, "B500B", 4, BarShapeNames.L, 1000, 400, 0, 24);
        using var tr = db.TransactionManager.StartTransaction();
        // The polyline is built from the bar document, so at first its geometry matches the data.
        var polyline = PolylineConverter.CreatePolyline(bar);
        ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(polyline);
        tr.AddNewlyCreatedDBObject(polyline, true);
        // The document is written while the geometry still matches it. Moving the first vertex
        // afterwards is what makes the stored data and the geometry disagree.
        BarCurveStorage.WriteDocument(polyline, tr, bar);
        polyline.SetPointAt(0, new Point2d(-300, 50));
        var read = BarCurveStorage.ReadDocument(polyline, tr, false)!;
        // Record.Exception catches what ValidatePolyline throws instead of failing the test, so
        // its message can be handed to the audit as this bar's failure; null would mean the
        // polyline passed.
        var failure = Record.Exception(() => PolylineConverter.ValidatePolyline(polyline, read))?.Message;
        var handle = polyline.Handle.ToString();
        // A fresh Guid names a stirrup that the counts dictionary never lists, so a section
        // reference to it cannot be resolved.
        var stirrup = Guid.NewGuid().ToString();

        // Three entries go to the audit: the broken bar with its validation message, host 2F with
        // no document and the message "No data.", and host 30 whose section points at the unknown
        // stirrup. The empty dictionary gives no stirrup counts.
        var findings = ReinforcementAudit.Check(
            [new(handle, read, failure), new("2F", null, "No data."), new("30", read with { SectionReference = new(stirrup, "Top") }, null)],
            new Dictionary<string, int>()).ToList();

        Assert.NotNull(failure);
        // The geometry error targets only the broken bar's handle.
        Assert.Contains(findings, f => f is { Code: "GEOMETRY", Severity: "Error" } && f.Targets.SequenceEqual([handle]));
        Assert.Contains(findings, f => f is { Code: "UNREADABLE", Severity: "Error", Message: "No data." });
        // The missing-stirrup finding targets only 30, the entry with the unresolved section
        // reference.
        Assert.Contains(findings, f => f.Code == "STIRRUP_MISSING" && f.Targets.SequenceEqual(["30"]));
        // Counting the same stirrup id twice turns the same reference from missing into ambiguous.
        Assert.Contains(ReinforcementAudit.Check([new("30", read with { SectionReference = new(stirrup, "Top") }, null)],
            new Dictionary<string, int> { [stirrup] = 2 }), f => f.Code == "STIRRUP_AMBIGUOUS");
    }

    [Fact]
    public void ConstructiveAnnotationsGiveTotalsFollowTheirLineAndLoseOrphanLabels()
    {
        using var db = new Database();
        // The maximum spacing sets each dimension's bar count: a 1000 mm range gives 1000 / 200 =
        // 5 spaces, so 6 bars.
        var rebar = new ConstructiveRebar { DiameterMm = 10, BarLengthMm = 2000, MaximumSpacingMm = 200 };
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            // Two dimensions on separate lines: 1000 mm along y=0 and 600 mm along y=500, each
            // given its midpoint as the third point.
            ConstructiveRebarDimensioner.DrawRebarDimension(space, tr, Point3d.Origin, new Point3d(1000, 0, 0), new Point3d(500, 0, 0), rebar, 1, new GalbeTorSettings());
            ConstructiveRebarDimensioner.DrawRebarDimension(space, tr, new Point3d(0, 500, 0), new Point3d(600, 500, 0), new Point3d(300, 500, 0), rebar, 1, new GalbeTorSettings());
            tr.Commit();
        }
        // 1000 mm at 200 mm gives 6 bars, 600 mm gives 4: ten bars of 2 m.
        Assert.Equal(20, Assert.Single(ConstructiveRebarDimensioner.GetRebarTotals(db)).NetLengthM, 9);

        using (var tr = db.TransactionManager.StartTransaction())
        {
            // The polylines the two dimensions drew are opened for write, so one can be moved and
            // the other erased in the same transaction.
            var lines = ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
                .Select(id => tr.GetObject(id, OpenMode.ForWrite)).OfType<Polyline>().ToList();
            // Both lines start at x=0, so moving the second vertex to x=1200 makes this range 1200
            // mm: 1200 / 200 = 6 spaces, so 7 bars.
            lines[0].SetPointAt(1, new Point2d(1200, 0));
            // Erasing the other line leaves its label with no owner.
            lines[1].Erase();
            // The expected count of 2 covers this drawing with one stretched line and one erased
            // line.
            Assert.Equal(2, ConstructiveRebarDimensioner.CleanupAnnotations(db, tr));
            // Erased ids are skipped, so only labels still in the drawing are collected, and
            // exactly one must be left.
            var labels = ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
                .Where(id => !id.IsErased).Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<DBText>().ToList();
            // The surviving label still resolves to the stretched line, so it followed its line.
            Assert.Equal(lines[0].ObjectId, ConstructiveRebarDimensioner.ResolveOwnerId(Assert.Single(labels), tr));
            // Its text equals the label for a 1200 mm range, so cleanup rewrote it for the new
            // length.
            Assert.Equal(rebar.WithMeasuredRange(1200).Label(1), labels[0].TextString);
            tr.Commit();
        }
        // 1200 mm gives 7 bars.
        Assert.Equal(14, Assert.Single(ConstructiveRebarDimensioner.GetRebarTotals(db)).NetLengthM, 9);
    }
}
