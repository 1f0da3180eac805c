/*
 * Stores a column's formwork description as JSON on a block reference and draws it as plan and
 * elevation geometry inside a block definition. Insertion and refresh both draw through
 * DrawFormworkAnnotations, into a fresh anonymous definition or into an unshared existing one.
 * They then write the same view to the reference's extension dictionary, which ReadColumnFormwork
 * later parses back. Two references become partners by storing each one's id on the other, and
 * FindPartnerId accepts the link only while it still holds both ways. Every method that touches
 * the database does so through the caller's transaction.
 */
using System.Text.Json;
using App.BeamOutlines;
using GalbeTor.Core.Detailing;
using GalbeTor.UI.Settings;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ArgumentException = System.ArgumentException;
using Exception = System.Exception;
using IDisposable = System.IDisposable;
using InvalidOperationException = System.InvalidOperationException;
using NotSupportedException = System.NotSupportedException;

namespace App.BlockOverrules
{
    internal static class ColumnFormworkDrawer
    {
        /// <summary>
        /// Entry name under which the serialised view is kept in each reference's extension
        /// dictionary; the reader and the writer both use it.
        /// </summary>
        private const string Key = "VELLAVIA_GALBETOR_COLUMN_V2";
        /// <summary>
        /// Entry name holding the partner's ObjectId; LinkPartners writes it on both references and
        /// FindPartnerId reads it from both.
        /// </summary>
        private const string PairKey = "VELLAVIA_GALBETOR_COLUMN_PARTNER";
        /// <summary>
        /// Returns null when the reference has no extension dictionary or no saved entry; otherwise
        /// the JSON is rebuilt from the Xrecord and passed through Validate before it is returned.
        /// </summary>
        internal static ColumnFormworkView? ReadColumnFormwork(
            BlockReference blockReference, Transaction transaction)
        {
            // The properties belong to the stable instance, not the volatile
            // block-definition record which a rebuild may replace.
            if (blockReference.ExtensionDictionary.IsNull)
                return null;
            DBDictionary dictionary = (DBDictionary)transaction.GetObject(
                blockReference.ExtensionDictionary, OpenMode.ForRead);
            if (!dictionary.Contains(Key))
                return null;
            ResultBuffer? data = ((Xrecord)transaction.GetObject(
                dictionary.GetAt(Key), OpenMode.ForRead)).Data;
            try
            {
                // The writer splits the JSON into text chunks, so all string values are joined
                // back in order; a non-string value adds nothing, and a missing buffer gives an
                // empty string, which the deserialiser rejects with an exception.
                string json = string.Concat(data?.AsArray().Select(
                    v => v.Value as string ?? string.Empty) ?? Array.Empty<string>());
                // A stored literal null deserialises to null and becomes an ArgumentException
                // instead of a returned null.
                ColumnFormworkView view = JsonSerializer.Deserialize<ColumnFormworkView>(json)
                    ?? throw new ArgumentException("Saved column data was empty.");
                Validate(view);
                return view;
            }
            finally
            {
                // The buffer taken from Data is disposed whether parsing succeeds or throws.
                data?.Dispose();
            }
        }

        /// <summary>
        /// Forwards to the view's own check so the read path uses the same validation that the
        /// write and draw paths call directly.
        /// </summary>
        private static void Validate(ColumnFormworkView view)
        {
            view.Validate();
        }

        /// <summary>
        /// Both directions are written because FindPartnerId demands a matching back-link, so the
        /// pair is accepted from either side.
        /// </summary>
        internal static void LinkPartners(
            BlockReference first, BlockReference second, Transaction transaction)
        {
            BeamOutlineHelper.SetLinkedId(first, transaction, PairKey, second.ObjectId);
            BeamOutlineHelper.SetLinkedId(second, transaction, PairKey, first.ObjectId);
        }

