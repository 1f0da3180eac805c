/*
 * Previews a stirrup distribution's lines while the user picks a point, and uses that point to
 * choose the plan's reference side. The constructor builds one Line per segment and converts plan
 * units to drawing units by dividing by the factor. Sampler converts the cursor back by
 * multiplying, asks the plan for the side, and moves the same lines when the side changes.
 * WorldDraw draws those lines and Dispose releases them, so the caller disposes the jig after the
 * drag.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Localization;
using GalbeTor.Core.Detailing;
using GalbeTor.Geometry;

namespace App.BeamOutlines;

/// <summary>Transient preview for choosing the reference side of a stirrup distribution.</summary>
internal sealed class StirrupPlacementJig : DrawJig, System.IDisposable
{
    internal StirrupDistribution Plan { get; private set; }
    internal bool HasSide { get; private set; }
    internal bool InvalidPlane { get; private set; }
    private readonly List<Line> _lines = new();
    /// <summary>
    /// The plan's reference side is reset to the initial one, and setDefaults lets the caller style
    /// each preview line; if any step fails, the lines built so far are disposed before the
    /// exception propagates.
    /// </summary>
    internal StirrupPlacementJig(StirrupDistribution plan, double height, double cover, System.Action<Entity> setDefaults, double factor = 1)
    {
        Plan = plan with { ReferenceSide = Messages.InitialReferenceSide() };
        _height = height;
        _cover = cover;
        _factor = factor;
        try
        {
            foreach (var segment in Plan.Lines(height, cover))
            {
                var line = new Line(new Point3d(segment.Item1.X / factor, segment.Item1.Y / factor, 0),
                    new Point3d(segment.Item2.X / factor, segment.Item2.Y / factor, 0));
                _lines.Add(line);
                line.SetDatabaseDefaults();
                setDefaults(line);
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var pointResult = prompts.AcquirePoint(new JigPromptPointOptions(Messages.StirrupSidePrompt()) { UserInputControls = UserInputControls.Accept3dCoordinates });
        if (pointResult.Status != PromptStatus.OK) return SamplerStatus.Cancel;
        // The preview is locked to the beam plane; if the command is run in a 3D view, it refuses
        // rather than drawing the pattern on the wrong plane.
        if (System.Math.Abs(pointResult.Value.Z * _factor) > 0.01)
        {
            // With factor 10, Z = 0.002 scales to 0.02, which is over the 0.01 tolerance, so the
            // pick is refused and InvalidPlane tells the caller why the jig was cancelled.
            InvalidPlane = true;
            return SamplerStatus.Cancel;
        }
        StirrupDistribution candidate;
        // A point the plan cannot place on a side throws ArgumentException; HasSide is then
        // cleared and the preview is left as it was.
        try { candidate = Plan.WithInteriorPoint(new Point2(pointResult.Value.X * _factor, pointResult.Value.Y * _factor)); }
        catch (System.ArgumentException)
        {
            HasSide = false;
            return SamplerStatus.NoChange;
        }
        var firstSide = !HasSide; HasSide = true;
        // The first valid point returns OK even when the side is unchanged, so the preview
        // appears; after that, a redraw is requested only when the side actually changes.
        if (candidate.ReferenceSide == Plan.ReferenceSide) return firstSide ? SamplerStatus.OK : SamplerStatus.NoChange;
        Plan = candidate;
        var segments = Plan.Lines(_height, _cover);
        // New segments are matched to the existing lines by index, so the line count set by the
        // constructor is kept.
        for (var i = 0; i < _lines.Count; i++)
        {
            _lines[i].StartPoint = new Point3d(segments[i].Item1.X / _factor, segments[i].Item1.Y / _factor, 0);
            _lines[i].EndPoint = new Point3d(segments[i].Item2.X / _factor, segments[i].Item2.Y / _factor, 0);
        }
        return SamplerStatus.OK;
    }

    protected override bool WorldDraw(WorldDraw draw)
    {
        foreach (var line in _lines) draw.Geometry.Draw(line);
        return true;
    }

    public void Dispose()
    {
        // Clearing the list makes a second Dispose do nothing.
        foreach (var line in _lines) line.Dispose();
        _lines.Clear();
    }

    private readonly double _height;
    private readonly double _cover;
    private readonly double _factor;
}
