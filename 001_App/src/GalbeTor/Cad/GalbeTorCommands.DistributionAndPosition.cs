/*
 * Implements two AutoCAD editing commands over rebar polylines that carry a stored bar document.
 * DistributeStirrups asks for a start and end point and lists eligible bars in the current space.
 * After the user picks one and accepts a plan in a modal form, with an optional jig drag to choose
 * a side, it stores the plan on the bar, erases the bar's old distribution block references and
 * rebuilds distributions and marks in one transaction. ApplyBarPosition takes one bar from the
 * pick set or a prompt, gathers every bar and mark for a position form, then in a second
 * transaction rewrites the changed bar documents and refreshes every layout. ReadBarCurve is
 * shared by the first command to read a document and reconcile it with edited geometry.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using App.BeamOutlines;
using App.BlockOverrules;
using GalbeTor.Geometry;

namespace GalbeTor.Cad;

public sealed partial class GalbeTorCommands
{
    /// <summary>
    /// Runs the distribution workflow in two phases: a read-only transaction that builds the list
    /// of choices, then, after the dialog, a write transaction that is committed only when every
    /// step succeeds. The stage string is updated before each step so the outer catch can report
    /// and log where a failure happened. The committed flag lets that report tell whether the
    /// drawing had already been changed, for example when Regen fails after the commit.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void DistributeStirrups()
    {
        // Stops silently when LicenseGuard.EnsureLicensed returns false; no prompt is shown.
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }

        // Without an active document there is no editor to prompt with, so the command ends.
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }

        var editor = document.Editor;
        var stage = Localization.Messages.ax();
        var committed = false;
        try
        {
            // Any status other than OK, such as a cancel, ends the command quietly without
            // touching the drawing.
            var startResult = editor.GetPoint(Localization.Messages.aY());
            if (startResult.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
            {
                return;
            }

            stage = Localization.Messages.ay();
            // The start point is set as the base point, so the cursor rubber-bands from it while
            // the end point is picked.
            var endResult = editor.GetPoint(
                new Autodesk.AutoCAD.EditorInput.PromptPointOptions(Localization.Messages.aZ())
                {
                    UseBasePoint = true,
                    BasePoint = startResult.Value,
                });
            if (endResult.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
            {
                return;
            }

            stage = Localization.Messages.az();
            var settings = GalbeTor.UI.Settings.GalbeTorSettingsStore.Load();
            var unitFactor = DocumentStartup.GetUnitFactor(document.Database, settings.LengthUnit);
            // Both picked points must lie on the XY plane. Their Z is scaled by the unit factor
            // and must stay within 0.01: with a factor of 1000, a Z of 0.00002 scales to 0.02, so
            // the command fails through the outer catch.
            if (Math.Abs(startResult.Value.Z * unitFactor) > 0.01 ||
                Math.Abs(endResult.Value.Z * unitFactor) > 0.01)
            {
                throw new ArgumentException(Localization.Messages.BA());
            }

            // The points are scaled once here, and these same values feed the form and every later
            // plan computation.
            var startMm = new Point2(
                startResult.Value.X * unitFactor,
                startResult.Value.Y * unitFactor);
            var endMm = new Point2(
                endResult.Value.X * unitFactor,
                endResult.Value.Y * unitFactor);
            // The stations are computed from the two points and the result is discarded. An
            // exception from this call reaches the outer catch while stage still holds the value
            // of az(), before any form is shown.
            _ = new GalbeTor.Core.Detailing.StirrupDistribution
            {
                StartMm = startMm,
                EndMm = endMm,
            }.StationsMm();

            stage = Localization.Messages.Ba();
            var choices = new List<GalbeTor.UI.Forms.BarDistributionChoice>();
            var choiceIds = new Dictionary<string, Autodesk.AutoCAD.DatabaseServices.ObjectId>(StringComparer.OrdinalIgnoreCase);
            // This transaction is only read from and never committed; it is disposed at the end of
            // the block.
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var space = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)transaction.GetObject(
                    document.Database.CurrentSpaceId,
                    Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in space)
                {
                    if (id.IsErased)
                    {
                        continue;
                    }

                    // Each entity is handled in its own try. An unreadable bar whose exception is
                    // one of the listed types is reported and logged with its handle and skipped,
                    // and the scan continues. Exceptions of other types escape to the outer catch
                    // and end the command.
                    try
                    {
                        stage = $"{Localization.Messages.BB()}{id.Handle}{Localization.Messages.Bb()}";
                        // Only polylines with a stored bar document qualify. Polylines for which
                        // DistributionTools.HasDistribution is true are left out.
                        if (transaction.GetObject(
                                id,
                                Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is not Autodesk.AutoCAD.DatabaseServices.Polyline polyline ||
                            !BarCurveStorage.HasDocument(polyline, transaction))
                        {
                            continue;
                        }

                        if (DistributionTools.HasDistribution(polyline, transaction))
                        {
                            continue;
                        }

                        stage = $"{Localization.Messages.BB()}{id.Handle}{Localization.Messages.BC()}";
                        // A null result means no readable document, so the polyline is skipped.
                        var barDocument = ReadBarCurve(polyline, transaction);
                        if (barDocument is null)
                        {
                            continue;
                        }

                        // A bar stays in the list when its role equals S(), or when its role
                        // equals Bc(), it has a stirrup shape and that shape differs from BD().
                        // Any other role, and any Bc() bar with no shape or with shape BD(), is
                        // skipped.
                        var isStirrupRole = barDocument.ReinforcementRole == Localization.Messages.Bc();
                        if (barDocument.ReinforcementRole != Localization.Messages.S() &&
                            !(isStirrupRole &&
                              barDocument.StirrupShape is { } stirrupShape &&
                              stirrupShape.Shape != Localization.Messages.BD()))
                        {
                            continue;
                        }

                        // The handle string is the key that ties the form's selection back to the
                        // ObjectId through choiceIds, compared case-insensitively.
                        var handle = polyline.Handle.ToString();
                        stage = $"{Localization.Messages.BB()}{id.Handle}{Localization.Messages.Bd()}";
                        // Stirrup-role bars pass their Distribution and other bars their
                        // BarDistribution. Height falls back to 300 when there is no stirrup
                        // shape, and cover falls back to 0 when unset. The schedule row is built
                        // from a copy with BarDistribution cleared, and Single throws
                        // InvalidOperationException unless exactly one row comes back, which the
                        // catch below reports.
                        choices.Add(new GalbeTor.UI.Forms.BarDistributionChoice(
                            handle,
                            barDocument.Mark,
                            barDocument.DiameterMm,
                            barDocument.Segments,
                            isStirrupRole ? barDocument.Distribution : barDocument.BarDistribution,
                            isStirrupRole,
                            barDocument.StirrupShape?.HeightMm ?? 300d,
                            barDocument.NominalCoverMm.GetValueOrDefault(),
                            GalbeTor.Core.Detailing.BarBendingSchedule.Build(
                                new[] { barDocument with { BarDistribution = null } }).Single(),
                            barDocument.DrawingUnitMm));
                        choiceIds[handle] = id;
                    }
                    catch (System.Exception exception) when (
                        exception is ArgumentException or
                        InvalidOperationException or
                        FormatException or
                        NotSupportedException or
                        Autodesk.AutoCAD.Runtime.Exception)
                    {
                        editor.WriteMessage(Localization.Messages.BE() + stage + Localization.Messages.Be() + exception.Message);
                        ErrorLogger.Log(Localization.Messages.BF() + stage, exception);
                    }
                }
            }

            // With nothing eligible the user gets a message and no dialog is opened.
            if (choices.Count == 0)
            {
                editor.WriteMessage(Localization.Messages.Bf());
                return;
            }

            stage = Localization.Messages.BG();
            using var form = new GalbeTor.UI.Forms.StirrupDistributionForm(
                choices,
                startMm,
                endMm,
                settings.LengthUnit);
            stage = Localization.Messages.Bg();
            // Any dialog result other than OK leaves the drawing unchanged.
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form) !=
                System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            var selectedId = form.SelectedBarId;
            // The form must report a selected id that is present in choiceIds, together with an
            // accepted plan; otherwise the command fails instead of guessing.
            if (selectedId is null ||
                !choiceIds.TryGetValue(selectedId, out var barId) ||
                form.AcceptedPlan is not { } plan)
            {
                throw new InvalidOperationException(Localization.Messages.BH());
            }

            var choice = choices.First(c => c.Id == selectedId);
            var isStirrup = choice.IsStirrup;
            // The bar's stored drawing unit must equal the current unit factor exactly, because
            // the plan was built from points scaled by this factor. A bar drawn with a different
            // unit is refused.
            if (choice.DrawingUnitMm != unitFactor)
            {
                throw new ArgumentException(Localization.Messages.Bh());
            }

            // The jig is used only for stirrups whose plan reference side equals BI() and that
            // have neither a top nor a bottom extent set, so the side still has to be chosen with
            // the cursor.
            if (isStirrup &&
                plan.ReferenceSide == Localization.Messages.BI() &&
                plan.TopExtentMm is null &&
                plan.BottomExtentMm is null)
            {
                stage = Localization.Messages.Bi();
                using var jig = new StirrupPlacementJig(
                    plan,
                    choice.HeightMm,
                    choice.CoverMm,
                    entity => ApplyBarStyle(entity, settings, false, Localization.Messages.Bc()),
                    unitFactor);
                // Drag repeats until the jig reports a side. A drag that is not OK ends the
                // command with nothing written, and an OK drag without a side shows a message and
                // asks again.
                while (true)
                {
                    if (editor.Drag(jig).Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
                    {
                        return;
                    }

                    if (jig.HasSide)
                    {
                        break;
                    }

                    editor.WriteMessage(Localization.Messages.BJ());
                }

                // The jig's plan replaces the accepted one, so the side chosen in the drag is what
                // gets stored.
                plan = jig.Plan;
            }

            // Stations are computed once, before writing. Their count becomes the stored quantity
            // and the figure shown in the final message.
            var stations = plan.StationsMm();
            stage = Localization.Messages.Bj();
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                // The bar is reopened for write in a new transaction and its document is read
                // again, because the drawing may have changed while the dialog was open.
                var polyline = (Autodesk.AutoCAD.DatabaseServices.Polyline)transaction.GetObject(
                    barId,
                    Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                var barDocument = ReadBarCurve(polyline, transaction)
                    ?? throw new InvalidOperationException(Localization.Messages.BK());
                // If the bar's role no longer matches the one the dialog was shown for, nothing is
                // written.
                if ((barDocument.ReinforcementRole == Localization.Messages.Bc()) != isStirrup)
                {
                    throw new InvalidOperationException(Localization.Messages.Bk());
                }

                // When the bar already holds a plan of the matching kind,
                // DistributionTools.CreateDistributionPolyline returns a polyline that receives
                // the new plan, and its document is read again from it. barId is moved to that
                // polyline, so the loop below skips it and erases the references it owns.
                if ((isStirrup ? barDocument.Distribution : barDocument.BarDistribution) is not null)
                {
                    polyline = DistributionTools.CreateDistributionPolyline(
                        polyline,
                        barDocument,
                        plan,
                        transaction);
                    barId = polyline.ObjectId;
                    barDocument = BarCurveStorage.ReadDocument(polyline, transaction, true);
                }

                // Only the plan of the matching kind and Quantity change. Validate runs before
                // saving, so an invalid combination throws and the transaction is disposed
                // uncommitted.
                var updatedDocument = isStirrup
                    ? barDocument with { Distribution = plan, Quantity = stations.Count }
                    : barDocument with { BarDistribution = plan, Quantity = stations.Count };
                updatedDocument.Validate();
                stage = Localization.Messages.BL();
                BarCurveStorage.SaveDocument(polyline, transaction, updatedDocument, true, true);

                var currentSpace = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)transaction.GetObject(
                    document.Database.CurrentSpaceId,
                    Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                stage = Localization.Messages.Bl();
                // Block references that either owner lookup assigns to this bar are erased before
                // redistribution, so the rebuild below starts with none for this bar. Each
                // reference is opened for read and upgraded to write only when it matches.
                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in currentSpace)
                {
                    if (id.IsErased || id == barId)
                    {
                        continue;
                    }

                    if (transaction.GetObject(
                            id,
                            Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.BlockReference reference &&
                        (BarDistributionOps.FindBarCurveOwner(reference, transaction) == barId ||
                         StirrupDistributor.FindOwnerObject(reference, transaction) == barId))
                    {
                        reference.UpgradeOpen();
                        reference.Erase();
                    }
                }

                stage = isStirrup ? Localization.Messages.Bm() : Localization.Messages.BM();
                // Stirrups are rebuilt by StirrupDistributor and other bars by BarDistributionOps,
                // both over the whole current space. Marks are refreshed afterwards so they
                // reflect the new references.
                if (isStirrup)
                {
                    StirrupDistributor.DistributeStirrups(currentSpace, transaction);
                }
                else
                {
                    BarDistributionOps.UpdateBarDistributions(currentSpace, transaction, null);
                }

                stage = Localization.Messages.BN();
                MarkPlacement.RefreshMarks(currentSpace, transaction, null);
                stage = Localization.Messages.Bn();
                // committed is set only after Commit returns. An exception before that point
                // leaves the transaction to be disposed without a commit, so the drawing stays
                // untouched.
                transaction.Commit();
                committed = true;
            }

            stage = Localization.Messages.BO();
            // Regen runs after the commit so the display shows the rebuilt references.
            editor.Regen();
            editor.WriteMessage(
                $"{Localization.Messages.Bo()}{stations.Count}{Localization.Messages.aq()}{(isStirrup ? Localization.Messages.BP() : Localization.Messages.aF())}{Localization.Messages.Bp()}");
        }
        catch (System.Exception exception)
        {
            // Every exception lands here. It is logged with the stage and shown to the user with
            // whether the commit had happened; when a stack-trace line contains jQ(), that trimmed
            // line is printed as well.
            ErrorLogger.Log(Localization.Messages.BQ() + stage, exception);
            editor.WriteMessage(
                $"{Localization.Messages.Bq()}{(committed ? Localization.Messages.Br() : Localization.Messages.BR())}{Localization.Messages.BS()}{stage}{Localization.Messages.Bs()}{exception.Message}");
            var location = exception.StackTrace?
                .Split('\n')
                .FirstOrDefault(line => line.Contains(Localization.Messages.jQ(), StringComparison.Ordinal));
            if (location != null)
            {
                editor.WriteMessage(Localization.Messages.ak() + location.Trim());
            }
        }
    }

    /// <summary>
    /// Returns the stored document for a bar polyline, or null when none is stored. If
    /// ValidatePolyline rejects the polyline with InvalidOperationException,
    /// BarCurveNativeEditReconciler rebuilds the document from the polyline's current vertices,
    /// read with the document's own drawing unit. Other exceptions from validation pass to the
    /// caller, and the returned document is not saved here.
    /// </summary>
    private static GalbeTor.Core.Persistence.BarCurveDocument? ReadBarCurve(
        Autodesk.AutoCAD.DatabaseServices.Polyline polyline,
        Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
    {
        var barDocument = BarCurveStorage.ReadDocument(polyline, transaction, false);
        if (barDocument is null)
        {
            return null;
        }

        try
        {
            PolylineConverter.ValidatePolyline(polyline, barDocument);
        }
        catch (InvalidOperationException)
        {
            barDocument = GalbeTor.Core.Detailing.BarCurveNativeEditReconciler.ReconcileGeometry(
                barDocument,
                PolylineConverter.ReadVertices(polyline, barDocument.DrawingUnitMm));
        }

        return barDocument;
    }

    /// <summary>
    /// Command entry point that accepts a preselected object. The licence is checked here and
    /// checked again in ApplyBarPosition.
    /// </summary>
    [CommandMethod("GALBETOR_BARPOSITION", CommandFlags.UsePickSet)]
    public void ChangeBarPosition()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }

        ApplyBarPosition();
    }

    /// <summary>
    /// Changes a bar's position mark using two transactions. The first reads the target and every
    /// bar to fill the form and is never committed. The second, opened after the form closes,
    /// collects the bars again, applies BarPositionChange.Manage, saves only the documents it
    /// replaced, refreshes every layout and commits. Every exception is caught at the end and shown
    /// as a message; none is logged here.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void ApplyBarPosition()
    {
        if (!LicenseGuard.EnsureLicensed())
        {
            return;
        }

        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }

        try
        {
            // The pick set is read once and then cleared, so it does not carry over to later
            // commands. More than one preselected object is refused. With none, PromptForEntity is
            // given ObjectId.Null, and a null result ends the command.
            var selectionResult = document.Editor.SelectImplied();
            var selected = selectionResult.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK
                ? selectionResult.Value.GetObjectIds()
                : [];
            document.Editor.SetImpliedSelection(
                Array.Empty<Autodesk.AutoCAD.DatabaseServices.ObjectId>());

            if (selected.Length > 1)
            {
                throw new ArgumentException("GalbeTor_BARPOSITION requires exactly one selected GalbeTor bar.");
            }

            var targetId = PromptForEntity(
                selected.Length == 1
                    ? selected[0]
                    : Autodesk.AutoCAD.DatabaseServices.ObjectId.Null,
                "select one GalbeTor rebar curve");
            if (targetId.IsNull)
            {
                return;
            }

            var currentPosition = "";
            var occupiedPositions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            IReadOnlyList<GalbeTor.Core.Persistence.BarCurveDocument> tributaryDocuments = [];
            HashSet<string> tributaryEntityIds = [];
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                // The selected object is resolved through ResolveHostId. The result must be a live
                // polyline with a stored bar document, otherwise the command fails.
                var sourceId = ResolveHostId(
                    targetId,
                    transaction);
                if (sourceId.IsNull || sourceId.IsErased ||
                    transaction.GetObject(
                        sourceId,
                        Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is not Autodesk.AutoCAD.DatabaseServices.Polyline targetCurve)
                {
                    throw new ArgumentException("GalbeTor_BARPOSITION requires exactly one selected GalbeTor bar.");
                }

                var targetDocument = BarCurveStorage.ReadDocument(
                    targetCurve,
                    transaction,
                    false)
                    ?? throw new ArgumentException("Selected entity is not a GalbeTor rebar curve.");
                currentPosition = targetDocument.Mark;
                // All bar polylines are collected. Their documents go to the form, and the entity
                // ids of the bars whose host resolves to the same id as the target form the
                // tributary set.
                var collection = CollectBarPolylines(
                    document.Database,
                    transaction);
                tributaryDocuments = collection.Select(item => item.Item2).ToArray();
                tributaryEntityIds = collection
                    .Where(item => ResolveHostId(
                        item.Item1.ObjectId,
                        transaction) == sourceId)
                    .Select(item => item.Item2.EntityId)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // At least one collected bar must carry the target's mark, compared
                // case-insensitively, or the command stops with an error.
                if (!collection.Any(item => string.Equals(
                    item.Item2.Mark,
                    currentPosition,
                    StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ArgumentException("GalbeTor bars in the same tributary zone must have different positions.");
                }
                occupiedPositions.UnionWith(CollectBarMarks(
                    document.Database,
                    transaction,
                    null));
            }

            using var form = new GalbeTor.UI.Forms.BarPositionForm(
                currentPosition,
                tributaryDocuments,
                occupiedPositions,
                tributaryEntityIds);
            // A cancel, or a position unchanged under ordinal comparison, ends the command without
            // opening a write transaction.
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form) !=
                System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            if (string.Equals(
                currentPosition,
                form.NewPosition,
                StringComparison.Ordinal))
            {
                return;
            }

            // A fresh transaction collects the bars again, so the indexes used below refer to this
            // collection and not to the earlier one.
            using var transaction2 = document.Database.TransactionManager.StartTransaction();
            var selectedDocuments = CollectBarPolylines(
                document.Database,
                transaction2);
            // The uniqueness check runs only when the new position differs ignoring case. For
            // example, changing A to a passes the ordinal check above but skips this one, while
            // changing A to B fails if any collected mark equals B.
            if (!string.Equals(currentPosition, form.NewPosition, StringComparison.OrdinalIgnoreCase))
            {
                var occupiedPositions2 = CollectBarMarks(document.Database, transaction2, null);
                if (occupiedPositions2.Contains(form.NewPosition))
                {
                    throw new ArgumentException("GalbeTor positions inside a rebar group must be unique.");
                }
            }

            // The list Manage returns is indexed like selectedDocuments. An entry that is the same
            // instance as its input is treated as unchanged, so only replaced entries are written.
            var changed = GalbeTor.Core.Detailing.BarPositionChange.Manage(
                selectedDocuments.Select(item => item.Item2).ToArray(),
                currentPosition,
                form.NewPosition,
                form.Action,
                form.SourceIds);
            var settings = GalbeTor.UI.Settings.GalbeTorSettingsStore.Load();
            var updated = 0;
            for (var index = 0; index < selectedDocuments.Count; index++)
            {
                if (!ReferenceEquals(changed[index], selectedDocuments[index].Item2))
                {
                    var editable = selectedDocuments[index].Item1;
                    // A changed bar on a locked layer aborts the whole command. Because the
                    // transaction is not committed, no earlier bar in the loop is changed either.
                    if (transaction2.GetObject(
                        ((Autodesk.AutoCAD.DatabaseServices.Entity)editable).LayerId,
                        Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                        is Autodesk.AutoCAD.DatabaseServices.LayerTableRecord { IsLocked: true })
                    {
                        throw new ArgumentException("Target rebar layer is locked.");
                    }

                    editable.UpgradeOpen();
                    // Only the MoveSelected action reworks the polyline. It is validated against
                    // its current document, the new document is applied to it, and the layer style
                    // and constant width for the new role follow. A non-null id from
                    // SlabRebarStore.GetOrCreateRecordId stops the command before anything is
                    // applied.
                    if (form.Action == "MoveSelected")
                    {
                        PolylineConverter.ValidatePolyline(
                            editable,
                            selectedDocuments[index].Item2);
                        var duplicateId = SlabRebarStore.GetOrCreateRecordId(
                            editable,
                            transaction2);
                        if (!duplicateId.IsNull)
                        {
                            throw new ArgumentException(Localization.Messages.BX());
                        }
                        PolylineConverter.ApplyToPolyline(editable, changed[index]);
                        ApplyBarStyle(
                            editable,
                            settings,
                            false,
                            changed[index].ReinforcementRole);
                        editable.ConstantWidth = settings.DisplayWidth(
                            GalbeTor.UI.Settings.GalbeTorSettings.CategoryForRole(
                                changed[index].ReinforcementRole),
                            changed[index].DrawingUnitMm);
                    }
                    // The document is saved for every changed bar; the fourth argument is true
                    // only for MoveSelected.
                    BarCurveStorage.SaveDocument(
                        editable,
                        transaction2,
                        changed[index],
                        form.Action == "MoveSelected",
                        true);
                    updated++;
                }
            }

            // In every layout block that does not come from an external reference, distributions,
            // stirrups, bar distributions and section bars are rebuilt in that order, so each
            // dependent view picks up the new marks. Section blocks and mark placement across all
            // layouts follow before the single commit.
            var blockTable = (Autodesk.AutoCAD.DatabaseServices.BlockTable)transaction2.GetObject(
                document.Database.BlockTableId,
                Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId layoutId in blockTable)
            {
                var layout = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)transaction2.GetObject(
                    layoutId,
                    Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                if (layout.IsLayout && !layout.IsFromExternalReference)
                {
                    DistributionTools.RefreshDistributions(
                        layout,
                        transaction2,
                        false);
                    StirrupDistributor.DistributeStirrups(
                        layout,
                        transaction2);
                    BarDistributionOps.UpdateBarDistributions(
                        layout,
                        transaction2,
                        null);
                    SectionBarSynchronizer.SyncSectionBars(
                        layout,
                        transaction2);
                }
            }
            BarSectionDrawing.RefreshSectionBlocks(
                document.Database,
                transaction2);
            MarkPlacement.RefreshAllLayouts(
                document.Database,
                transaction2,
                null);
            transaction2.Commit();
            document.Editor.Regen();
            document.Editor.WriteMessage(
                $"GalbeTor_BARPOSITION {form.Action}: {currentPosition} -> {form.NewPosition}; updated {updated} selected bar(s).");
        }
        catch (System.Exception exception)
        {
            // Failures are only reported on the command line. Because transaction2 is disposed
            // without Commit when anything throws before it, such a failure leaves the drawing
            // unchanged.
            document.Editor.WriteMessage("GalbeTor_BARPOSITION failed: " + exception.Message);
        }
    }
}