        internal static ObjectId FindPartnerId(
            BlockReference blockReference, ColumnFormworkView view,
            Transaction transaction)
        {
            ObjectId id = BeamOutlineHelper.GetLinkedId(
                blockReference, transaction, PairKey);
            // The checks short-circuit in order: the stored id must be live and not this
            // reference, open as a BlockReference in the same owner space, point back here, carry
            // readable column data and satisfy IsPartnerOf. A partner that sits in a different
            // space has a different OwnerId and is rejected.
            if (!id.IsNull && id.IsValid && !id.IsErased && id != blockReference.ObjectId &&
                transaction.GetObject(id, OpenMode.ForRead)
                    is BlockReference partner &&
                partner.OwnerId == blockReference.OwnerId &&
                BeamOutlineHelper.GetLinkedId(partner, transaction, PairKey) ==
                    blockReference.ObjectId &&
                ReadColumnFormwork(partner, transaction) is
                    { } partnerView &&
                view.IsPartnerOf(partnerView))
                return id;
            // Every failed check ends here, so callers get an exception and never a null id;
            // malformed partner data instead surfaces whatever ReadColumnFormwork throws.
            throw new ArgumentException(
                "Synchronised partner is no longer available.");
        }

        /// <summary>
        /// Creates a new definition for the view and a reference to it at position. With
        /// propertiesFrom, the new reference also takes that block's entity properties plus its
        /// normal, rotation and scale, so a replacement keeps the old placement. The space must be
        /// open for write.
        /// </summary>
        internal static BlockReference InsertColumnBlock(
            BlockTableRecord space, Database database, Transaction transaction,
            ColumnFormworkView view, Point3d position,
            BlockReference? propertiesFrom = null)
        {
            ObjectId definition = CreateBlockDefinition(database, transaction, view);
            var reference = new BlockReference(position, definition);
            try
            {
                // Defaults are applied first so the properties copied from propertiesFrom override
                // them.
                reference.SetDatabaseDefaults(database);
                if (propertiesFrom != null)
                {
                    reference.SetPropertiesFrom(propertiesFrom);
                    reference.Normal = propertiesFrom.Normal;
                    reference.Rotation = propertiesFrom.Rotation;
                    reference.ScaleFactors = propertiesFrom.ScaleFactors;
                }
                space.AppendEntity(reference);
                transaction.AddNewlyCreatedDBObject(reference, add: true);
                // Written only after the reference is in the database, because an extension
                // dictionary can be created only on a database-resident object.
                WriteColumnFormwork(reference, view, transaction);
                return reference;
            }
            catch
            {
                // Disposes the reference wrapper before rethrowing the original exception.
                reference.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Redraws a reference after its view changed. The reference must be open for write, since
        /// its definition id and extension dictionary may change.
        /// </summary>
        internal static void RefreshBlockDefinition(
            BlockReference blockReference, ColumnFormworkView view,
            Database database, Transaction transaction)
        {
            ObjectId definitionId = blockReference.BlockTableRecord;
            BlockTableRecord definition = (BlockTableRecord)transaction.GetObject(
                definitionId, OpenMode.ForRead);
            // A definition shared with other references gets a fresh copy;
            // one used only by this reference is rebuilt in place.
            if (definition.GetBlockReferenceIds(
                    directOnly: true, forceValidity: false).Count > 1)
            {
                // After a copy, for example, two references share one definition and the count is
                // 2. Only this reference is switched to a new definition, so the copy keeps its
                // old drawing.
                blockReference.BlockTableRecord = CreateBlockDefinition(
                    database, transaction, view);
            }
            else
            {
                var scope = (BlockTableRecord)transaction.GetObject(
                    definitionId, OpenMode.ForWrite);
                // Existing entities are erased first so old and new geometry do not overlap in the
                // reused record.
                foreach (ObjectId child in scope)
                    ((Entity)transaction.GetObject(
                        child, OpenMode.ForWrite)).Erase();
                DrawFormworkAnnotations(scope, database, transaction, view);
            }
            WriteColumnFormwork(blockReference, view, transaction);
            // Marks the reference's graphics as changed so the redrawn definition is displayed.
            blockReference.RecordGraphicsModified(true);
        }

        /// <summary>
        /// Validates the view, then stores it as JSON in an Xrecord under Key, replacing earlier
        /// data.
        /// </summary>
        internal static void WriteColumnFormwork(
            BlockReference blockReference, ColumnFormworkView view,
            Transaction transaction)
        {
            view.Validate();
            if (blockReference.ExtensionDictionary.IsNull)
                blockReference.CreateExtensionDictionary();
            DBDictionary dictionary = (DBDictionary)transaction.GetObject(
                blockReference.ExtensionDictionary, OpenMode.ForWrite);
            string json = JsonSerializer.Serialize(view);
            // The JSON is cut into 1000-character text values, with the count rounded up. For
            // example, 2350 characters give (2350 + 999) / 1000 = 3 values of 1000, 1000 and 350,
            // which ReadColumnFormwork joins in the same order.
            ResultBuffer data = new ResultBuffer(Enumerable.Range(
                0, (json.Length + 999) / 1000).Select(
                i => new TypedValue(
                    (int)DxfCode.Text,
                    json.Substring(i * 1000, Math.Min(
                        1000, json.Length - i * 1000)))).ToArray());
            try
            {
                // An existing record is reused and only its Data is replaced, so the dictionary
                // entry keeps the same object.
                if (dictionary.Contains(Key))
                {
                    ((Xrecord)transaction.GetObject(
                        dictionary.GetAt(Key), OpenMode.ForWrite)).Data = data;
                    return;
                }
                // A new record is added to the dictionary and registered with the transaction so
                // that it persists on commit.
                using var record = new Xrecord { Data = data };
                dictionary.SetAt(Key, record);
                transaction.AddNewlyCreatedDBObject(record, add: true);
            }
            finally
            {
                data?.Dispose();
            }
        }

        /// <summary>
        /// Adds a new anonymous block definition to the block table, draws the view into it and
        /// returns its id.
        /// </summary>
        internal static ObjectId CreateBlockDefinition(
            Database database, Transaction transaction, ColumnFormworkView view)
        {
            view.Validate();
            BlockTable blocks = (BlockTable)transaction.GetObject(
                database.BlockTableId, OpenMode.ForWrite);
            // The "N" format gives 32 hex digits without hyphens, so each call gets a distinct
            // name.
            using var definition = new BlockTableRecord
            {
                // Anonymous so a rebuild cannot collide with its old name.
                Name = "*U" + Guid.NewGuid().ToString("N")
            };
            blocks.Add(definition);
            transaction.AddNewlyCreatedDBObject(definition, add: true);
            DrawFormworkAnnotations(definition, database, transaction, view);
            return definition.ObjectId;
        }

        /// <summary>
        /// Draws the plan, the elevation or both into definition, depending on ViewKind. Model
        /// sizes are converted from millimetres to drawing units, and dimension sizes are scaled
        /// from paper millimetres by the settings' overall scale.
        /// </summary>
        internal static void DrawFormworkAnnotations(
            BlockTableRecord definition, Database database, Transaction transaction,
            ColumnFormworkView view)
        {
            view.Validate();
            ColumnFormwork c = view.Model;
            double unitFactor = DrawingUnits.Factor(view.Unit);
            // Sizes are divided by the unit factor; with a factor of 10, a 600 mm width becomes 60
            // drawing units.
            double w = c.WidthMm / unitFactor;
            double d = c.DepthMm / unitFactor;
            double h = c.HeightMm / unitFactor;
            double projectedW = c.ProjectedWidthMm / unitFactor;
            // Degrees are converted to radians, so 90 becomes π/2 ≈ 1.5708.
            double angle = c.RotationDegrees * Math.PI / 180.0;

            // Dimension appearance comes from the user's settings.
            GalbeTor.UI.Settings.GalbeTorSettings appearance =
                GalbeTor.UI.Settings.GalbeTorSettingsStore.Load();
            // Settings are loaded on every call, and the dimension style is ensured before any
            // dimension refers to it.
            ObjectId dimensionStyle = DimStyleManager.EnsureDimStyle(
                database, transaction, appearance, false, 1.0);
            double dimScale = appearance.Dimensions.OverallScale(
                appearance.DrawingPresentation, unitFactor, paperSpace: false);
            // Paper sizes are multiplied by dimScale; a 2.5 mm paper height at scale 50 gives text
            // 125 units high and a callout offset of 750.
            double textHeight =
                appearance.Dimensions.TextHeightPaperMm * dimScale;
            double calloutOffset = textHeight * 6.0;
            // Gathers the state that the Add, Point and Elevation helpers need; it is passed by
            // ref so the struct is not copied on each call.
            var context = new DrawingContext
            {
                angle = angle,
                saved = view,
                Database = database,
                definition = definition,
                Transaction = transaction,
                textHeight = textHeight,
                dimensionStyle = dimensionStyle,
                appearance = appearance,
                dimScale = dimScale
            };
            // The plan is drawn for every kind except Side, and the elevation for every kind
            // except Plan, so any other kind gets both.
            if (view.ViewKind != ColumnFormworkView.Side)
            {
                using (var plan = new Polyline())
                {
                    if (c.Shape == ColumnFormwork.Round)
                    {
                        double r = w / 2.0;
                        // Four vertices sit at 0°, 90°, 180° and 270° around the centre (r, r).
                        // Each has bulge tan(π/8) ≈ 0.414, a quarter of 90°, so every segment is a
                        // quarter arc and the closed outline is a circle of diameter w. These
                        // vertices do not pass through Point, so the circle is not rotated.
                        for (int i = 0; i < 4; i++)
                        {
                            double a = i * Math.PI / 2.0;
                            plan.AddVertexAt(
                                i,
                                new Point2d(
                                    r + r * Math.Cos(a),
                                    r + r * Math.Sin(a)),
                                Math.Tan(Math.PI / 8.0), 0, 0);
                        }
                    }
                    else
                    {
                        // Corners are rotated about the local origin through Point, and only X and
                        // Y are kept for the planar polyline.
                        Point3d[] points =
                        {
                            Point(0, 0, ref context), Point(w, 0, ref context),
                            Point(w, d, ref context), Point(0, d, ref context)
                        };
                        for (int i = 0; i < 4; i++)
                            plan.AddVertexAt(
                                i, new Point2d(points[i].X, points[i].Y),
                                0.0, 0.0, 0.0);
                    }

                    plan.Closed = true;
                    Add(plan, ref context);
                }

                if (c.Shape == ColumnFormwork.Round)
                {
                    // The diameter spans the width at height d / 2, with calloutOffset as the
                    // leader length. Sizes come already scaled from the settings, and Dimscale is
                    // 1 so the style does not multiply them again.
                    using var diameter = new DiametricDimension(
                        new Point3d(0.0, d / 2.0, 0.0),
                        new Point3d(w, d / 2.0, 0.0),
                        calloutOffset, string.Empty,
                        dimensionStyle)
                    {
                        Dimscale = 1.0,
                        Dimtxt = textHeight,
                        Dimasz = appearance.Dimensions.ArrowSizePaperMm * dimScale,
                        Dimgap = appearance.Dimensions.TextGapPaperMm * dimScale,
                        Dimlfac = 1.0,
                        Dimpost = Dim.Number.Text + view.Unit,
                        Dimdec = view.Unit == DdsPreferences.Metric ? 3 : 1
                    };
                    Add(diameter, ref context);
                }
                else
                {
                    // The width is dimensioned along the rotated bottom edge with its line one
                    // offset below. The depth is dimensioned along the right edge at the angle
                    // plus 90°, with its line one offset to the right.
                    Add(angle, Point(0, 0, ref context), Point(w, 0, ref context),
                        Point(w / 2.0, -calloutOffset, ref context), ref context);
                    Add(angle + Math.PI / 2.0, Point(w, 0, ref context), Point(w, d, ref context),
                        Point(w + calloutOffset, d / 2.0, ref context), ref context);
                }
                // The mark label sits below the plan, three text heights beyond the dimension
                // offset; the text itself is not rotated.
                Add(c.Mark + Dim.PlanView,
                    Point(0, -calloutOffset - textHeight * 3, ref context), ref context);
            }
            if (view.ViewKind != ColumnFormworkView.Plan)
            {
                using var elevation = new Polyline();
                // The elevation is an unrotated rectangle, projectedW wide and h tall, with its
                // lower-left corner at the saved ElevationX and ElevationY.
                Point3d[] points = { Elevation(0, 0, ref context), Elevation(projectedW, 0, ref context),
                    Elevation(projectedW, h, ref context), Elevation(0, h, ref context) };
                for (int i = 0; i < 4; i++)
                    elevation.AddVertexAt(
                        i, new Point2d(points[i].X, points[i].Y),
                        0.0, 0.0, 0.0);
                elevation.Closed = true;
                Add(elevation, ref context);
                // The horizontal dimension runs below the elevation and the vertical one to its
                // left, each one calloutOffset from its edge.
                Add(0.0, Elevation(0, 0, ref context), Elevation(projectedW, 0, ref context),
                    Elevation(projectedW / 2.0, -calloutOffset, ref context),
                    ref context);
                Add(Math.PI / 2.0, Elevation(0, 0, ref context), Elevation(0, h, ref context),
                    Elevation(-calloutOffset, h / 2.0, ref context),
                    ref context);
                Add(c.Mark + Dim.ElevationView,
                    Elevation(0, -calloutOffset - textHeight * 3, ref context), ref context);
                // The top and base levels are converted like the sizes and printed with three
                // decimals and then the unit, one offset right of the top and bottom corners.
                Add($"{Dim.TopOfStructure}{c.TopLevelMm / unitFactor:0.000} {view.Unit}",
                    Elevation(projectedW + calloutOffset, h, ref context),
                    ref context);
                Add($"{Dim.BaseLevel}{c.BaseLevelMm / unitFactor:0.000} {view.Unit}",
                    Elevation(projectedW + calloutOffset, 0, ref context),
                    ref context);
            }
        }

        // Rotates plan-view local coordinates by the column's rotation.
        private static Point3d Point(double x, double y, ref DrawingContext context)
        {
            // x' = x·cos a − y·sin a and y' = x·sin a + y·cos a; with a = 90°, the point (w, 0)
            // goes to (0, w).
            return new Point3d(
                x * Math.Cos(context.angle) - y * Math.Sin(context.angle),
                x * Math.Sin(context.angle) + y * Math.Cos(context.angle), 0.0);
        }

        // Offsets elevation coordinates from the saved elevation origin.
        private static Point3d Elevation(double x, double y, ref DrawingContext context)
        {
            // This is a translation only, so the elevation ignores the column's rotation.
            return new Point3d(context.saved.ElevationX + x, context.saved.ElevationY + y, 0.0);
        }

#pragma warning disable IDISP001
        /// <summary>
        /// Every drawing helper ends here: the entity gets the database defaults, is appended to
        /// the definition and is registered with the transaction. Callers dispose their own wrapper
        /// after this returns.
        /// </summary>
        private static void Add(Entity entity, ref DrawingContext context)
        {
            entity.SetDatabaseDefaults(context.Database);
            context.definition.AppendEntity(entity);
            context.Transaction.AddNewlyCreatedDBObject(entity, add: true);
        }
#pragma warning restore IDISP001

        /// <summary>
        /// Places single-line text at position with the context's text height and the default
        /// rotation.
        /// </summary>
        private static void Add(
            string text, Point3d position, ref DrawingContext context)
        {
            using var dimension = new DBText
            {
                TextString = text,
                Position = position,
                Height = context.textHeight
            };
            Add(dimension, ref context);
        }

        private static void Add(
            double angle, Point3d from, Point3d to, Point3d location,
            ref DrawingContext context)
        {
            // Builds a linear dimension from from to to, with its line through location. Dimtad 1
            // puts the text above the line, and Dimdec gives three decimals for metric units and
            // one otherwise.
            using var dimension = new RotatedDimension(
                angle, from, to, location, string.Empty,
                context.dimensionStyle)
            {
                Dimscale = 1.0,
                Dimtxt = context.textHeight,
                Dimasz = context.appearance.Dimensions.ArrowSizePaperMm * context.dimScale,
                Dimexo = context.appearance.Dimensions.ExtensionOffsetPaperMm * context.dimScale,
                Dimexe = context.appearance.Dimensions.ExtensionOvershootPaperMm * context.dimScale,
                Dimgap = context.appearance.Dimensions.TextGapPaperMm * context.dimScale,
                Dimtad = 1,
                Dimlfac = 1.0,
                Dimpost = Dim.Number.Text + context.saved.Unit,
                Dimdec = context.saved.Unit == DdsPreferences.Metric ? 3 : 1
            };
            Add(dimension, ref context);
        }

        /// <summary>
        /// Per-call drawing state; DrawFormworkAnnotations fills it once and the helpers only read
        /// it.
        /// </summary>
        private struct DrawingContext
        {
            public double angle;
            /// <summary>
            /// The view being drawn; Elevation reads its origin from it and the dimension helper
            /// reads its unit.
            /// </summary>
            public ColumnFormworkView saved;
            public Database Database;
            public BlockTableRecord definition;
            public Transaction Transaction;
            public double textHeight;
            public ObjectId dimensionStyle;
            public GalbeTor.UI.Settings.GalbeTorSettings appearance;
            public double dimScale;
        }
    }
}
