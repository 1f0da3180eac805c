/*
 * Registers two AutoCAD commands. The drawing-frame command reads the current layout to get a unit
 * rate and shows an options dialog. It then builds a uniquely named block from a cut rectangle, a
 * fold rectangle and fold strokes, lets the user drag a reference into place, commits it and saves
 * the chosen options back to the settings. The edit command resolves one entity from a
 * pre-selection or a prompt, follows attached owners and links, and classifies it into feature
 * flags with ClassifyEntity. It then dispatches to the edit routine for the resolved family. Each
 * drawing lookup uses its own short transaction, and errors are written to the command line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using App.BeamOutlines;
using App.BlockOverrules;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Localization;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.UI.Settings;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace GalbeTor.Cad;
using Database = Autodesk.AutoCAD.DatabaseServices.Database;

/// <summary>
/// AutoCAD command entry points for GalbeTor.
/// </summary>
public sealed partial class GalbeTorCommands
{
    /// <summary>
    /// Checks the license before delegating; CreateDrawingFrame repeats the same check itself
    /// before touching the document.
    /// </summary>
    [Autodesk.AutoCAD.Runtime.CommandMethod("GALBETOR_DRAWINGFRAME")]
    public void DrawingFrame()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }
        CreateDrawingFrame();
    }

    /// <summary>
    /// Creates a drawing frame block and starts block placement.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateDrawingFrame()
    {
        // RUNTIME LICENSE CHECK
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }
        // With no active document there is no database or editor to use, so the command ends
        // silently.
        Document document = Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }

        // Any exception from here on is caught at the end and reported through the editor,
        // including the ArgumentException for unsupported paper units.
        try
        {
            GalbeTorSettings settings = GalbeTorSettingsStore.Load();
            double xUnitRate, paperUnitRate;
            bool model;
            using (var transactionRead = document.Database.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)transactionRead.GetObject(document.Database.CurrentSpaceId, OpenMode.ForRead);
                var layout = (Layout)transactionRead.GetObject(space.LayoutId, OpenMode.ForRead);
                // model is true only when the current space belongs to a layout that is not the
                // model layout, that is, a paper space layout.
                model = !layout.ModelType;
                // In a paper layout the rate comes from the plot paper units: inches give 25.4 and
                // millimeters give 1.0, and any other unit throws. Otherwise the factor comes from
                // the document's length unit setting.
                paperUnitRate = model ? layout.PlotPaperUnits switch
                {
                    PlotPaperUnit.Inches => 25.4,
                    PlotPaperUnit.Millimeters => 1.0,
                    _ => throw new ArgumentException(Messages.UnsupportedPaperUnit())
                } : DocumentStartup.GetUnitFactor(document.Database, settings.LengthUnit);
                xUnitRate = paperUnitRate;
            }
            // In a paper layout the unit label is Millimeters only when the rate is exactly 1.0
            // and Inches otherwise; otherwise it is resolved from the database and the length unit
            // setting.
            using var form = new GalbeTor.UI.Forms.DrawingFrameForm(settings.DrawingPresentation.Frame(settings.DrawingFrame), model, settings.LengthUnit, xUnitRate,
                model ? (xUnitRate == 1.0 ? Messages.Millimeters() : Messages.Inches()) : DocumentStartup.ResolveLengthUnit(document.Database, settings.LengthUnit));
            // Cancelling the dialog returns before any write transaction exists, so the drawing is
            // unchanged.
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form) != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            DrawingFrameOptions options = form.Result;
            // Validation runs before the write transaction starts, so invalid options throw
            // without leaving partial geometry.
            options.Validate();
            double scale = options.PlacementFactor(paperUnitRate, model);
            // This transaction is only committed after a successful drag. Returning earlier
            // disposes it uncommitted, which rolls back the new block definition, layers and
            // lines.
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForWrite);
                // The GUID suffix gives every run its own block definition, so earlier frames with
                // other options are not altered.
                using var definition = new BlockTableRecord
                {
                    Name = Messages.DrawingFrameBlockPrefix() + Guid.NewGuid().ToString(Messages.GuidFormat()),
                    Units = UnitsValue.Undefined
                };
                blockTable.Add(definition);
                transaction.AddNewlyCreatedDBObject(definition, true);
                // The fold layer is plottable with a 0.35 mm lineweight; the cut layer is created
                // non-plottable with 0.13 mm, so the trim line appears on screen but not on
                // output.
                var foldLayer = EnsureLayer(document.Database, transaction, Messages.DrawingFrameFoldLayer(), true, LineWeight.LineWeight035);
                var cutLayer = EnsureLayer(document.Database, transaction, Messages.DrawingFrameCutLayer(), false, LineWeight.LineWeight013);
                (double cutWidth, double cutHeight) = options.PaperSize();
                (ScaleContext scaleContext, TransactionHolder holder, BlockDefinitionHolder block) = (new() { factor = scale }, new() { tr = transaction }, new() { definition = definition });
                // The outer rectangle is the full cut sheet at the origin. The holders passed by
                // ref carry the placement scale, the transaction and the target definition.
                DrawRectangleBar(0.0, 0.0, cutWidth, cutHeight, cutLayer, ref scaleContext, ref holder, ref block);
                // The inner fold rectangle is the sheet minus the margins. For example, a 210 x
                // 297 sheet with left 20 and other margins 5 gives a 185 x 287 rectangle starting
                // at (20, 5).
                DrawRectangleBar(
                    options.LeftMm,
                    options.BottomMm,
                    cutWidth - options.LeftMm - options.RightMm,
                    cutHeight - options.TopMm - options.BottomMm,
                    foldLayer, ref scaleContext, ref holder, ref block);
                // Each fold stroke becomes a line whose endpoints are multiplied by the scale; a
                // stroke from (0, 100) to (10, 100) with scale 2 becomes (0, 200) to (20, 200).
                foreach (GalbeTor.Core.Detailing.FrameStroke stroke in options.FoldStrokes())
                {
                    var line = new Line(
                        new Point3d(stroke.X1 * scale, stroke.Y1 * scale, 0.0),
                        new Point3d(stroke.X2 * scale, stroke.Y2 * scale, 0.0)) { LayerId = foldLayer };
                    definition.AppendEntity(line);
                    transaction.AddNewlyCreatedDBObject(line, true);
                }

                // The reference starts at the origin and is transformed by the current UCS, so the
                // frame is aligned with the user's coordinate system while dragging.
                using var reference = new BlockReference(Point3d.Origin, definition.ObjectId) { LayerId = foldLayer };
                reference.TransformBy(document.Editor.CurrentUserCoordinateSystem);
                var jig = new BlockMoveJig(reference);
                // A cancelled or failed drag returns inside the using block, leaving the
                // transaction uncommitted.
                if (document.Editor.Drag(jig).Status != PromptStatus.OK)
                {
                    return;
                }

                // The reference is added to the current space only after the user has placed it.
                var currentSpace = (BlockTableRecord)transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite);
                currentSpace.AppendEntity(reference);
                transaction.AddNewlyCreatedDBObject(reference, true);
                transaction.Commit();
            }
            // Saving settings has its own try block, so a save failure is only reported and does
            // not undo the frame that was already committed.
            try
            {
                // Settings are loaded again here rather than reusing the earlier copy, and only
                // the frame options are replaced before saving.
                var savedSettings = GalbeTorSettingsStore.Load();
                savedSettings.DrawingFrame = options;
                GalbeTorSettingsStore.Save(savedSettings);
            }
            catch (Exception settingsEx)
            {
                document.Editor.WriteMessage(Messages.ErrSettingsSave() + settingsEx.Message);
            }
            document.Editor.Regen();
            (double width, double height) paper = options.PaperSize();
            // The unit label uses the same rule as the dialog, so the summary matches what the
            // user saw.
            string unit = model ? (xUnitRate == 1.0 ? Messages.Millimeters() : Messages.Inches()) : DocumentStartup.ResolveLengthUnit(document.Database, settings.LengthUnit);
            // The reported size is the paper size multiplied by the placement scale, in drawing
            // units.
            document.Editor.WriteMessage(
                $"{Messages.DimensioningCreated()}{options.Format}{Messages.LabelPaperSize()}{(paper.width * scale).ToString(Messages.SizeFormat())}{Messages.CrossSymbol()}{(paper.height * scale).ToString(Messages.SizeFormat())}{Messages.UnitSeparator}{unit}{Messages.CutFoldUnits()}");
            document.Editor.WriteMessage(Messages.HowToPickUp());
        }
        catch (Exception ex)
        {
            document.Editor.WriteMessage(Messages.ErrUnexpectedPrefix() + ex.Message);
        }
    }

    /// <summary>
    /// Returns the named layer, creating it if missing. An existing layer only has plottability
    /// switched off when required; it is never switched back on, and its lineweight is left as it
    /// is.
    /// </summary>
    internal static ObjectId EnsureLayer(Database database, Transaction transaction, string name, bool plottable,
        LineWeight lineWeight)
    {
        var layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        // The layer table is opened for read and upgraded only when a new record must be added.
        if (layers.Has(name))
        {
            var existingLayer = (LayerTableRecord)transaction.GetObject(layers[name], OpenMode.ForRead);
            if (!plottable && existingLayer.IsPlottable)
            {
                existingLayer.UpgradeOpen();
                existingLayer.IsPlottable = false;
            }
            return existingLayer.ObjectId;
        }

        // The table may already be open for write from an earlier call in the same transaction, so
        // it is only upgraded when it is not.
        if (!layers.IsWriteEnabled) layers.UpgradeOpen();
        var layer = new LayerTableRecord { Name = name, IsPlottable = plottable, LineWeight = lineWeight };
        layers.Add(layer);
        transaction.AddNewlyCreatedDBObject(layer, true);
        return layer.ObjectId;
    }

    /// <summary>
    /// UsePickSet lets the command read objects selected before it was started through
    /// SelectImplied.
    /// </summary>
    [Autodesk.AutoCAD.Runtime.CommandMethod("GALBETOR_EDIT",
        Autodesk.AutoCAD.Runtime.CommandFlags.UsePickSet | Autodesk.AutoCAD.Runtime.CommandFlags.Redraw)]
    public void Edit()
    {
        // RUNTIME LICENSE CHECK
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }
        EditSelectedEntity();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void EditSelectedEntity()
    {
        // RUNTIME LICENSE CHECK
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }
        Document document = Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }

        try
        {
            ObjectId id = ObjectId.Null;
            // A bar-mark pending selection takes priority; if it was used but holds no id, the
            // command stops.
            bool usedImplied = BarMarkState.TryGetImplied(document, out id);
            if (usedImplied && id.IsNull)
            {
                return;
            }

            if (!usedImplied)
            {
                // A pre-selection must contain exactly one object. It is cleared either way so it
                // does not carry into later commands; with no pre-selection, id stays null and the
                // user is prompted.
                var selection = document.Editor.SelectImplied();
                if (selection.Status == PromptStatus.OK)
                {
                    ObjectId[] ids = selection.Value.GetObjectIds();
                    document.Editor.SetImpliedSelection(Array.Empty<ObjectId>());
                    if (ids.Length != 1)
                    {
                        document.Editor.WriteMessage(Messages.ErrSelectSingle());
                        return;
                    }
                    id = ids[0];
                }
            }

            // PromptForEntity returns the id unchanged when one was already found, and returns
            // null on cancel.
            id = PromptForEntity(id, Messages.SelectEngineeringEntity());
            if (id.IsNull)
            {
                return;
            }

            // Unless the pick is a polyline carrying a bar curve document, it may be attached to
            // another object. An owner id replaces the pick; otherwise a root bar mark is
            // pre-selected and the command ends.
            using (var transactionRead = document.Database.TransactionManager.StartTransaction())
            {
                var entity = (Entity)transactionRead.GetObject(id, OpenMode.ForRead);
                var polyline = entity as Polyline;
                if (polyline is null || !BarCurveStorage.HasDocument(polyline, transactionRead))
                {
                    ObjectId attachedId = StairRebarDrawing.GetOwnerObjectId(entity, transactionRead);
                    if (!attachedId.IsNull)
                    {
                        id = attachedId;
                    }
                    else
                    {
                        ObjectId attachedMark = StairRebarDrawing.ResolveRootId(entity, transactionRead);
                        if (!attachedMark.IsNull)
                        {
                            document.Editor.SetImpliedSelection([attachedMark]);
                            document.Editor.WriteMessage(Messages.OpeningAttachedBarMark());
                            return;
                        }
                    }
                }
            }

            bool isCrossSection;
            // A valid link from BlockPartSynchronizer replaces the id before the cross-section
            // test, so linked parts are edited through their linked object.
            using (var transactionRead = document.Database.TransactionManager.StartTransaction())
            {
                ObjectId linkedId = BlockPartSynchronizer.GetValidLinkId(
                    (Entity)transactionRead.GetObject(id, OpenMode.ForRead), transactionRead);
                if (!linkedId.IsNull)
                {
                    id = linkedId;
                }
                var reference = transactionRead.GetObject(id, OpenMode.ForRead) as BlockReference;
                // A block reference counts as a cross section only when it carries a cross-section
                // record.
                isCrossSection = reference is not null && CrossSectionLinks.Read(reference, transactionRead) is not null;
            }

            // Cross sections go to their own editor and skip classification.
            if (isCrossSection)
            {
                EditCrossSection(id);
                return;
            }

            ElementFeatures type = ElementFeatures.Unsupported;
            ObjectId ownerId = id;
            ObjectId targetId = id;
            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                // Erased or non-entity ids and entities outside the current space are rejected
                // with an exception, which the catch below reports as a message.
                if (!id.IsValid || id.IsErased ||
                    transaction.GetObject(id, OpenMode.ForRead) is not Entity original)
                {
                    throw new ArgumentException(Messages.ErrSelectReadable());
                }

                if (original.OwnerId != document.Database.CurrentSpaceId)
                {
                    throw new ArgumentException(Messages.ErrEntityNotCurrentModelspace());
                }

                (type, ownerId, targetId) = ClassifyEntity(original, transaction);
            }

            // The combined flags are reduced to one family, which selects the switch branch below.
            ElementFeatures family = TypeFlagResolver.ResolveKind(type);
            if (family != ElementFeatures.Unsupported)
            {
                document.Editor.WriteMessage(
                    $"{Messages.EngineeringPrefix()}{family}{Messages.RoutingTo()}{id.Handle}{Messages.RoutingSuffix()}");
            }
            // Most families are edited through ownerId, while distributions and bars use targetId,
            // the polyline holding the bar curve data. Native-grip items are only re-selected for
            // grip editing, and columns and beams only get a message.
            switch (family)
            {
                case ElementFeatures.Spiral:
                    EditSpiralBar(ownerId);
                    break;
                case ElementFeatures.Constructive:
                    EditRebar(ownerId);
                    break;
                case ElementFeatures.NativeGrips:
                    document.Editor.SetImpliedSelection([id]);
                    document.Editor.WriteMessage(Messages.ToEditNativeGrips());
                    break;
                case ElementFeatures.SlabBars:
                    EditExistingSlabRebar(ownerId);
                    break;
                case ElementFeatures.Mesh:
                    EditBlockMeshArea(false, ownerId);
                    break;
                case ElementFeatures.Column:
                case ElementFeatures.Beam:
                    document.Editor.WriteMessage(Messages.ToEditColumnBeamCutout());
                    break;
                case ElementFeatures.SectionCallout:
                    EditCalloutEntity(ownerId);
                    break;
                case ElementFeatures.SectionRow:
                    PlaceBarSection(true, ownerId);
                    break;
                case ElementFeatures.TrapezoidalDistribution:
                    EditTrapezoidalDistribution(targetId);
                    break;
                case ElementFeatures.Distribution:
                    EditStirrupDistribution(targetId);
                    break;
                case ElementFeatures.Bar:
                    EditExistingBar(targetId);
                    break;
                default:
                    document.Editor.WriteMessage(Messages.ErrNoEditableEngineering());
                    break;
            }
        }
        catch (Exception ex)
        {
            // Errors from classification or any editor are shown with the engineering prefix
            // instead of ending the command with an exception.
            document.Editor.WriteMessage(Messages.EngineeringPrefix() + ex.Message);
        }
    }

    // Returns the features of the picked entity, the entity that carries them after
    // following generated detail blocks, and the entity that holds the edited data.
    internal static (ElementFeatures Features, ObjectId Owner, ObjectId Target) ClassifyEntity(Entity entity,
        Transaction transaction)
    {
        // Owner and target both start as the picked entity and only change when a generated detail
        // or owner lookup redirects them.
        ObjectId ownerId = entity.ObjectId;
        ObjectId targetId = ownerId;
        ElementFeatures features = ElementFeatures.Unsupported;
        var visited = new HashSet<ObjectId>();
        // Generated detail blocks are followed back to their source. Revisiting a block, or a
        // ninth distinct block, throws, so at most eight hops are taken.
        while (entity is BlockReference detail && DetailScaleHelper.HasScaleRecord(detail, transaction))
        {
            if (!visited.Add(entity.ObjectId) || visited.Count > 8)
            {
                throw new ArgumentException(Messages.ErrGeneratedOwnerCycle());
            }

            IReadOnlyList<Entity> related = DetailScaleHelper.GetEntities(
                DetailScaleHelper.GetSourceIds(detail, transaction), transaction);
            // Bar mark blocks are ignored when choosing the source. If only one related entity
            // exists and it is a mark, it is still used. For example, a polyline and a mark give
            // the polyline, while two polylines throw as ambiguous.
            Entity[] candidates = related.Where(e => !MarkPlacement.IsBarMarkBlock(e, transaction)).ToArray();
            if (candidates.Length == 0 && related.Count == 1)
            {
                candidates = [related[0]];
            }
            if (candidates.Length != 1)
            {
                throw new ArgumentException(Messages.ErrAmbiguousGeneratedOwner());
            }
            entity = candidates[0];
            ownerId = targetId = entity.ObjectId;
        }

        // Flags accumulate rather than return early, so one entity can carry several features at
        // once.
        if (ExtractedBarRecords.ReadRecord(entity, transaction) is not null ||
            !StairRebarDrawing.ResolveRootId(entity, transaction).IsNull)
        {
            features |= ElementFeatures.NativeGrips;
        }
        if (!ConstructiveRebarDimensioner.ResolveOwnerId(entity, transaction).IsNull)
        {
            features |= ElementFeatures.Constructive;
        }
        if (!SlabRebarStore.GetOrCreateRecordId(entity, transaction).IsNull)
        {
            features |= ElementFeatures.SlabBars;
        }

        // These features are stored only on block references.
        if (entity is BlockReference reference)
        {
            if (SpiralBarBlocks.ReadRecord(reference, transaction) is not null)
            {
                features |= ElementFeatures.Spiral;
            }
            if (MarkPlacement.IsBarMarkBlock(reference, transaction) || OpeningBlocks.HasOpeningMark(reference, transaction))
            {
                features |= ElementFeatures.NativeGrips;
            }
            if (MeshAreaStorage.HasMeshExtension(reference, transaction))
            {
                features |= ElementFeatures.Mesh;
            }
            if (BeamViewStore.ReadView(reference, transaction) is not null)
            {
                features |= ElementFeatures.Beam;
            }
            if (ColumnFormworkDrawer.ReadColumnFormwork(reference, transaction) is not null)
            {
                features |= ElementFeatures.Column;
            }
            if (BarSectionDrawing.ReadBarSectionArray(reference, transaction) is not null)
            {
                features |= ElementFeatures.SectionRow;
            }
        }

        if (!SectionCalloutFactory.GetCalloutId(entity, transaction).IsNull)
        {
            features |= ElementFeatures.SectionCallout;
        }

        // The stirrup distributor owner is tried first, and the bar curve owner only when that
        // finds nothing.
        ObjectId distribution = StirrupDistributor.FindOwnerObject(entity, transaction);
        if (distribution.IsNull)
        {
            distribution = BarDistributionOps.FindBarCurveOwner(entity, transaction);
        }

        if (!distribution.IsNull)
        {
            // A distribution owner must be a live polyline with a readable bar curve document; a
            // missing document is reported as legacy data.
            if (!distribution.IsValid || distribution.IsErased ||
                transaction.GetObject(distribution, OpenMode.ForRead) is not Polyline polyline)
            {
                throw new ArgumentException(Messages.ErrDistributionMustPolyline());
            }

            BarCurveDocument distributionDocument = BarCurveStorage.ReadDocument(polyline, transaction, false)
                ?? throw new ArgumentException(Messages.ErrDistributionLegacyData());
            targetId = distribution;
            // A taper in the distribution selects the trapezoidal flag; otherwise the plain
            // distribution flag is added.
            features |= distributionDocument.BarDistribution?.Taper is not null
                ? ElementFeatures.TrapezoidalDistribution
                : ElementFeatures.Distribution;
        }
        else
        {
            // Without a distribution, bar owners are looked up through a chain of fallbacks; each
            // one is tried only while the previous lookups returned null.
            ObjectId bar = BarSectionDrawing.ResolvePlacementId(entity, transaction);
            if (bar.IsNull && entity is Circle circle)
            {
                bar = SectionBarSynchronizer.FindOwnerId(circle, transaction);
            }
            // A polyline without its own bar curve document is treated as a possible beam outline.
            if (bar.IsNull && entity is Polyline outline && !BarCurveStorage.HasDocument(outline, transaction))
            {
                bar = BeamOutlineHelper.GetOwnerId(outline, transaction);
            }
            if (bar.IsNull && DetailScaleHelper.HasScaleRecord(entity, transaction))
            {
                bar = DetailScaleHelper.FindDetailOwner(entity, transaction);
            }
            if (!bar.IsNull)
            {
                targetId = bar;
            }
        }

        // The Bar flag is added when the final target is a live polyline with a bar curve
        // document, which includes a bar curve picked directly.
        if (!targetId.IsNull && targetId.IsValid && !targetId.IsErased &&
            transaction.GetObject(targetId, OpenMode.ForRead) is Polyline barCurve &&
            BarCurveStorage.HasDocument(barCurve, transaction))
        {
            features |= ElementFeatures.Bar;
        }

        return (features, ownerId, targetId);
    }

    /// <summary>
    /// Returns the given id when it is not null; otherwise prompts, and returns null when there is
    /// no document or the prompt is not completed.
    /// </summary>
    private static ObjectId PromptForEntity(ObjectId pImplied, string pPrompt)
    {
        if (!pImplied.IsNull)
        {
            return pImplied;
        }

        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return ObjectId.Null;
        }
        PromptEntityResult result = document.Editor.GetEntity(pPrompt);
        if (result.Status != PromptStatus.OK)
        {
            return ObjectId.Null;
        }
        return result.ObjectId;
    }
}
