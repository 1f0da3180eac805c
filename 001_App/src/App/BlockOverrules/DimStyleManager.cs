/*
 * Creates or updates three annotative dimension styles, for model space, paper layouts plotted in
 * millimetres and paper layouts plotted in inches, each time from the current settings. Documents
 * opt in through Track. ApplyOnCommand then re-runs ApplyDimStyles after one of the listed
 * commands, inside a document lock and its own transaction. ApplyDimStyles can also move existing
 * dimensions that use one of three listed style names onto the style for their layout. It always
 * makes the style for the current space the database's current dimension style.
 */
using App.BeamOutlines;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using GalbeTor.Core.Detailing;
using GalbeTor.UI.Settings;
using System.Collections.Generic;
using System;

namespace App.BlockOverrules;

// Keeps the dimension styles for model space, metric paper and inch paper in line with the annotation settings and re-applies them after the tracked dimension commands.
internal static class DimStyleManager
{
    /// <summary>
    /// Documents opted in through Track; ApplyOnCommand ignores all others.
    /// </summary>
    private static readonly HashSet<Document> Tracked = new();
    /// <summary>
    /// Command names are matched case-insensitively, after CommandGroupState.NormalizeName has been
    /// applied to the incoming name.
    /// </summary>
    private static readonly HashSet<string> Commands = new(StringComparer.OrdinalIgnoreCase)
    {
        Localization.Messages.gL(), Localization.Messages.gl(), Localization.Messages.gM(), Localization.Messages.gm(), Localization.Messages.gN(), Localization.Messages.gn(),
        Localization.Messages.gO(), Localization.Messages.go(), Localization.Messages.gP(), Localization.Messages.gp(), Localization.Messages.gQ(), Localization.Messages.gq()
    };

    internal static void Track(Document document) => Tracked.Add(document);
    internal static void Core(Document document) => Tracked.Remove(document);
    /// <summary>
    /// Iterates over a copy because Core removes from the set being walked.
    /// </summary>
    internal static void UntrackAll() { foreach (var document in Tracked.ToArray()) { Core(document); } }

    // Re-styles dimensions only after one of the tracked commands ended.
    internal static void ApplyOnCommand(Document document, string commandName)
    {
        // Both tests must pass: the document is tracked and the normalised command name is in the
        // list.
        if (!Tracked.Contains(document) || !Commands.Contains(CommandGroupState.NormalizeName(commandName)))
        {
            return;
        }

        // A failure is only written to the command line and not rethrown; the transaction is then
        // disposed without Commit, so its changes are rolled back.
        try
        {
            using (document.LockDocument())
            {
                using var transaction = document.Database.TransactionManager.StartTransaction();
                // Settings are loaded again on each call, so edits made since the last command
                // take effect.
                ApplyDimStyles(document.Database, transaction, GalbeTorSettingsStore.Load());
                transaction.Commit();
            }
        }
        catch (System.Exception ex)
        {
            document.Editor.WriteMessage(Localization.Messages.Ds() + ex.Message);
        }
    }

    /// <summary>
    /// Builds the style name from the space and the paper factor. A factor of 1 picks one suffix
    /// and any other factor another, but in model space both are replaced by a third suffix, so
    /// paperFactor affects only paper styles. The unit factor is paperFactor on paper and the
    /// drawing's length-unit factor in model space.
    /// </summary>
    internal static ObjectId EnsureDimStyle(Database db, Transaction tr, GalbeTorSettings settings, bool paperSpace = false, double paperFactor = 1)
    {
        var dimensions = settings.Dimensions;
        var unitFactor = paperSpace ? paperFactor : DocumentStartup.GetUnitFactor(db, settings.LengthUnit);
        var suffix = paperFactor == 1 ? Localization.Messages.gI() : Localization.Messages.gh();
        suffix = paperSpace ? suffix : Localization.Messages.gH();
        var name = Localization.Messages.gi() + suffix;

        var table = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead)!;
        DimStyleTableRecord style;
        if (table.Has(name))
        {
            // An existing style is opened for write and every property below is set again, so
            // changed settings reach styles created earlier.
            style = (DimStyleTableRecord)tr.GetObject(table[name], OpenMode.ForWrite)!;
        }
        else
        {
            var created = new DimStyleTableRecord { Name = name };
            style = created;
            // The table is upgraded only when a record has to be added.
            if (!table.IsWriteEnabled) table.UpgradeOpen();
            table.Add(style);
            tr.AddNewlyCreatedDBObject(style, true);
        }

