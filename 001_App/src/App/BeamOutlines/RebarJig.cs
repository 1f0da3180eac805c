/*
 * Shows an AutoCAD drag preview for placing slab rebar annotations. The constructor builds the bar
 * polylines and any boundary and opening outlines once. Each new cursor sample rebuilds only the
 * labels (guide lines and tag text) around that position. Both entity lists own their entities,
 * and Dispose releases them together. Model values are in millimetres and are divided by
 * DrawingUnitMm only when entities are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.BlockOverrules;
using Localization;
using GalbeTor.Core.Detailing;
using GalbeTor.Geometry;
using GalbeTor.UI.Settings;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace App.BeamOutlines;

internal sealed class RebarJig : DrawJig, IDisposable
{
    readonly SlabRebarDocument _model;
    readonly SlabRebarLayout _layout;
    readonly GalbeTorSettings _settings;
    readonly Database _database;
    readonly double _presentationFactor;
    readonly IReadOnlyDictionary<string, string>? _marks;
    /// <summary>
    /// Holds entities built once in the constructor, while _labels holds the ones rebuilt on every
    /// position change.
    /// </summary>
    readonly List<Entity> _bars = [];
    readonly List<Entity> _labels = [];
    /// <summary>
    /// Stored in millimetres, not drawing units.
    /// </summary>
    internal Point2 Position { get; private set; }

    internal RebarJig(SlabRebarDocument model, SlabRebarLayout layout, GalbeTorSettings settings,
        Database database, double presentationFactor = 1, IReadOnlyDictionary<string, string>? marks = null)
    {
        _model = model;
        _layout = layout;
        _settings = settings;
        _database = database;
        _marks = marks;
        _presentationFactor = presentationFactor;
        var style = model.SourcePlacement.Presentation(settings.SlabBars);
        try
        {
            if (style.ShowBoundary)
                AddBoundary(model.Boundary.Outer, model, database, style);
            if (style.ShowOpenings)
                foreach (var hole in model.Boundary.Holes)
                    AddBoundary(hole, model, database, style);
            var highlighted = SlabBarRepresentative.Members(model, layout).Select(m => m.Slot).ToHashSet();
            // OrderBy puts false before true, so highlighted bars are added after the ordinary
            // ones and drawn later.
            foreach (var slot in SlabBarRepresentative.DisplayMembers(model, layout, style)
                         .OrderBy(m => highlighted.Contains(m.Slot)))
                _bars.Add(RebarDrawing.CreateBarPolyline(model, slot, settings, database, highlighted.Contains(slot.Slot)));
        }
        catch
        {
            // Releases entities created before the failure, because the caller never receives this
            // object to dispose it.
            Dispose();
            throw;
        }
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var result = prompts.AcquirePoint(new JigPromptPointOptions(Messages.nL()){UserInputControls = UserInputControls.Accept3dCoordinates});
        if (result.Status != PromptStatus.OK) return SamplerStatus.Cancel;
        // Accepts only points whose Z is within 0.01 mm of zero. For example, with DrawingUnitMm
        // 1000, a Z of 0.00002 is 0.02 mm and is ignored.
        if (Math.Abs(result.Value.Z * _model.DrawingUnitMm) > 0.01) return SamplerStatus.NoChange;
        var point = new Point2(result.Value.X * _model.DrawingUnitMm, result.Value.Y * _model.DrawingUnitMm);
        // Movements under 1e-6 mm are skipped only once labels exist, so the first sample always
        // builds them.
        if (_labels.Count > 0 && point.DistanceTo(Position) < 1e-6) return SamplerStatus.NoChange;
        Position = point;
        RefreshLabels();
        return SamplerStatus.OK;
    }

    void RefreshLabels()
    {
        // The old labels are disposed before the list is cleared, because the list is their only
        // owner.
        foreach (var label in _labels) label.Dispose();
        _labels.Clear();
        var style = _model.SourcePlacement.Presentation(_settings.SlabBars);
        // The tag height in model size, divided by the presentation factor, sets every tag offset,
        // text height and minimum underline length below.
        var dimensionScale = _settings.DrawingPresentation.ModelSize(style.TagHeightPaperMm, false) / _presentationFactor;
        var unit = _model.DrawingUnitMm;
        var annotations = SlabRebarAnnotationLayout.Create(_model, _layout, style, dimensionScale,
            _marks, new Dictionary<int, Point2> { [_model.SourcePlacement.Direction] = Position });
        foreach (var line in annotations.Extents.Concat(annotations.Arrows))
            AddGuide(line.Item1, line.Item2, style, unit);
        foreach (var tag in annotations.Tags)
        {
            AddGuide(tag.Anchor, tag.Position, style, unit);
            var width = 0d;
            // With a scale of 100, the header sits 170 mm above the tag point at 70 mm high, and
            // the body sits 25 mm above it at 100 mm high.
            AddTagText(tag.Header, 1.7 * dimensionScale, 0.7 * dimensionScale, style, unit, tag, ref width);
            AddTagText(tag.Text, 0.25 * dimensionScale, dimensionScale, style, unit, tag, ref width);
            // Underlines the tag from its position to the right, at least one dimensionScale long
            // or as wide as the widest estimated text.
            AddGuide(tag.Position, new(tag.Position.X + Math.Max(dimensionScale, width), tag.Position.Y),
                style, unit);
        }
    }

    internal void SetPositionAndRebuild(Point2 point)
    {
        Position = point;
        RefreshLabels();
    }

    internal bool DrawTransformed(WorldDraw draw, Matrix3d displayTransform)
    {
        // TransformBy changes the stored entities themselves, so the transform stays in effect for
        // later draws.
        foreach (var entity in _bars.Concat(_labels)) entity.TransformBy(displayTransform);
        return WorldDraw(draw);
    }

    protected override bool WorldDraw(WorldDraw draw)
    {
        foreach (var entity in _bars.Concat(_labels)) draw.Geometry.Draw(entity);
        return true;
    }

    public void Dispose()
    {
        foreach (var entity in _bars.Concat(_labels)) entity.Dispose();
        _bars.Clear();
        _labels.Clear();
    }

    void AddBoundary(Point2[] points, SlabRebarDocument model, Database database,
        SlabRebarDisplayStyle style)
    {
        var line = new Polyline();
        // Added to the list before it is configured, so Dispose still releases it if a later step
        // throws.
        _bars.Add(line);
        line.SetDatabaseDefaults(database);
        foreach (var point in points)
            line.AddVertexAt(line.NumberOfVertices, new(point.X / model.DrawingUnitMm,
                point.Y / model.DrawingUnitMm), 0, 0, 0);
        line.Closed = true;
        line.Color = LayoutUnits.ToColor(style.BoundaryColor);
    }

    Point3d Point(Point2 point, double unit) => new(point.X / unit, point.Y / unit, 0);

    void AddGuide(Point2 from, Point2 to, SlabRebarDisplayStyle style, double unit)
    {
        var guide = new Line(Point(from, unit), Point(to, unit));
        _labels.Add(guide);
        guide.SetDatabaseDefaults(_database);
        guide.Color = LayoutUnits.ToColor(style.GuideColor);
    }

    void AddTagText(string text, double dy, double height, SlabRebarDisplayStyle style, double unit,
        SlabRebarAreaTag areaTag, ref double width)
    {
        var tag = new DBText();
        _labels.Add(tag);
        tag.SetDatabaseDefaults(_database);
        tag.TextString = text;
        tag.Position = Point(new(areaTag.Position.X, areaTag.Position.Y + dy), unit);
        tag.Height = height / unit;
        tag.Color = LayoutUnits.ToColor(style.TextColor);
        tag.AdjustAlignment(_database);
        // Estimates width as 0.6 × height per character. For example, 5 characters at height 100
        // give 300.
        width = Math.Max(width, text.Length * height * .6);
    }
}
