/*
 * Runs a modeless reinforcement audit over objects selected in one drawing and shows the results
 * in a form. Refresh resolves each selection to a host polyline, reads its stored bar data, counts
 * matching curves across layouts and hands the findings to the form. Form events go through
 * Invoke, which checks that this document is active and idle and then locks it. Highlights are
 * transient clones that are cleared before each new highlight, refresh, selection, edit and
 * disposal. Only one session is kept at a time, and activating another document, closing this
 * drawing or closing the form disposes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.BlockOverrules;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Localization;
using GalbeTor.Cad;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.UI.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace App.BeamOutlines;

internal sealed class ReinforcementCheckSession : IDisposable
{
    /// <summary>
    /// Show disposes the previous session before replacing it, and Dispose clears this field only
    /// while it still points at the disposing instance.
    /// </summary>
    private static ReinforcementCheckSession? s_active;

    private readonly Document _document;
    private readonly ReinforcementCheckForm _form = new();
    /// <summary>
    /// Clones drawn as transients; the session owns them and disposes each one when highlights are
    /// cleared.
    /// </summary>
    private readonly List<Entity> _highlights = [];
    /// <summary>
    /// The same empty collection is passed to both AddTransient and EraseTransient.
    /// </summary>
    private readonly IntegerCollection _viewports = new();
    /// <summary>
    /// Maps the handle string of each resolved host to its id, ignoring case; Refresh rebuilds it
    /// and TargetIds uses it to filter finding targets.
    /// </summary>
    private readonly Dictionary<string, ObjectId> _objects = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ids picked before the session opened; each recheck resolves them again, so erased ones drop
    /// out.
    /// </summary>
    private ObjectId[] _selected;
    private bool _disposed;
    /// <summary>
    /// Set while SetFindings repopulates the form, so selection events raised by that repopulation
    /// do not trigger highlights.
    /// </summary>
    private bool _refreshing;

    private ReinforcementCheckSession(Document document, ObjectId[] selected)
    {
        _document = document;
        _selected = selected;
    }

    /// <summary>
    /// Wires the form and document-manager events before the first Refresh; if Refresh or showing
    /// the dialog throws, Dispose unhooks the handlers and disposes the form before the exception
    /// is rethrown.
    /// </summary>
    internal static void Show(Document document, ObjectId[] selected)
    {
        s_active?.Dispose();
        var session = new ReinforcementCheckSession(document, selected);
        s_active = session;
        session._form.FindingSelected += finding =>
            { if (!session._refreshing) session.Invoke(() => session.Highlight(finding)); };
        session._form.ZoomRequested += finding => session.Invoke(() => session.Zoom(finding));
        session._form.EditRequested += finding => session.Invoke(() => session.Edit(finding));
        // Clearing bypasses Invoke, so it still works while another document is active or a
        // command is running.
        session._form.ClearRequested += session.ClearHighlights;
        session._form.RecheckRequested += () => session.Invoke(session.Refresh);
        session._form.SelectionRequested += () => session.Invoke(() =>
        {
            session.ClearHighlights();
            // SELECT is queued, not run, so it starts only after Invoke has released the document
            // lock.
            document.SendStringToExecute("SELECT ", true, false, false);
        });
        session._form.FormClosed += (_, _) => session.Dispose();
        Application.DocumentManager.DocumentActivated += session.OnDocumentActivated;
        Application.DocumentManager.DocumentToBeDestroyed += session.OnDocumentDestroyed;
        try
        {
            session.Refresh();
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(session._form);
        }
        catch
        {
            session.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Errors from the checks or the action are shown in a message box owned by the form rather
    /// than escaping the form's event handler; once disposed, nothing runs.
    /// </summary>
    private void Invoke(Action action)
    {
        if (_disposed) return;
        try
        {
            if (!ReferenceEquals(Application.DocumentManager.MdiActiveDocument, _document))
                throw new InvalidOperationException(@"Activate the architectural drawing before using this action.");
            if (_document.CommandInProgress.Length > 0)
                throw new InvalidOperationException(@"A drawing command is in progress. Finish it, then use the action again.");
            using var _ = _document.LockDocument();
            action();
        }
        catch (Exception ex)
        {
            System.Windows.Forms.MessageBox.Show(_form, ex.Message, @"GalbeTor reinforcement audit");
        }
    }

    /// <summary>
    /// Rebuilds the handle map and findings from scratch. Stale highlights are cleared first
    /// because their targets may no longer be valid.
    /// </summary>
    private void Refresh()
    {
        ClearHighlights();
        _objects.Clear();
        var sources = new List<ReinforcementAuditSource>();
        var failures = new List<ReinforcementAuditFinding>();
        using (var transaction = _document.Database.TransactionManager.StartTransaction())
        {
            // Deduplicates hosts, so two selected objects that resolve to the same host give a
            // single source.
            var resolved = new HashSet<ObjectId>();
            var ignored = 0;
            foreach (var selected in _selected)
            {
                // Invalid or erased ids are skipped silently; only ids that resolve to a null host
                // count as ignored.
                if (!selected.IsValid || selected.IsErased) continue;
                var host = GalbeTorCommands.ResolveHostId(selected, transaction);
                if (host.IsNull)
                {
                    ignored++;
                    continue;
                }

                resolved.Add(host);
            }

            foreach (var host in resolved)
            {
                var handle = host.Handle.ToString();
                _objects[handle] = host;
                BarCurveDocument? document = null;
                string? failure = null;
                // Any read, cast or validation error is stored as the source's failure text
                // instead of aborting the audit, so one bad curve still yields a source.
                try
                {
                    var polyline = (Autodesk.AutoCAD.DatabaseServices.Polyline)transaction.GetObject(host, OpenMode.ForRead);
                    document = BarCurveStorage.ReadDocument(polyline, transaction, false)
                               ?? throw new ArgumentException(@"The selected record has no GalbeTor reinforcement data.");
                    PolylineConverter.ValidatePolyline(polyline, document);
                }
                catch (Exception ex)
                {
                    failure = ex.Message;
                }
                sources.Add(new ReinforcementAuditSource(handle, document, failure));
            }

            // Stirrup ids referenced by section references; when there are none, the layout scan
            // below is skipped.
            var stirrups = sources
                .Where(s => s.Bar?.SectionReference is not null)
                .Select(s => s.Bar!.SectionReference!.StirrupEntityId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Counts, per stirrup id, the qualifying curves found in layouts. For example, two
            // qualifying polylines whose EntityId is "A" give ownedCurves["A"] = 2.
            var ownedCurves = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (stirrups.Count > 0)
            {
                var blockTable = (BlockTable)transaction.GetObject(_document.Database.BlockTableId, OpenMode.ForRead);
                foreach (var blockId in blockTable)
                {
                    var layout = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead);
                    // Scans only layout blocks such as model and paper space, skipping external
                    // references.
                    if (!layout.IsLayout || layout.IsFromExternalReference) continue;
                    foreach (var entityId in layout)
                    {
                        if (entityId.IsErased
                            || transaction.GetObject(entityId, OpenMode.ForRead) is not Autodesk.AutoCAD.DatabaseServices.Polyline polyline)
                            continue;
                        // Only polylines that carry a bar document and have no distribution are
                        // counted.
                        if (!BarCurveStorage.HasDocument(polyline, transaction)
                            || DistributionTools.HasDistribution(polyline, transaction)) continue;
                        try
                        {
                            var document = BarCurveStorage.ReadDocument(polyline, transaction, false);
                            if (document != null
                                && document.ReinforcementRole == Messages.Bc()
                                && stirrups.Contains(document.EntityId))
                                ownedCurves[document.EntityId] = ownedCurves.GetValueOrDefault(document.EntityId) + 1;
                        }
                        catch
                        {
                        }
                    }
                }
            }

            var findings = ReinforcementAudit.Check(sources, ownedCurves).Concat(failures).ToList();
            // When nothing resolved, this finding has no targets, so highlighting or zooming on it
            // does nothing.
            if (resolved.Count == 0)
                findings.Add(new ReinforcementAuditFinding(
                    @"NO_CURVES",
                    @"Audit does not apply",
                    @"The selection contains no GalbeTor-generated reinforcement curve.",
                    @"Select one or more generated reinforcement curves.",
                    []));
            _refreshing = true;
            try { _form.SetFindings(Path.GetFileName(_document.Name), sources.Count, findings, ignored); }
            finally { _refreshing = false; }
        }
    }

    /// <summary>
    /// Keeps only targets present in the current handle map, maps them to ids, drops duplicates and
    /// drops ids that are invalid or erased.
    /// </summary>
    private ObjectId[] TargetIds(ReinforcementAuditFinding finding)
        => finding.Targets.Where(_objects.ContainsKey).Select(Handle)
            .Distinct()
            .Where(id => id.IsValid && !id.IsErased)
            .ToArray();

    /// <summary>
    /// Each target is drawn again as a recoloured, thicker clone. If adding one fails, that clone
    /// is disposed and the error reaches Invoke's message box, while clones already added stay
    /// tracked until the next clear.
    /// </summary>
    private void Highlight(ReinforcementAuditFinding? finding)
    {
        ClearHighlights();
        if (finding == null) return;
        using var transaction = _document.Database.TransactionManager.StartTransaction();
        foreach (var id in TargetIds(finding))
        {
            if (transaction.GetObject(id, OpenMode.ForRead) is not Entity source) continue;
            var clone = (Entity)source.Clone();
            try
            {
                // Findings whose severity is "Error" get colour index 1; every other severity gets
                // 30.
                clone.ColorIndex = finding.Severity == @"Error" ? 1 : 30;
                clone.Visible = true;
                clone.LineWeight = LineWeight.LineWeight050;
                if (!TransientManager.CurrentTransientManager.AddTransient(
                        clone, TransientDrawingMode.DirectShortTerm, 129, _viewports))
                    throw new InvalidOperationException(@"The selected geometry could not be highlighted.");
                _highlights.Add(clone);
            }
            catch
            {
                clone.Dispose();
                throw;
            }
        }
        _document.Editor.UpdateScreen();
    }

    /// <summary>
    /// Zooms only when every target shares one owner block and that owner is the current space;
    /// otherwise it throws, and Invoke reports the message.
    /// </summary>
    private void Zoom(ReinforcementAuditFinding? finding)
    {
        var ids = TargetIds(finding!);
        if (ids.Length == 0) return;
        using Transaction transaction = _document.Database.TransactionManager.StartTransaction();
        Extents3d? world = null;
        var owner = ObjectId.Null;
        foreach (var id in ids)
        {
            var entity = (Entity)transaction.GetObject(id, OpenMode.ForRead);
            if (owner.IsNull) owner = entity.OwnerId;
            else if (owner != entity.OwnerId)
                throw new InvalidOperationException(@"Inspection targets from different layouts were not zoomed.");
            // Grows a single box until it covers the extents of every target.
            var extents = entity.GeometricExtents;
            if (world is null) world = extents;
            else { var current = world.Value; current.AddExtents(extents); world = current; }
        }
        if (owner != _document.Database.CurrentSpaceId)
            throw new InvalidOperationException(@"Audit targets belong to a layout that is not active.");
        if (world is not { } worldExtents) return;
        var view = _document.Editor.GetCurrentView();
        try
        {
            // Builds the view's eye-to-world transform from its direction, target and twist; the
            // inverse maps the box into view coordinates, so X and Y lie in the screen plane.
            var transform = Matrix3d.PlaneToWorld(view.ViewDirection);
            transform = Matrix3d.Displacement(view.Target - Point3d.Origin) * transform;
            transform = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) * transform;
            worldExtents.TransformBy(transform.Inverse());
            // Guards the aspect ratio against a zero view height.
            var ratio = view.Width / Math.Max(view.Height, 0.000000001);
            // A floor of 1 keeps a point-like target from giving a zero-size view. For a 100 by 20
            // box in a 1600 by 900 view (ratio about 1.778), the width is max(100, 35.6) × 1.35 =
            // 135 and the height is 135 / 1.778, about 75.9.
            var width = Math.Max(worldExtents.MaxPoint.X - worldExtents.MinPoint.X, 1);
            var height = Math.Max(worldExtents.MaxPoint.Y - worldExtents.MinPoint.Y, 1);
            view.Width = Math.Max(width, height * ratio) * 1.35;
            view.Height = view.Width / ratio;
            view.CenterPoint = new Point2d(
                (worldExtents.MinPoint.X + worldExtents.MaxPoint.X) / 2,
                (worldExtents.MinPoint.Y + worldExtents.MaxPoint.Y) / 2);
            _document.Editor.SetCurrentView(view);
            // Highlighting runs after the view change, so the transients show in the new view.
            Highlight(finding);
        }
        finally
        {
            (view as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Requires exactly one surviving target, because the implied selection below holds only that
    /// id.
    /// </summary>
    private void Edit(ReinforcementAuditFinding finding)
    {
        var ids = TargetIds(finding);
        if (ids.Length != 1)
            throw new InvalidOperationException(@"Select one target and use F2 to rename a reinforcement area.");
        ClearHighlights();
        // The implied selection hands the target to GALBETOR_EDITBAR. The queued command runs after
        // this action returns and the document lock is released.
        _document.Editor.SetImpliedSelection(ids);
        _document.SendStringToExecute("GALBETOR_EDITBAR ", true, false, false);
    }

    /// <summary>
    /// Erase errors are ignored so that every clone is still disposed. The screen is refreshed only
    /// while the session is live and its document is active.
    /// </summary>
    private void ClearHighlights()
    {
        foreach (var highlight in _highlights)
        {
            try { TransientManager.CurrentTransientManager.EraseTransient(highlight, _viewports); }
            catch { }
            finally { highlight.Dispose(); }
        }
        _highlights.Clear();
        if (!_disposed && ReferenceEquals(Application.DocumentManager.MdiActiveDocument, _document))
            _document.Editor.UpdateScreen();
    }

    /// <summary>
    /// Activating any other document ends the session.
    /// </summary>
    private void OnDocumentActivated(object? sender, DocumentCollectionEventArgs e)
    {
        if (!ReferenceEquals(e.Document, _document))
            Dispose();
    }

    private void OnDocumentDestroyed(object? sender, DocumentCollectionEventArgs e)
    {
        if (ReferenceEquals(e.Document, _document))
            Dispose();
    }

    /// <summary>
    /// The guard makes repeated or re-entrant calls return at once. Setting _disposed first makes
    /// ClearHighlights skip the screen update and makes Invoke ignore late form events.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        ClearHighlights();
        Application.DocumentManager.DocumentActivated -= OnDocumentActivated;
        Application.DocumentManager.DocumentToBeDestroyed -= OnDocumentDestroyed;
        if (!_form.IsDisposed) _form.Dispose();
        if (ReferenceEquals(s_active, this)) s_active = null;
    }

    /// <summary>
    /// Throws for a handle that is not in the map; TargetIds filters targets before calling this.
    /// </summary>
    private ObjectId Handle(string handle) => _objects[handle];
}
