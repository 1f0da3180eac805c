/*
 * Stores a beam view (detailing plan, unit name, cut index and independent flag) as JSON text in
 * an Xrecord on a block reference's extension dictionary, and draws that view as entities inside a
 * uniquely named block definition. Insertion first builds the definition through CreateDefinition
 * and BuildViewGeometry, then AppendViewReference places the reference and writes the JSON, so
 * geometry exists before the record does. A cut index of -1 marks a plan; a section stores a link
 * under the owner key to its plan, which FindMainReference follows upward and CollectSiblingViews
 * follows downward. RefreshReference and RefreshAllViews redraw definitions from stored views, and
 * a plan's scheduled bar polylines are reused by slot so their object identity survives a redraw.
 */
using System.Globalization;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using adb = Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using App.BeamOutlines;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
using GalbeTor.UI.Settings;

namespace App.BlockOverrules;

/// <summary>
/// Stores a structural beam view on a block reference and draws its plan or section detailing
/// into the referenced block definition. A section cut references its plan drawing.
/// </summary>
internal static class BeamViewStore
{
    /// <summary>
    /// Extension-dictionary entry that holds the serialized View as text chunks.
    /// </summary>
    private const string Key = "VELLAVIA_GALBETOR_BEAM";
    /// <summary>
    /// Link key under which a section reference records the ObjectId of its plan reference.
    /// </summary>
    private const string OwnerKey = "VELLAVIA_GALBETOR_BEAM_OWNER";

    /// <summary>
    /// CutIndex -1 means a plan view; 0 or more indexes Plan.Cuts and means a section at that cut.
    /// Independent switches drawing to stock-length fabrication parts from BeamStockDetailing.
    /// </summary>
    internal sealed record View(
        BeamDetailingPlan Plan,
        string Unit,
        int CutIndex = -1,
        bool Independent = false);

    /// <summary>
    /// Returns null when the entity is not a block reference or carries no beam entry, and throws
    /// when an entry exists but no longer matches its plan.
    /// </summary>
    internal static View? ReadView(adb.Entity entity, adb.Transaction tr)
    {
        if (entity is not adb.BlockReference || entity.ExtensionDictionary.IsNull)
            return null;
        var dictionary = (adb.DBDictionary)tr.GetObject(
            entity.ExtensionDictionary, adb.OpenMode.ForRead);
        if (!dictionary.Contains(Key))
            return null;

        using var data = ((adb.Xrecord)tr.GetObject(
            dictionary.GetAt(Key), adb.OpenMode.ForRead)).Data;
        // WriteView splits the JSON across several text values, so they are joined back in order;
        // a missing buffer or a non-string value contributes nothing.
        string json = string.Concat(data?
            .AsArray()
            .Select(v => v.Value as string ?? string.Empty) ?? []);
        var view = JsonSerializer.Deserialize<View>(json)
            ?? throw new System.ArgumentException("Invalid structural beam section metadata.");
        view.Plan.Validate();
        // The returned factor is discarded here; the same lookup runs again when the view is
        // drawn.
        DrawingUnits.Factor(view.Unit);
        // Accepts -1 for a plan or any index inside the current cut list; a plan edited to have
        // fewer cuts makes a stored section's index fall outside that range.
        if (view.CutIndex < -1 || view.CutIndex >= view.Plan.Cuts.Count)
            throw new System.ArgumentException(
                "The selected plan beam's referenced section no longer exists.");
        return view;
    }

    /// <summary>
    /// Replaces any earlier record under the same key, so one reference holds at most one view.
    /// </summary>
    internal static void WriteView(adb.BlockReference block, View view, adb.Transaction tr)
    {
        view.Plan.Validate();
        // Creating an extension dictionary needs an object already in the database, which is why
        // AppendViewReference appends the reference before calling this.
        if (block.ExtensionDictionary.IsNull)
            block.CreateExtensionDictionary();
        var dictionary = (adb.DBDictionary)tr.GetObject(
            block.ExtensionDictionary, adb.OpenMode.ForWrite);
        string json = JsonSerializer.Serialize(view);
        const int maxChunk = 1000;
        // Splits the JSON into 1000-character text values: a 2500-character string gives (2500 +
        // 999) / 1000 = 3 values of 1000, 1000 and 500 characters.
        using var data = new adb.ResultBuffer([.. Enumerable.Range(0, (json.Length + maxChunk - 1) / maxChunk)
            .Select(i => new adb.TypedValue((int)adb.DxfCode.Text,
                json.Substring(i * maxChunk, Math.Min(maxChunk, json.Length - i * maxChunk))))]);

        // An existing record keeps its ObjectId and only has its data replaced.
        if (dictionary.Contains(Key))
        {
            ((adb.Xrecord)tr.GetObject(
                dictionary.GetAt(Key), adb.OpenMode.ForWrite)).Data = data;
        }
        else
        {
            // A new record is added to the dictionary and then registered with the transaction so
            // it is committed or rolled back with it.
            using var records = new adb.Xrecord { Data = data };
            dictionary.SetAt(Key, records);
            tr.AddNewlyCreatedDBObject(records, true);
        }
    }

