/*
 * Moves one block reference to each picked cursor point, flattened to Z = 0, and redraws the
 * accepted references on every frame. RunDrag starts the drag through Editor.Drag, which calls
 * Sampler for input and WorldDraw for display. Sampler writes the new point straight into the
 * caller's block reference, so the block keeps the last sampled position after the drag. A point
 * off the XY plane sets InvalidPlane and cancels the drag, and RunDrag then turns that into an
 * exception.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace App.BlockOverrules;

// Drags one block reference with the cursor on the XY plane, drawing already accepted references alongside it.
internal sealed class BlockPlacementJig : DrawJig
{
    private readonly BlockReference _block;
    private readonly string _prompt;
    private readonly double _unitFactor;
    private readonly IReadOnlyList<BlockReference>? _accepted;
    private Point3d _position;

    internal bool InvalidPlane { get; private set; }

    public BlockPlacementJig(BlockReference block, string prompt, double unitFactor, IReadOnlyList<BlockReference>? accepted = null)
    {
        _block = block;
        _prompt = prompt;
        _unitFactor = unitFactor;
        _accepted = accepted;
        _position = _block.Position;
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var result = prompts.AcquirePoint(new JigPromptPointOptions(_prompt) { UserInputControls = UserInputControls.Accept3dCoordinates });
        if (result.Status is not PromptStatus.OK)
        {
            return SamplerStatus.Cancel;
        }
        // Z is scaled by the unit factor before the 0.01 test, so with factor 1 a Z of 0.02
        // cancels but 0.005 passes.
        if (Math.Abs(result.Value.Z * _unitFactor) > 0.01)
        {
            InvalidPlane = true;
            return SamplerStatus.Cancel;
        }
        var point = new Point3d(result.Value.X, result.Value.Y, 0);
        // A scaled move under 1E-07 returns NoChange, so the jig skips a redraw for a cursor that
        // has not moved.
        if (_position.DistanceTo(point) * _unitFactor < 1E-07)
        {
            return SamplerStatus.NoChange;
        }
        _position = point;
        _block.Position = point;
        return SamplerStatus.OK;
    }

    protected override bool WorldDraw(WorldDraw draw)
    {
        if (_accepted is not null)
        {
            foreach (var reference in _accepted)
            {
                draw.Geometry.Draw(reference);
            }
        }
        draw.Geometry.Draw(_block);
        return true;
    }

    internal bool RunDrag(Editor editor)
    {
        var result = editor.Drag(this);
        // Sampler can only cancel, so this flag is what separates an off-plane pick from a user
        // cancel.
        if (InvalidPlane)
        {
            throw new ArgumentException(Localization.Messages.gf());
        }
        return result.Status is PromptStatus.OK;
    }
}
