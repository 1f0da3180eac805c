using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace App.BlockOverrules;

/// <summary>
/// Lets the user pick where a bar is split: each cursor point, converted to millimetres, is given
/// to the split, and its pieces are previewed. Candidates holds the pieces of the last point, or
/// null with Error when that point gives no valid split. Owns the preview polylines.
/// </summary>
internal sealed class BarSplitJig : DrawJig, IDisposable
{
    private readonly string _prompt;
    private readonly double _unit;
    private readonly Func<Point2, IReadOnlyList<BarCurveDocument>> _split;
    private readonly Action<Entity> _style;
    private readonly Action<Entity>? _secondStyle;
    private readonly List<Polyline> _previews = [];

    internal IReadOnlyList<BarCurveDocument>? Candidates { get; private set; }
    internal string? Error { get; private set; }

    /// <param name="unit">Millimetres per drawing unit.</param>
    /// <param name="secondStyle">Applied after <paramref name="style"/> to the second piece, when given.</param>
    internal BarSplitJig(string prompt, double unit, Func<Point2, IReadOnlyList<BarCurveDocument>> split, Action<Entity> style, Action<Entity>? secondStyle)
    {
        _prompt = prompt;
        _unit = unit;
        _split = split;
        _style = style;
        _secondStyle = secondStyle;
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var result = prompts.AcquirePoint(new JigPromptPointOptions(_prompt) { UserInputControls = UserInputControls.Accept3dCoordinates });
        if (result.Status != PromptStatus.OK)
            return SamplerStatus.Cancel;
        ClearPreviews();
        try
        {
            Candidates = _split(new Point2(result.Value.X * _unit, result.Value.Y * _unit));
            Error = null;
            for (int i = 0; i < Candidates.Count; i++)
            {
                var polyline = PolylineConverter.CreatePolyline(Candidates[i]);
                _previews.Add(polyline);
                polyline.SetDatabaseDefaults();
                _style(polyline);
                if (i == 1) _secondStyle?.Invoke(polyline);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            Candidates = null;
            Error = ex.Message;
        }
        return SamplerStatus.OK;
    }

    protected override bool WorldDraw(WorldDraw draw)
    {
        foreach (var preview in _previews)
            draw.Geometry.Draw(preview);
        return true;
    }

    private void ClearPreviews()
    {
        foreach (var preview in _previews)
            preview.Dispose();
        _previews.Clear();
    }

    public void Dispose() => ClearPreviews();
}
