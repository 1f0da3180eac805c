/*
 * Defers per-drawing setup until AutoCAD is idle. Document events queue documents into Pending,
 * and the Idle handler prepares the active one once the startup gate accepts its quiescent state.
 * Preparation locks the document, starts dimension-style tracking, seeds the length-unit setting
 * on first run and calls PrepareDocument. The document then moves to Prepared so later activations
 * skip it. Attach and Detach go in pairs, and Detach clears all three pieces of shared state.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using App.BlockOverrules;
using GalbeTor.Core.Detailing;
using System;
using System.Collections.Generic;

namespace App.BeamOutlines;
internal static partial class DocumentStartup
{
    private static readonly HashSet<Document> Pending = new();
    private static readonly HashSet<Document> Prepared = new();
    private static readonly QuiescentStartupGate<Document> Ready = new();
    /// <summary>
    /// Keeps the handlers from being subscribed twice, which would make each handler run twice per
    /// event.
    /// </summary>
    private static bool _attached;

    internal static void Attach()
    {
        if (_attached) return;
        _attached = true;
        Application.DocumentManager.DocumentCreated += OnDocumentOpened;
        Application.DocumentManager.DocumentActivated += OnDocumentOpened;
        Application.DocumentManager.DocumentToBeDestroyed += OnDocumentToBeDestroyed;
        Application.Idle += OnIdle;
        // Documents that are already open raise no DocumentCreated event, so they are queued here
        // directly.
        foreach (Document d in Application.DocumentManager)
            Pending.Add(d);
    }

    internal static void Detach()
    {
        if (!_attached) return;
        Application.DocumentManager.DocumentCreated -= OnDocumentOpened;
        Application.DocumentManager.DocumentActivated -= OnDocumentOpened;
        Application.DocumentManager.DocumentToBeDestroyed -= OnDocumentToBeDestroyed;
        Application.Idle -= OnIdle;
        DimStyleManager.UntrackAll();
        Pending.Clear();
        Prepared.Clear();
        Ready.Reset();
        _attached = false;
    }
    private static void OnDocumentOpened(object? sender, DocumentCollectionEventArgs t)
    {
        // Activation fires again and again, so a document that is already prepared is not queued a
        // second time.
        if (!Prepared.Contains(t.Document)) Pending.Add(t.Document);
    }

    private static void OnDocumentToBeDestroyed(object? sender, DocumentCollectionEventArgs t)
    {
        // Drops per-document state before the document closes, so the static sets hold no closed
        // documents.
        Ready.Forget(t.Document);
        DimStyleManager.Core(t.Document);
        Pending.Remove(t.Document);
        Prepared.Remove(t.Document);
    }

    private static void OnIdle(object? sender, EventArgs t)
    {
        Document? active = Application.DocumentManager.MdiActiveDocument;
        if (active is null || !Pending.Contains(active))
        {
            // Resetting whenever the active document needs nothing restarts the gate's observation
            // each time focus leaves a pending document.
            Ready.Reset();
            return;
        }
        // Setup waits until the gate accepts the editor's quiescent state for this document, and
        // later idle events retry until it does.
        if (!Ready.Observe(active, active.Editor.IsQuiescent)) return;
        Pending.Remove(active);
        try
        {
            ErrorLogger.Log(Localization.Messages.KD(), null);
            using DocumentLock _ = active.LockDocument();
            DimStyleManager.Track(active);
            var s = GalbeTor.UI.Settings.GalbeTorSettingsStore.Load();
            // Version 0 marks settings that have never been migrated. The unit is set once and the
            // version becomes 1, so later loads keep the user's choice.
            if (s.DrawingWorkspaceVersion == 0)
            {
                s.LengthUnit = Localization.Messages.aH();
                s.DrawingWorkspaceVersion = 1;
                GalbeTor.UI.Settings.GalbeTorSettingsStore.Save(s);
            }
            PrepareDocument(active, s, createIfMissing: true);
            ErrorLogger.Log(Localization.Messages.Kd(), null);
        }
        catch (Exception ex)
        {
            ErrorLogger.Log(Localization.Messages.KE(), ex);
            active.Editor.WriteMessage(Localization.Messages.Ke() + ex.Message);
        }
        finally
        {
            // Marks the document prepared even when setup threw, so a failing drawing is not
            // retried on every idle tick.
            Pending.Remove(active);
            Prepared.Add(active);
        }
    }

    private static bool IsDrawingEmpty(Database database, Transaction tr)
    {
        // Walks only layout blocks and skips xref layouts. The drawing counts as empty when no
        // non-erased entity other than a viewport is found.
        foreach (ObjectId id in (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForRead))
        {
            var record = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
            if (!record.IsLayout || record.IsFromExternalReference) continue;
            foreach (ObjectId entityId in record)
            {
                if (entityId.IsErased) continue;
                if (tr.GetObject(entityId, OpenMode.ForRead) is Entity entity && entity is not Viewport) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Maps the drawing's INSUNITS to one of three unit strings, and any other units value returns
    /// fallback. For example, Feet yields aG() whatever fallback is.
    /// </summary>
    internal static string ResolveLengthUnit(Database database, string fallback) => database.Insunits switch
    {
        UnitsValue.Inches => Localization.Messages.aH(),
        UnitsValue.Feet => Localization.Messages.aG(),
        UnitsValue.Centimeters => Localization.Messages.ag(),
        _ => fallback
    };

    internal static double GetUnitFactor(Database database, string unit) => GalbeTor.Core.Detailing.DrawingUnits.Factor(ResolveLengthUnit(database, unit));

    /// <summary>
    /// Reverses ResolveLengthUnit for the three known strings, and any other string throws
    /// ArgumentException.
    /// </summary>
    private static UnitsValue ToUnitsValue(string unit) => unit == Localization.Messages.aH() ? UnitsValue.Inches : unit == Localization.Messages.aG() ? UnitsValue.Feet : unit == Localization.Messages.ag()
        ? UnitsValue.Centimeters
        : throw new ArgumentException(Localization.Messages.Kj());
}
