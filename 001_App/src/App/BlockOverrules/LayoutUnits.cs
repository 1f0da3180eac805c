/*
 * Decides whether a block is a paper layout and turns that into a scale: 25.4 for inch plot paper,
 * 1 for millimetre plot paper, and the drawing's length-unit factor in model space. The mark and
 * mesh style lookups pass the same paper-or-model answer to the presentation settings.
 * UpdateDrawing re-applies all settings in one transaction: dimension styles, marks, mesh blocks,
 * beam views, section callouts, details and dimension alignment. If a step throws before Commit,
 * the transaction is disposed without a commit and nothing is kept.
 */
using App.BeamOutlines;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using GalbeTor.Core.Detailing;
using GalbeTor.UI.Settings;

namespace App.BlockOverrules;

// Classifies paper layouts and resolves the plot paper unit behind internal model-space coordinates.
internal static class LayoutUnits
{
    /// <summary>
    /// Without a transaction it opens an open-close transaction and calls itself with it.
    /// </summary>
    internal static bool IsPaperSpace(Database db, ObjectId spaceId, Transaction? transaction = null)
    {
        if (transaction is null)
        {
            using var openCloseTransaction = db.TransactionManager.StartOpenCloseTransaction();
            return IsPaperSpace(db, spaceId, openCloseTransaction);
        }
        // True only for a layout block whose plot settings have ModelType false; model space and
        // ordinary blocks give false.
        return transaction.GetObject(spaceId, OpenMode.ForRead) is BlockTableRecord { IsLayout: true } space && ((PlotSettings)transaction.GetObject(space.LayoutId, OpenMode.ForRead)!).ModelType is false;
    }

    // Model space uses the drawing's length unit factor; inch paper uses 25.4, millimetre paper 1, and any other plot paper unit is a configuration error.
    internal static double GetPlotScale(Database db, ObjectId spaceId, string lengthUnit)
    {
        using var transaction = db.TransactionManager.StartOpenCloseTransaction();
        if (!IsPaperSpace(db, spaceId, transaction))
        {
            return DocumentStartup.GetUnitFactor(db, lengthUnit);
        }
        var space = (BlockTableRecord)transaction.GetObject(spaceId, OpenMode.ForRead)!;

        return ((Layout)transaction.GetObject(space.LayoutId, OpenMode.ForRead)!).PlotPaperUnits switch
        {
            PlotPaperUnit.Inches => 25.4,
            PlotPaperUnit.Millimeters => 1,
            _ => throw new ArgumentException(Localization.Messages.gR()),
        };
    }

    /// <summary>
    /// Distribution marks are used only when distribution is set and section is not. Otherwise
    /// section marks are used when section is set, and bar marks when it is not.
    /// </summary>
    internal static BarMarkStyle GetBarMarkStyle(GalbeTorSettings settings, Database db, ObjectId spaceId, bool section = false, Transaction? tr = null, bool distribution = false)
    {
        return distribution && section is false ? settings.DrawingPresentation.DistributionMarks(settings.DistributionMarks, IsPaperSpace(db, spaceId, tr)) : settings.DrawingPresentation.Marks(section ? settings.SectionMarks : settings.BarMarks, section, IsPaperSpace(db, spaceId, tr));
    }

    internal static MeshDisplayStyle GetMeshStyle(GalbeTorSettings settings, Database db, ObjectId spaceId, Transaction? tr = null) => settings.DrawingPresentation.Mesh(settings.MeshDisplay, IsPaperSpace(db, spaceId, tr));
    // Reads #RRGGBB colours; the reserved foreground token maps to colour index 7.
    internal static Color ToColor(string value) => value.Equals(Localization.Messages.gr(), StringComparison.OrdinalIgnoreCase) ? Color.FromColorIndex(ColorMethod.ByAci, 7) : Color.FromRgb(Convert.ToByte(value[1..3], 16), Convert.ToByte(value.Substring(3, 2), 16), Convert.ToByte(value.Substring(5, 2), 16));

    internal static void UpdateDrawing(Database db, GalbeTorSettings settings)
    {
        using var transaction = db.TransactionManager.StartTransaction();
        // restyleExisting is true here, so existing dimensions on the three listed style names are
        // moved onto the new styles as well.
        DimStyleManager.ApplyDimStyles(db, transaction, settings, true);
        MarkPlacement.RefreshAllLayouts(db, transaction, null);
        var blockTableId = db.BlockTableId;
        var blockTableObject = transaction.GetObject(blockTableId, OpenMode.ForRead);
        var source = (BlockTable)blockTableObject!;
        // The block table and each space are walked over copied ID arrays because entities change
        // inside the loops.
        foreach (var spaceId in source.Cast<ObjectId>().ToArray())
        {
            var space = (BlockTableRecord)transaction.GetObject(spaceId, OpenMode.ForRead)!;
            if (space.IsLayout is false || space.IsFromExternalReference)
            {
                continue;
            }
            foreach (var entityId in space.Cast<ObjectId>().ToArray())
            {
                // Only references that are not erased, carry mesh data and are not on a locked
                // layer are rebuilt.
                if (entityId.IsErased || transaction.GetObject(entityId, OpenMode.ForRead) is not BlockReference reference || !MeshAreaStorage.HasMeshExtension(reference, transaction) || ((LayerTableRecord)transaction.GetObject(reference.LayerId, OpenMode.ForRead)!).IsLocked)
                {
                    continue;
                }
                var document = MeshAreaStorage.LoadDocument(reference, transaction);
                // The stored drawing units are checked before the layout is planned again from the
                // stored boundary, product and options.
                MeshAreaStorage.ValidateDrawingUnits(reference, transaction, document, document.DrawingUnitMm);
                // The mesh style depends on whether this space is paper, so the same stored mesh
                // can be drawn differently per layout.
                var style = GetMeshStyle(settings, db, spaceId, transaction);
                var layout = MeshAreaPlanner.Plan(document.Boundary, document.Product, document.Options);
                reference.UpgradeOpen();
                // The reference is pointed at a newly built block definition, then the display
                // style and layer settings used for it are stored back on the reference.
                reference.BlockTableRecord = MeshAreaStorage.BuildMeshBlock(db, transaction, document, layout, style);
                MeshAreaStorage.SaveDisplayStyle(reference, transaction, style);
                MeshAreaStorage.ApplyLayerSettings(reference, transaction, settings);
            }
        }
        BeamViewStore.RefreshAllViews(db, transaction);
        SectionCalloutFactory.RefreshCallouts(db, transaction, settings.DrawingPresentation.Callouts(settings.SectionCallouts, false));
        DetailScaleHelper.SyncAllDetails(db, transaction, settings, true);
        DimensionRealigner.RealignDimensions(db, transaction);
        transaction.Commit();
    }
}
