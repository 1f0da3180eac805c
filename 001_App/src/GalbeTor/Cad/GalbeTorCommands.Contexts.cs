/*
 * Holds small state and context objects whose fields the commands fill in and whose methods serve
 * as callbacks. SectionSession members work from its dialog, host, projection, factor and placed
 * points. DrawingContext writes text into a block definition within an open write transaction.
 * NewBarState previews a model scaled to the drawing. MarkAllocator and BarSplitState together cut
 * a bar into two marked halves. The structs each carry one or two values between steps.
 */
using System.Globalization;
using App.BeamOutlines;
using App.BlockOverrules;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
using GalbeTor.UI.Forms;
using GalbeTor.UI.Settings;
using AutoCadApplication = Autodesk.AutoCAD.ApplicationServices.Application;

namespace GalbeTor.Cad;

public sealed partial class GalbeTorCommands
{
    private sealed partial class SectionSession
    {
        internal bool MatchesSelectedBar((ObjectId, SectionBarChoice) s) => s.Item2.Key == dialog.SelectedBarKey;

        internal bool ShowGuidesDialog(ref DocumentTarget target)
        {
            if (host is null) return false;
            // The label follows DrawingUnitMm: 1000 gives one label, 10 another, and any other
            // value, such as 1, a third.
            string unitLabel = host.DrawingUnitMm == 1000d ? Localization.Messages.ag() : host.DrawingUnitMm == 10d ? Localization.Messages.aH() : Localization.Messages.aG();
            using var form = new StirrupSectionGuidesForm(host, projection.DiameterMm, unitLabel, settings);
            // On cancel, or when no guides come back, settings and guidePoints are left unchanged.
            if (AutoCadApplication.ShowModalDialog(form) != System.Windows.Forms.DialogResult.OK || form.Result is not StirrupSectionGuides guides) return false;
            IReadOnlyList<Point2> points = guides.Points(host, projection.DiameterMm);
            settings = guides;
            // Each point is divided by factor, so with factor 1000 the point (500, 250) becomes
            // (0.5, 0.25, 0).
            guidePoints = points.Select(p => new Point3d(p.X / factor, p.Y / factor, 0d)).ToList();
            using Transaction transaction = target.doc.Database.TransactionManager.StartTransaction();
            var entity = (Entity)transaction.GetObject(hostId, OpenMode.ForRead);
            // Guides are stored only when the host's layer is unlocked. The method still commits
            // and returns true, so the new guides apply in memory even when they are not saved.
            if (!((LayerTableRecord)transaction.GetObject(entity.LayerId, OpenMode.ForRead)).IsLocked)
                GuideStorage.SaveGuides(entity, transaction, guides);
            transaction.Commit();
            return true;
        }

        /// <summary>
        /// The tolerance scales with 1/factor; with factor 1000 it is 1e-8. A point is unplaced
        /// when no placed point lies closer than that.
        /// </summary>
        internal bool IsUnplaced(Point3d p) => !placed.Any(q => q.DistanceTo(p) < 1e-05 / factor);
    }

    private sealed class DrawingContext
    {
        public BarCurveDocument model;
        public double textHeight;
        public BlockTableRecord definition;
        public Transaction write;

        internal IReadOnlyList<BarPathSegment> GetSegmentsAt(double station) =>
            TrapezoidalDistributionGeometry.Member(model.Segments, model.DiameterMm, model.BarDistribution, station);

        internal void AddLabel(string value, Point3d position, double rotation, bool centered)
        {
            using var text = new DBText();
            text.SetDatabaseDefaults();
            text.TextString = value;
            text.Height = textHeight;
            text.Rotation = rotation;
            text.Normal = Vector3d.ZAxis;
            // Centered text is anchored by AlignmentPoint with center/middle modes. Otherwise
            // Position sets the default left baseline.
            if (centered)
            {
                text.HorizontalMode = TextHorizontalMode.TextCenter;
                text.VerticalMode = TextVerticalMode.TextVerticalMid;
                text.AlignmentPoint = position;
            }
            else
            {
                text.Position = position;
            }
            // The text must be appended to the definition before it is registered with the write
            // transaction.
            definition.AppendEntity(text);
            write.AddNewlyCreatedDBObject(text, true);
        }
    }

    private sealed class CrossSectionState
    {
        public double unit;
        public BarCurveDocument link;