    /// <summary>The bound plan. A section resolves its plan; a plan is its own owner.</summary>
    internal static adb.ObjectId FindMainReference(
        adb.BlockReference section, adb.Transaction tr)
    {
        // A reference with no view yields Null, which callers can treat as "not a beam view".
        var view = ReadView(section, tr);
        if (view is null)
            return adb.ObjectId.Null;
        if (view.CutIndex < 0)
            return section.ObjectId;
        // The link alone is not trusted: the target must still exist, be a block reference, be a
        // plan and share the section's plan Id, or both checks throw the same message.
        var owner = BeamOutlineHelper.GetLinkedId(section, tr, OwnerKey);
        if (owner.IsNull || !owner.IsValid || owner.IsErased
            || tr.GetObject(owner, adb.OpenMode.ForRead) is not adb.BlockReference blockReference)
            throw new System.ArgumentException(
                "The section's bound plan drawing no longer exists.");
        var plan = ReadView(blockReference, tr);
        if (plan is null || plan.CutIndex != -1 || plan.Plan.Id != view.Plan.Id)
            throw new System.ArgumentException(
                "The section's bound plan drawing no longer exists.");
        return owner;
    }

    /// <summary>Create a reference to a new definition without appending it to a space.</summary>
    internal static adb.BlockReference InsertViewReference(
        adb.Database db, adb.Transaction tr, View view,
        System.Collections.Generic.ISet<adb.ObjectId>? previewOnly = null)
    {
        // The reference is left outside any space with a null ObjectId, which AppendViewReference
        // requires; previewOnly, when given, collects the ids of entities meant only as preview
        // detail.
        view.Plan.Validate();
        var recordId = CreateDefinition(db, tr, view, previewOnly);
        var block = new adb.BlockReference(Point3d.Origin, recordId);
        try
        {
            // Taking database defaults puts the reference on the current layer, so EnsurePlaceable
            // effectively checks that layer.
            block.SetDatabaseDefaults(db);
            block.Visible = true;
            EnsurePlaceable(block, tr);
            return block;
        }
        catch
        {
            // Only the unappended reference is disposed here; the definition already added to the
            // block table stays in the transaction.
            block.Dispose();
            throw;
        }
    }

    /// <summary>Append a new reference to a space and store its view and optional owner.</summary>
    internal static void AppendViewReference(
        adb.BlockTableRecord space, adb.Transaction tr,
        adb.BlockReference block, View view,
        adb.ObjectId? owner = null)
    {
        // Refuses a reference that already has an ObjectId, so each reference from
        // InsertViewReference is appended once.
        if (!block.ObjectId.IsNull)
            throw new System.ArgumentException(
                "BlockReference is already open in this operation.");
        EnsurePlaceable(block, tr);
        space.AppendEntity(block);
        tr.AddNewlyCreatedDBObject(block, true);
        // The view and owner link are written after AddNewlyCreatedDBObject because both create an
        // extension dictionary on the now database-resident reference.
        WriteView(block, view, tr);
        if (owner is { } ownerId)
            BeamOutlineHelper.SetLinkedId(block, tr, OwnerKey, ownerId);
    }

    /// <summary>
    /// Rejects a layer that is off, frozen or locked, where a new reference would be hidden or
    /// uneditable.
    /// </summary>
    private static void EnsurePlaceable(
        adb.BlockReference block, adb.Transaction tr)
    {
        var layer = (adb.LayerTableRecord)tr.GetObject(
            block.LayerId, adb.OpenMode.ForRead);
        if (layer.IsOff || layer.IsFrozen || layer.IsLocked)
            throw new System.ArgumentException(
                "The current layer cannot contain a structural beam section.");
    }