        style.Annotative = AnnotativeStates.True;
        // Dimscale is the only value that depends on the space and unit factor; the sizes below
        // are taken as paper millimetres from the settings.
        style.Dimscale = dimensions.OverallScale(settings.DrawingPresentation, unitFactor, paperSpace);
        style.Dimtxt = dimensions.TextHeightPaperMm;
        style.Dimasz = dimensions.ArrowSizePaperMm;
        style.Dimgap = dimensions.TextGapPaperMm;
        style.Dimexo = dimensions.ExtensionOffsetPaperMm;
        style.Dimexe = dimensions.ExtensionOvershootPaperMm;
        // The text style is found or created from the font settings, so equal fonts share one
        // style.
        style.Dimtxsty = TextStyleHelper.GetOrCreateTextStyle(db, tr, dimensions.Font);
        style.Dimclrt = LayoutUnits.ToColor(dimensions.TextColor);
        style.Dimclrd = style.Dimclre = LayoutUnits.ToColor(dimensions.LineColor);
        style.Dimlfac = 1;
        style.Dimlunit = 2;
        style.Dimdec = dimensions.DecimalPlaces;
        style.Dimzin = 8;
        style.Dimalt = false;
        style.Dimtol = false;
        style.Dimlim = false;
        style.Dimtad = 1;
        style.Dimtih = false;
        style.Dimtoh = false;
        style.Dimatfit = 3;
        style.Dimtmove = 1;
        style.Dimsah = false;
        style.Dimblk = ObjectId.Null;
        style.Dimblk1 = ObjectId.Null;
        style.Dimblk2 = ObjectId.Null;
        style.Dimtsz = 0;
        style.Dimsd1 = style.Dimsd2 = style.Dimse1 = style.Dimse2 = false;
        // Chooses the unit text in the same way as the name: one for factor 1, another for other
        // factors, and the drawing's resolved length unit in model space.
        var unit = paperFactor == 1 ? Localization.Messages.aG() : Localization.Messages.de();
        unit = paperSpace ? unit : DocumentStartup.ResolveLengthUnit(db, settings.LengthUnit);
        // With ShowUnitSuffix off, Dimpost gets the alternative message instead of the separator
        // and unit.
        style.Dimpost = dimensions.ShowUnitSuffix ? Localization.Messages.gJ() + unit : Localization.Messages.CK();
        return style.ObjectId;
    }

    internal static void ApplyDimStyles(Database db, Transaction tr, GalbeTorSettings settings, bool restyleExisting = false)
    {
        // All three styles are ensured on every call, even when no dimension is restyled.
        var model = EnsureDimStyle(db, tr, settings);
        var paper = EnsureDimStyle(db, tr, settings, true);
        var inches = EnsureDimStyle(db, tr, settings, true, 25.4);
        if (restyleExisting)
        {
            // Only layout blocks are walked, and those from external references are skipped.
            foreach (var spaceId in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead)!)
            {
                var space = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForRead)!;
                if (!space.IsLayout || space.IsFromExternalReference)
                {
                    continue;
                }
                // The IDs are copied before the loop while the dimensions inside are changed.
                foreach (var entityId in space.Cast<ObjectId>().ToArray())
                {
                    // Skips erased entities, anything that is not a Dimension, and dimensions on
                    // locked layers.
                    if (entityId.IsErased || tr.GetObject(entityId, OpenMode.ForRead) is not Dimension dimension || ((LayerTableRecord)tr.GetObject(dimension.LayerId, OpenMode.ForRead)!).IsLocked)
                    {
                        continue;
                    }
                    var styleName = ((DimStyleTableRecord)tr.GetObject(dimension.DimensionStyle, OpenMode.ForRead)!).Name;
                    // Only dimensions on one of these three style names are moved, so dimensions
                    // using other styles keep them.
                    if (styleName == Localization.Messages.gj() || styleName == Localization.Messages.gK() || styleName == Localization.Messages.gk())
                    {
                        // The target style depends on the layout holding the dimension, not on its
                        // current style, so a dimension can switch between the metric and inch
                        // styles.
                        ApplyStyleToDimension(dimension, StyleForSpace(spaceId), tr);
                    }
                }
            }
        }
        var current = StyleForSpace(db.CurrentSpaceId);
        db.Dimstyle = current;
        // Copying the style data into the database makes the values of the current style the ones
        // used for new dimensions.
        db.SetDimstyleData((DimStyleTableRecord)tr.GetObject(current, OpenMode.ForRead)!);

        // Inch paper layouts get the inch style, every other paper layout the metric one, model space its own.
        ObjectId StyleForSpace(ObjectId id)
        {
            // Any space that is not a paper layout, model space included, gets the model style.
            if (!LayoutUnits.IsPaperSpace(db, id, tr))
            {
                return model;
            }
            var record = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)!;
            return ((Layout)tr.GetObject(record.LayoutId, OpenMode.ForRead)!).PlotPaperUnits == PlotPaperUnit.Inches ? inches : paper;
        }
    }

    /// <summary>
    /// Points the dimension at the given style, copies that style's values onto it and rebuilds its
    /// graphics block so the change is drawn.
    /// </summary>
    internal static void ApplyStyleToDimension(Dimension dimension, ObjectId styleId, Transaction tr)
    {
        if (!dimension.IsWriteEnabled)
        {
            // Callers may pass a dimension opened for read.
            dimension.UpgradeOpen();
        }
        dimension.Annotative = AnnotativeStates.True;
        dimension.DimensionStyle = styleId;
        dimension.SetDimstyleData((DimStyleTableRecord)tr.GetObject(styleId, OpenMode.ForRead)!);
        dimension.RecomputeDimensionBlock(true);
    }
}