        internal Point2 ToPoint2(Point3d p)
        {
            // Points off the XY plane are rejected after scaling. With unit 10, Z 0.002 gives
            // 0.02, which exceeds 0.01 and throws.
            if (Math.Abs(p.Z * unit) > 0.01) throw new ArgumentException(Localization.Messages.oE());
            return new Point2(p.X * unit, p.Y * unit);
        }

        internal CrossSectionRow ToCrossSectionRow(BarCurveDocument bar) =>
            new(bar.EntityId, bar.SectionReference?.StirrupEntityId == link.EntityId ? bar.SectionReference!.Row : Localization.Messages.bK());
    }

    private sealed class NewBarState
    {
        public GalbeTorSettings settings;
        public TransientPreview draft;
        public double drawingFactor;
        public bool previewErrorReported;
        public Editor editor;

        internal void ApplyModelStyle(Polyline entity, BarCurveDocument model) =>
            ApplyBarStyle(entity, settings, false, model.ReinforcementRole);

        internal void PreviewModel(BarCurveDocument? model)
        {
            try
            {
                TransientPreview preview = draft;
                // The with-expression copies the model, so the caller's model keeps its unit while
                // the preview gets drawingFactor. A null model reaches Show as null.
                BarCurveDocument? scaled = model is not null ? model with { DrawingUnitMm = drawingFactor } : null;
                preview.Show(scaled);
            }
            catch (Exception exception)
            {
                // Only the first failure is written. The flag is never reset, so later failures
                // stay silent.
                if (!previewErrorReported) editor.WriteMessage(Localization.Messages.oe() + exception.Message);
                previewErrorReported = true;
            }
        }
    }

    private sealed class MarkAllocator
    {
        public HashSet<string> usedMarks;
        public BarCurveDocument original;

        internal string NextFreeMark()
        {
            // Add both tests and reserves the number. With used marks {1, 2, 4}, the first call
            // returns 3 and the next returns 5.
            for (int number = 1; number < int.MaxValue; number++)
            {
                string mark = number.ToString(CultureInfo.InvariantCulture);
                if (usedMarks.Add(mark)) return mark;
            }
            throw new InvalidOperationException(Localization.Messages.oF());
        }
    }

    private sealed class BarSplitState
    {
        public double overlapMm;
        public string firstMark;
        public string secondMark;
        public MarkAllocator allocator;

        internal IReadOnlyList<BarCurveDocument> SplitAt(Point2 point)
        {
            // Finds the body station closest to the point, then splits the original there using
            // the given overlap and the two marks.
            BarSplitResult result = BarBodyOperations.Split(allocator.original, BarBodyOperations.ClosestBodyStation(allocator.original, point), overlapMm, firstMark, secondMark);
            return new[] { result.First, result.Second };
        }
    }

    private sealed class StyleApplier
    {
        public GalbeTorSettings settings;

        internal void ApplySettings(Entity entity) => ApplyBarStyle(entity, settings, false, Localization.Messages.Bc());
    }

    private sealed class DistributionFilterState
    {
        public string key;
        public GalbeTorSettings settings;

        /// <summary>
        /// Both methods apply the same exact, case-sensitive comparison of the choice id with key.
        /// </summary>
        internal bool IsDistributionKey(BarDistributionChoice c) => c.Id == key;

        internal bool IsDistributionChoice(BarDistributionChoice c) => c.Id == key;

        internal void ApplyDistributionStyle(Entity entity) => ApplyBarStyle(entity, settings, false, Localization.Messages.Bc());
    }

    /// <summary>
    /// These structs only carry one or two values, such as a document, a factor or a transform,
    /// between command steps.
    /// </summary>
    private struct DocumentContext
    {
        public Document doc;
    }

    private struct PlaneContext
    {
        public Vector3d normal;
        public double factor;
    }

    private struct LocalTransform
    {
        public Matrix3d toLocal;
    }

    private struct MeshAreaContext
    {
        public Matrix3d transform;
        public MeshAreaDocument model;
    }

    private struct DocumentTarget
    {
        public Document doc;
    }

    private struct ScaleContext
    {
        public double factor;
    }

    private struct TransactionHolder
    {
        public Transaction tr;
    }

    private struct BlockDefinitionHolder
    {
        public BlockTableRecord definition;
    }
}