    /// <summary>
    /// Position is set before appending, and a failure in either step disposes the reference that
    /// was never added.
    /// </summary>
    internal static adb.BlockReference InsertViewAt(
        adb.BlockTableRecord space, adb.Transaction tr,
        View view, Point3d position,
        adb.ObjectId? owner = null)
    {
        var block = InsertViewReference(space.Database, tr, view);
        try
        {
            block.Position = position;
            AppendViewReference(space, tr, block, view, owner);
            return block;
        }
        catch
        {
            block.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The name is a fixed prefix plus a 32-hex-digit GUID, so every call makes a distinct
    /// definition; it is marked non-explodable.
    /// </summary>
    private static adb.ObjectId CreateDefinition(
        adb.Database db, adb.Transaction tr, View view,
        System.Collections.Generic.ISet<adb.ObjectId>? previewOnly = null)
    {
        var blocks = (adb.BlockTable)tr.GetObject(db.BlockTableId, adb.OpenMode.ForWrite);
        using var record = new adb.BlockTableRecord
        {
            Name = "PNZRECADS_BEAM_" + Guid.NewGuid().ToString("N"),
            Explodable = false,
        };
        blocks.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
        BuildViewGeometry(record, tr, view, previewOnly: previewOnly);
        return record.ObjectId;
    }

    /// <summary>The views in the same space whose owner is the given reference.</summary>
    internal static List<(adb.BlockReference Reference, View View)> CollectSiblingViews(
        adb.BlockReference reference, adb.Transaction tr)
    {
        var views = new List<(adb.BlockReference Reference, View View)>();
        var space = (adb.BlockTableRecord)tr.GetObject(
            reference.OwnerId, adb.OpenMode.ForRead);
        foreach (adb.ObjectId id in space)
        {
            if (id.IsErased
                || tr.GetObject(id, adb.OpenMode.ForRead) is not adb.BlockReference sibling)
                continue;
            if (BeamOutlineHelper.GetLinkedId(sibling, tr, OwnerKey) != reference.ObjectId)
                continue;
            var view = ReadView(sibling, tr);
            if (view is not null)
                views.Add((sibling, view));
        }
        return views;
    }

    /// <summary>Redraw a reference's definition, keeping the scheduled bars of a plan.</summary>
    internal static void RefreshReference(
        adb.BlockReference reference, adb.Transaction tr, View view)
    {
        // A locked layer throws, while off or frozen layers are allowed, unlike EnsurePlaceable.
        var layer = (adb.LayerTableRecord)tr.GetObject(
            reference.LayerId, adb.OpenMode.ForRead);
        if (layer.IsLocked)
            throw new System.ArgumentException(
                "The structural beam section is on a locked layer.");
        if (!reference.IsWriteEnabled)
            reference.UpgradeOpen();
        var definition = (adb.BlockTableRecord)tr.GetObject(
            reference.BlockTableRecord, adb.OpenMode.ForRead);
        // When more than one reference shares the definition, redrawing it in place would change
        // the others, so this reference gets a new definition and the old one is left untouched.
        if (definition.GetBlockReferenceIds(true, false).Count > 1)
        {
            reference.BlockTableRecord = CreateDefinition(reference.Database, tr, view);
        }
        else
        {
            definition.UpgradeOpen();
            var retained = new Dictionary<string, adb.Polyline>();
            // Slot names come from BuildSources at factor 1 because only the names are compared;
            // sections keep an empty set, so every entity of a section definition is erased.
            var slots = view.CutIndex < 0
                ? view.Plan.BuildSources(1d).Select(s => s.Slot).ToHashSet()
                : new HashSet<string>();
            foreach (adb.ObjectId id in definition)
            {
                var entity = (adb.Entity)tr.GetObject(id, adb.OpenMode.ForWrite);
                // A plan polyline whose stored document id matches a current slot is kept and
                // later updated by AddBarSource; two polylines with the same id make Add throw.
                if (view.CutIndex < 0 && entity is adb.Polyline polyline)
                {
                    var document = BarCurveStorage.ReadDocument(polyline, tr, false);
                    if (document is not null && slots.Contains(document.EntityId))
                    {
                        retained.Add(document.EntityId, polyline);
                        continue;
                    }
                }
                // Everything else, including bars whose slot no longer exists, is erased before
                // BuildViewGeometry draws the view again.
                entity.Erase();
            }
            BuildViewGeometry(definition, tr, view, retained);
        }
        WriteView(reference, view, tr);
        // Marks the reference's graphics as changed so its display picks up the redrawn
        // definition.
        reference.RecordGraphicsModified(true);
    }

    /// <summary>Redraw every view placed in a layout on an unlocked layer.</summary>
    internal static void RefreshAllViews(adb.Database db, adb.Transaction tr)
    {
        var blocks = (adb.BlockTable)tr.GetObject(db.BlockTableId, adb.OpenMode.ForRead);
        // Block table and each space are copied to arrays first because RefreshReference can add
        // new block definitions while the loop runs.
        foreach (var spaceId in blocks.Cast<adb.ObjectId>().ToArray())
        {
            var space = (adb.BlockTableRecord)tr.GetObject(spaceId, adb.OpenMode.ForRead);
            // Only layout spaces are searched, so references nested inside other blocks and
            // external references are not refreshed.
            if (!space.IsLayout || space.IsFromExternalReference)
                continue;
            foreach (var id in space.Cast<adb.ObjectId>().ToArray())
            {
                if (id.IsErased
                    || tr.GetObject(id, adb.OpenMode.ForRead) is not adb.BlockReference reference)
                    continue;
                var view = ReadView(reference, tr);
                // References on locked layers are skipped instead of letting RefreshReference
                // throw and abort the whole pass.
                if (view is not null && !((adb.LayerTableRecord)tr.GetObject(
                        reference.LayerId, adb.OpenMode.ForRead)).IsLocked)
                    RefreshReference(reference, tr, view);
            }
        }
    }

    /// <summary>
    /// Finds the plan reference that uses the block definition holding this polyline; Null when the
    /// polyline sits directly in a layout or no plan uses the definition.
    /// </summary>
    internal static adb.ObjectId FindSoleReference(
        adb.Polyline polyline, adb.Transaction tr)
    {
        var owner = (adb.BlockTableRecord)tr.GetObject(
            polyline.OwnerId, adb.OpenMode.ForRead);
        if (owner.IsLayout)
            return adb.ObjectId.Null;
        var matches = owner.GetBlockReferenceIds(true, false)
            .Cast<adb.ObjectId>()
            .Where(id => !id.IsErased && tr.GetObject(
                id, adb.OpenMode.ForRead) is adb.BlockReference reference
                && ReadView(reference, tr) is { CutIndex: -1 })
            .ToArray();
        // Only plan views (CutIndex -1) count; two of them sharing a definition is reported as an
        // error rather than picking one.
        if (matches.Length > 1)
            throw new System.ArgumentException(
                "The section belongs to more than one structural beam plan.");
        return matches.Length == 1 ? matches[0] : adb.ObjectId.Null;
    }

    internal static IReadOnlyList<BarCurveDocument> ReadBarDocuments(
        adb.BlockReference section, View view, adb.Transaction tr)
    {
        // Section views carry no scheduled bars, so they return an empty list.
        if (view.CutIndex >= 0)
            return [];
        // Requires X and Y scale of 1 and a normal along +Z, each within 1e-8, so stored bar
        // geometry in the definition matches the drawing.
        if (System.Math.Abs(section.ScaleFactors.X - 1d) > 1e-8
            || System.Math.Abs(section.ScaleFactors.Y - 1d) > 1e-8
            || System.Math.Abs(section.Normal.Z - 1d) > 1e-8)
            throw new System.ArgumentException(
                "An independent fabrication section preserves the fabrication datum; "
                + "clear its scale and rotation before creating editable schedule entities.");
        var definition = (adb.BlockTableRecord)tr.GetObject(
            section.BlockTableRecord, adb.OpenMode.ForRead);
        var documents = new List<BarCurveDocument>();
        foreach (adb.ObjectId id in definition)
        {
            if (id.IsErased
                || tr.GetObject(id, adb.OpenMode.ForRead)
                    is not adb.Polyline polyline)
                continue;
            var document = BarCurveStorage.ReadDocument(
                polyline, tr, true);
            if (document is not null)
                documents.Add(document with
                {
                    EntityId = ParentSpecificIdentity(
                        section.Handle.ToString(), document.EntityId),
                });
        }
        // One document is expected per longitudinal bar group and per stirrup zone; any other
        // count means the definition no longer matches the plan.
        if (documents.Count != view.Plan.Bars.Count + view.Plan.Zones.Count)
            throw new System.ArgumentException(
                "The section's generated reinforcement no longer describes its generated bars.");
        return documents;
    }

    /// <summary>
    /// Hashes the prefix, owner handle, a newline and the source id with SHA-256 and uses the first
    /// 16 bytes as a GUID, so the same pair always gives the same result.
    /// </summary>
    private static string ParentSpecificIdentity(string ownerHandle, string sourceIdentity)
    {
        byte[] hash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(
                "section-owned-copy:" + ownerHandle + "\n" + sourceIdentity));
        return new Guid(hash.AsSpan(0, 16).ToArray()).ToString("D", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Uses the colour set for the role's category when there is one, otherwise the ACI index of
    /// the general bar colour.
    /// </summary>
    private static Color ColorFor(GalbeTorSettings settings, string role)
    {
        var colour = settings.ColorFor(GalbeTorSettings.CategoryForRole(role));
        return colour is null
            ? Color.FromColorIndex(ColorMethod.ByAci, (short)settings.BarColorAci)
            : LayoutUnits.ToColor(colour);
    }

    /// <summary>
    /// retained maps slot names to existing polylines to update rather than recreate; previewOnly
    /// gathers ids of marks and other preview detail.
    /// </summary>
    internal static void BuildViewGeometry(
        adb.BlockTableRecord block, adb.Transaction tr, View view,
        Dictionary<string, adb.Polyline>? retained = null,
        System.Collections.Generic.ISet<adb.ObjectId>? previewOnly = null)
    {
        // Each drawing step records its name here so a failure reports which step broke.
        string operation = "structural beam detailing";
        void SetOperation(string name, System.Action apply)
        {
            operation = name;
            apply();
        }

        try
        {
            var db = block.Database;
            var plan = view.Plan;
            double unit = DrawingUnits.Factor(view.Unit);
            var settings = GalbeTorSettingsStore.Load();
            // Independent views draw fabricated stock parts; otherwise the plan's own sources are
            // used.
            var fabricated = view.Independent ? BeamStockDetailing.Build(plan, unit) : null;
            var sources = fabricated?.Parts.Select(p => p.Source).ToArray() ?? plan.BuildSources(unit);
            bool section = view.CutIndex >= 0;
            // Only linked sections are drawn enlarged by the section presentation factor; plans
            // and independent sections use 1.
            double geometryScale = section && !view.Independent
                ? plan.SectionPresentation(settings.DrawingPresentation.ScaleDenominator).Factor
                : 1d;
            // Model coordinates are multiplied by geometryScale and divided by the unit factor:
            // with scale 2 and factor 1, a point at 150 lands at 300.
            Point3d ToPoint3d(Point2 p) => new(
                p.X * geometryScale / unit,
                p.Y * geometryScale / unit, 0);
            // Text sizes are divided by geometryScale so that, once multiplied back in ToPoint3d
            // or by the mark scaling, text keeps its model size regardless of section enlargement.
            double textMm = settings.DrawingPresentation.ModelSize(
                settings.Dimensions.TextHeightPaperMm) / geometryScale;
            // Marks start four text heights from the beam, and each further mark row adds 3.5 mark
            // text heights.
            double offsetMm = textMm * 4;
            var style = settings.DrawingPresentation.Marks(
                section ? settings.SectionMarks : settings.BarMarks, section);
            style = style with { TextHeightMm = style.TextHeightMm / geometryScale };
            double markRowHeightMm = style.TextHeightMm * 3.5;

            // The entity's own colour is saved before SetDatabaseDefaults and restored when no
            // colour is passed; text style and alignment are applied after appending.
            void AddEntity(adb.Entity entity, string? colour = null, bool previewDetail = false)
            {
                var sourceColour = entity.Color;
                entity.SetDatabaseDefaults(db);
                entity.Layer = LayerTool.Layer;
                entity.Color = colour is null ? sourceColour : LayoutUnits.ToColor(colour);
                block.AppendEntity(entity);
                tr.AddNewlyCreatedDBObject(entity, true);
                if (previewDetail)
                    previewOnly?.Add(entity.ObjectId);
                if (entity is adb.DBText text)
                {
                    text.TextStyleId = TextStyleHelper.GetOrCreateTextStyle(
                        db, tr, settings.Dimensions.Font);
                    text.AdjustAlignment(db);
                }
            }

            void AddLine(Point2 a, Point2 b, string? colour = null, bool previewDetail = false)
            {
                SetOperation("line", () =>
                {
                    using var line = new adb.Line(ToPoint3d(a), ToPoint3d(b));
                    AddEntity(line, colour ?? BeamPlanDrawing.DetailColour, previewDetail);
                });
            }

            void AddOutline(IReadOnlyList<Point2> points)
            {
                SetOperation("polyline", () =>
                {
                    using var outline = new adb.Polyline();
                    for (int i = 0; i < points.Count; i++)
                    {
                        var p = ToPoint3d(points[i]);
                        outline.AddVertexAt(outline.NumberOfVertices,
                            new Point2d(p.X, p.Y), 0, 0, 0);
                    }
                    outline.Closed = true;
                    AddEntity(outline, BeamPlanDrawing.DetailColour);
                });
            }

            void AddText(string value, Point2 p, bool previewDetail = false)
            {
                SetOperation("text " + value, () =>
                {
                    using var text = new adb.DBText
                    {
                        TextString = value,
                        Position = ToPoint3d(p),
                        Height = textMm * geometryScale / unit,
                    };
                    AddEntity(text, BeamPlanDrawing.LabelColour, previewDetail);
                });
            }

            // The dimension style is ensured once per call, then each property is set as its own
            // named step so an AutoCAD error names the property that failed.
            void AddDimension(Point2 a, Point2 b, Point2 location, double angle)
            {
                operation = "dimension";
                double scale = settings.Dimensions.OverallScale(settings.DrawingPresentation, unit);
                var dimensionStyle = DimStyleManager.EnsureDimStyle(db, tr, settings, false, 1d);
                SetOperation("dimension", () =>
                {
                    using var dimension = new adb.RotatedDimension();
                    SetOperation("dimension layer", () =>
                    {
                        dimension.SetDatabaseDefaults(db);
                        dimension.Layer = LayerTool.Layer;
                    });
                    SetOperation("dimension geometry", () =>
                    {
                        dimension.Rotation = angle;
                        dimension.XLine1Point = ToPoint3d(a);
                        dimension.XLine2Point = ToPoint3d(b);
                        dimension.DimLinePoint = ToPoint3d(location);
                        dimension.DimensionText = string.Empty;
                    });
                    SetOperation("dimension attach", () => {
                        block.AppendEntity(dimension);
                        tr.AddNewlyCreatedDBObject(dimension, true);
                    });
                    SetOperation("dimension style", () =>
                    {
                        dimension.DimensionStyle = dimensionStyle;
                        dimension.SetDimstyleData((adb.DimStyleTableRecord)
                            tr.GetObject(dimensionStyle, adb.OpenMode.ForRead));
                    });
                    SetOperation("dimension scale", () => dimension.Dimscale = 1);
                    SetOperation("dimension text", () =>
                        dimension.Dimtxt = textMm * geometryScale / unit);
                    SetOperation("dimension arrow", () =>
                        dimension.Dimasz = settings.Dimensions.ArrowSizePaperMm * scale);
                    SetOperation("dimension gap", () =>
                        dimension.Dimexo = settings.Dimensions.ExtensionOffsetPaperMm * scale);
                    SetOperation("dimension overshoot", () =>
                        dimension.Dimexe = settings.Dimensions.ExtensionOvershootPaperMm * scale);
                    SetOperation("dimension text gap", () =>
                        dimension.Dimgap = settings.Dimensions.TextGapPaperMm * scale);
                    // Geometry drawn at geometryScale 2 would otherwise report double length, so
                    // the measurement is divided by the same scale.
                    SetOperation("dimension factor", () =>
                        dimension.Dimlfac = 1 / geometryScale);
                    SetOperation("dimension suffix", () => dimension.Dimpost = string.Empty);
                    // Inch views show three decimals and all other units one.
                    SetOperation("dimension precision", () =>
                        dimension.Dimdec = view.Unit == "in" ? 3 : 1);
                    SetOperation("dimension text placement", () => dimension.Dimtad = 1);
                    // The dimension block is rebuilt last, after every override, so its graphics
                    // reflect them.
                    SetOperation("dimension block", () => dimension.RecomputeDimensionBlock(true));
                });
            }

            // centres lets one mark point at several bar centres in a section.
            void AddBarMark(BarCurveDocument doc, Point2 anchor, Point2 knee,
                Point2[]? centres = null)
            {
                SetOperation("mark " + doc.Mark, () =>
                {
                // Marks are skipped entirely when the settings hide marks for this view kind.
                if (section ? !settings.ShowSectionMarks : !settings.ShowBarMarks)
                    return;
                    foreach (var entity in MarkPlacement.BuildCentredEntities(
                        doc, anchor, knee, style, centres))
                    {
                        // Mark entities are built at the divided text size, so scaling section
                        // marks by geometryScale restores their model size.
                        if (section)
                            entity.TransformBy(Matrix3d.Scaling(geometryScale, Point3d.Origin));
                        var colour = entity.Color;
                        // Colour and text rotation are saved before SetDatabaseDefaults and
                        // restored after it.
                        var rotation = (entity as adb.DBText)?.Rotation;
                        entity.SetDatabaseDefaults(db);
                        entity.Color = colour;
                        entity.Layer = LayerTool.Layer;
                        block.AppendEntity(entity);
                        tr.AddNewlyCreatedDBObject(entity, true);
                        previewOnly?.Add(entity.ObjectId);
                        if (entity is adb.DBText text)
                        {
                            text.TextStyleId = TextStyleHelper.GetOrCreateTextStyle(
                                db, tr, style.Font);
                            text.Rotation = rotation!.Value;
                            text.AdjustAlignment(db);
                        }
                    }
                });
            }

            // Returns the ObjectId of the bar polyline, either a retained one updated in place or
            // a new one.
            adb.ObjectId AddBarSource(BeamSource source, bool scheduled)
            {
                adb.ObjectId id = default;
                SetOperation("bar .NET " + source.Document.Mark, () =>
                {
                // Only scheduled bars reuse a retained polyline, keeping its ObjectId and
                // replacing its geometry and stored document.
                if (scheduled && retained is not null
                    && retained.TryGetValue(source.Slot, out var retainedBar))
                {
                    PolylineConverter.ApplyToPolyline(retainedBar, source.Document);
                    BarCurveStorage.SaveDocument(
                        retainedBar, tr, source.Document, true, true);
                    retainedBar.Color = ColorFor(
                        settings, source.Document.ReinforcementRole);
                    retainedBar.LineWeight = adb.LineWeight.LineWeight000;
                    retainedBar.ConstantWidth = settings.DisplayWidth(
                        GalbeTorSettings.CategoryForRole(source.Document.ReinforcementRole), unit);
                    id = retainedBar.ObjectId;
                    return;
                }
                // Section bars are built at model size, so they are scaled with the rest of the
                // enlarged section.
                using var bar = PolylineConverter.CreatePolyline(source.Document);
                if (section)
                    bar.TransformBy(Matrix3d.Scaling(
                        geometryScale, Point3d.Origin));
                AddEntity(bar, settings.ColorFor(
                        GalbeTorSettings.CategoryForRole(source.Document.ReinforcementRole))
                    ?? BeamPlanDrawing.DetailColour, previewDetail: true);
                    bar.Color = ColorFor(settings, source.Document.ReinforcementRole);
                    bar.LineWeight = adb.LineWeight.LineWeight000;
                    // Display width is multiplied by geometryScale in sections to match the
                    // enlarged geometry.
                    bar.ConstantWidth = settings.DisplayWidth(
                        GalbeTorSettings.CategoryForRole(source.Document.ReinforcementRole), unit)
                        * (section ? geometryScale : 1);
                    SetOperation("bar document " + source.Document.Mark, () =>
                    {
                        // Only scheduled bars of linked views store a document on the new
                        // polyline; those documents are what RefreshReference later matches by
                        // slot.
                        if (scheduled && !view.Independent)
                            BarCurveStorage.WriteDocument(bar, tr, source.Document);
                    });
                    id = bar.ObjectId;
                });
                return id;
            }
            if (!section)
            {
                // Plan body is a rectangle from the origin to length by height.
                AddOutline([new(0, 0), new(plan.LengthMm, 0),
                    new(plan.LengthMm, plan.HeightMm), new(0, plan.HeightMm)]);
                double startX = 0;
                // Supports are drawn below the beam, one third of its height deep, each starting
                // after the previous support and span: widths 300 and 300 with a 5000 clear span
                // give supports at 0 to 300 and 5300 to 5600.
                for (int i = 0; i < plan.Supports.Count; i++)
                {
                    double width = plan.Supports[i].WidthMm;
                    // A support of zero width draws nothing but still advances the position.
                    if (width > 0)
                        AddOutline([new(startX, 0), new(startX + width, 0),
                            new(startX + width, -plan.HeightMm / 3), new(startX, -plan.HeightMm / 3)]);
                    startX += width + (i < plan.Spans.Count ? plan.Spans[i].ClearLengthMm : 0);
                }

                int topRow = 0, bottomRow = 0;
                var rows = new Dictionary<(string Group, int Batch), int>();
                foreach (var source in sources.Where(s => s.Document.ReinforcementRole == BeamPlanDrawing.LongitudinalRole))
                {
                    AddBarSource(source, true);
                    // A fabricated part resolves to its parent bar group, while a plain source is
                    // its own group.
                    var group = plan.Bars.First(b =>
                        b.Id == (fabricated?.Parts.First(p => p.Source.Slot == source.Slot).Batch is { } batch
                            ? fabricated.Parts.First(p => p.Source.Slot == source.Slot).ParentSlot : source.Slot));
                    bool top = group.Face == BeamDetailingPlan.Top;
                    // Parts of one group and batch share a row; a plain source uses batch -1.
                    int batchKey = fabricated?.Parts.First(p => p.Source.Slot == source.Slot).Batch ?? -1;
                    var row = (group.Id, batchKey);
                    // Top-face groups count rows with bottomRow and stack upward above the beam;
                    // other faces count with topRow and stack downward below it.
                    if (!rows.TryGetValue(row, out int sharedRow))
                        rows.Add(row, sharedRow = top ? bottomRow++ : topRow++);
                    double rowY = top
                        ? plan.HeightMm + offsetMm + sharedRow * markRowHeightMm
                        : -offsetMm - sharedRow * markRowHeightMm;
                    // The mark points at the start of the middle segment: with three segments,
                    // index 1.
                    var seam = source.Document.Segments[source.Document.Segments.Count / 2].StartMm;
                    AddBarMark(source.Document, seam, new Point2(group.StartMm, rowY));
                }

                int stirrupRow = 0;
                foreach (var source in sources.Where(s => s.Document.ReinforcementRole == BeamPlanDrawing.ShearRole))
                {
                    // Stirrup polylines are hidden in the plan and shown instead as vertical lines
                    // at each station between the covers.
                    var id = AddBarSource(source, true);
                    (tr.GetObject(id, adb.OpenMode.ForWrite) as adb.Polyline)!.Visible = false;
                    foreach (double station in source.StationsMm)
                        AddLine(new(station, plan.CoverMm),
                            new(station, plan.HeightMm - plan.CoverMm),
                            settings.ColorFor("record"), true);
                    // Each stirrup mark takes the next row below the lower longitudinal rows, at
                    // the zone's midpoint.
                    var zone = plan.Zones.First(z => z.Id == source.Slot);
                    double midpoint = (zone.StartMm + zone.EndMm) / 2;
                    AddBarMark(source.Document,
                        new(midpoint, plan.CoverMm),
                        new(midpoint, -offsetMm - markRowHeightMm * (topRow + stirrupRow++)));
                    // Spacing is divided by the unit factor and shown with up to two decimals, so
                    // 7.5 prints as "7.5".
                    AddText(Strings.GeneratedTypicalStirrup
                        + (stirrupRow + Strings.GeneratedAtSeparator +
                            (zone.SpacingMm / unit).ToString("0.##", CultureInfo.InvariantCulture)
                            + Strings.GeneratedUnitSuffixSeparator + view.Unit),
                        new(midpoint, -offsetMm - markRowHeightMm * (topRow + stirrupRow)
                            - textMm), true);
                    // A horizontal leader spans the zone with short end ticks 0.3 text heights
                    // each way.
                    double leaderY = -offsetMm - markRowHeightMm * (topRow + stirrupRow) - textMm * 1.8;
                    AddLine(new(zone.StartMm, leaderY), new(zone.EndMm, leaderY), null, true);
                    foreach (double station in new[] { zone.StartMm, zone.EndMm })
                        AddLine(new(station, leaderY - textMm * 0.3),
                            new(station, leaderY + textMm * 0.3), null, true);
                }

                // Lap lanes are placed two rows beyond the marks on the same side as the group's
                // face, one lane per batch.
                if (fabricated is not null)
                    foreach (var lap in fabricated.Laps)
                    {
                        var group = plan.Bars.First(b => b.Id == lap.ParentSlot);
                        double laneY = group.Face == BeamDetailingPlan.Top
                            ? plan.HeightMm + offsetMm + markRowHeightMm * (bottomRow + 2 + lap.Batch)
                            : -offsetMm - markRowHeightMm * (topRow + stirrupRow + 2 + lap.Batch);
                        AddLine(new(lap.StartMm, laneY), new(lap.EndMm, laneY));
                        // Batch 0 is labelled with 'A', batch 1 with 'B' and so on.
                        AddText(group.Mark
                            + Strings.GeneratedLapBatchSuffix((char)('A' + lap.Batch))
                            + Strings.GeneratedLapRequired
                            + (lap.RequiredMm / unit).ToString("0.##", CultureInfo.InvariantCulture)
                            + " " + view.Unit, new(lap.StartMm, laneY + textMm * 0.3));
                    }

                var citationStyle = settings.DrawingPresentation.Callouts(settings.SectionCallouts);
                // Each cut gets a callout marker on the plan; every callout entity is disposed
                // after being added.
                foreach (var cut in plan.Cuts)
                {
                    SetOperation("cut " + cut.Name, () =>
                    {
                        var cutLayout = BeamSectionCutLayout.Create(
                            cut, plan.HeightMm, citationStyle);
                        var callout = new SectionCalloutOptions { Label = cut.Name };
                        foreach (var entity in SectionCalloutFactory.BuildCalloutEntities(
                            cutLayout.Marker.Path.ToArray(), callout,
                            citationStyle, unit, false))
                        {
                            using (entity)
                            {
                                SetOperation("cut " + cut.Name + " marker " + entity.GetType().Name,
                                    () => AddEntity(entity));
                                // Marker polylines get the callout linetype record so they draw as
                                // a section line.
                                if (entity is adb.Polyline markerPolyline)
                                    SetOperation("cut " + cut.Name + " marker record",
                                        () => SectionCalloutFactory.ApplyCalloutLinetype(markerPolyline, tr,
                                            new SectionCalloutFactory.Record(
                                                1, callout, citationStyle, unit)));
                            }
                        }
                        SetOperation("cut " + cut.Name + " label", () =>
                        {
                        // The label is centred on its point, so Position and AlignmentPoint are
                        // the same and AdjustAlignment runs after the text style is set.
                        using var label = new adb.DBText
                        {
                            TextString = cut.Name,
                            HorizontalMode = adb.TextHorizontalMode.TextCenter,
                            VerticalMode = adb.TextVerticalMode.TextVerticalMid,
                            Position = ToPoint3d(cutLayout.LabelCentre),
                            AlignmentPoint = ToPoint3d(cutLayout.LabelCentre),
                            Height = citationStyle.TextHeightMm / unit,
                        };
                        AddEntity(label,
                            citationStyle.TextColor);
                        label.TextStyleId = TextStyleHelper.GetOrCreateTextStyle(
                            db, tr, citationStyle.Font);
                        label.AdjustAlignment(db);
                        });
                    });
                }

                // Clear-span dimensions sit one row above the highest top-face mark row.
                foreach (var clear in plan.ClearSpans())
                {
                    AddDimension(new(clear.StartMm, plan.HeightMm),
                        new(clear.EndMm, plan.HeightMm),
                        new((clear.StartMm + clear.EndMm) / 2,
                            plan.HeightMm + offsetMm + markRowHeightMm * (bottomRow + 1)), 0);
                }
                // The overall length dimension sits two rows below the lowest stirrup mark row,
                // and the title two rows further down.
                AddDimension(new(0, 0), new(plan.LengthMm, 0),
                    new(plan.LengthMm / 2, -offsetMm - markRowHeightMm * (topRow + stirrupRow + 2)), 0);
                AddText(plan.Name + Strings.GeneratedEnvelopeSuffix,
                    new(0, -offsetMm - markRowHeightMm * (topRow + stirrupRow + 4)));
            }
            else
            {
                // Sections draw only the cross-section at the cut's station.
                var cut = plan.Cuts[view.CutIndex];
                var outline = plan.SectionOutline();
                AddOutline(outline);
                // A station on a shared boundary falls in both zones within 1e-6, and ordering by
                // start picks the earlier zone.
                var zone = plan.Zones
                    .OrderBy(z => z.StartMm)
                    .FirstOrDefault(z => z.StartMm <= cut.StationMm + 1e-6
                        && z.EndMm >= cut.StationMm - 1e-6);
                    // Draw only the stirrup at this station; whole-beam stirrups live in the plan.
                    if (zone is not null)
                        AddBarSource(sources.First(s => s.Slot == zone.Id), false);
                // Fabricated views take bar positions from the stock parts present at the station.
                var points = fabricated is null
                    ? plan.SectionPoints(cut.StationMm)
                    : BeamStockDetailing.SectionPoints(plan, cut.StationMm, fabricated);
                foreach (var p in points)
                {
                    // Circle radius is half the bar diameter, scaled and converted like the other
                    // geometry.
                    using var circle = new adb.Circle(ToPoint3d(p.Centre),
                        Vector3d.ZAxis,
                        p.DiameterMm * geometryScale / (2 * unit));
                    AddEntity(circle, settings.ColorFor("detail") ?? BeamPlanDrawing.DetailColour, true);
                    // The colour passed to AddEntity is replaced straight afterwards by the
                    // longitudinal role colour.
                    circle.Color = ColorFor(settings, BeamPlanDrawing.LongitudinalRole);
                }

                var layout = BeamSectionAnnotationLayout.Create(
                    outline, plan.HeightMm, points, style.TextHeightMm, textMm);

                // Each annotation row marks all its bar centres with one mark, anchored at the
                // first centre.
                foreach (var row in layout.Rows)
                {
                    var source = sources.First(s => s.Slot == row.Slot);
                    AddBarMark(source.Document, row.Centres[0], row.Knee, row.Centres.ToArray());
                }

                // The stirrup mark shows one stirrup and points at the right inner face at
                // mid-height.
                if (zone is not null)
                    AddBarMark(sources.First(s => s.Slot == zone.Id).Document with { Quantity = 1 },
                        new(plan.WidthMm - plan.CoverMm, plan.HeightMm / 2),
                        layout.StirrupKnee);

                AddDimension(new(0, 0), new(plan.WidthMm, 0), layout.WidthDimension, 0);
                // The height dimension is rotated a quarter turn to measure vertically.
                AddDimension(new(0, 0), new(0, plan.HeightMm), layout.HeightDimension, Math.PI / 2);
                // Flanged sections need their deck/flange windows, not only the web silhouette.
                if (plan.Section != BeamDetailingPlan.Rectangular)
                {
                    // The top dimension spans the full outline width, as opposed to the web width
                    // drawn below.
                    var footprint = outline.ToList();
                    double left = footprint.Min(p => p.X);
                    double right = footprint.Max(p => p.X);
                    AddDimension(new(left, plan.HeightMm), new(right, plan.HeightMm),
                        new(plan.WidthMm / 2, plan.HeightMm + textMm * 2.5), 0);
                }

                // Independent sections quote the settings' scale denominator, linked sections the
                // plan's section scale.
                AddText(plan.Name + Strings.GeneratedSectionSuffix + cut.Name
                    + Strings.GeneratedSectionScaleSuffix +
                    (view.Independent ? settings.DrawingPresentation.ScaleDenominator : plan.SectionScale).ToString(), layout.Title);
            }
        }
        catch (Autodesk.AutoCAD.Runtime.Exception ex)
        {
            // Only AutoCAD runtime errors are wrapped with the current step name and status; other
            // exceptions pass through unchanged.
            throw new System.InvalidOperationException(
                operation + " detailing failed: " + ex.ErrorStatus, ex);
        }
    }
}
