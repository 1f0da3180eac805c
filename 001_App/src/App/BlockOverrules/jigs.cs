/*
 * Two entity jigs drive interactive placement of a block reference for the batch-scale command.
 * BlockRotationJig first drags the reference's position. After BeginDirectionPhase, it rotates the
 * block toward the cursor around that position, and a keyword adds quarter turns through
 * AdvanceRotation. Keyword and Enter presses end a drag with Cancel and set flags, so the caller
 * must check RotateRequested and AcceptCurrentDirection and run the jig again. BlockPositionJig
 * only moves the reference to a picked point at zero Z.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Cad.Commands.BatchScale;

namespace App.BlockOverrules;

internal sealed class BlockRotationJig(BlockReference reference) : EntityJig(reference)
{
    private readonly BlockReference blockReference = reference;
    private Point3d _candidate;
    private double _rotation;
    /// <summary>
    /// Quarter turns added during the direction phase, kept apart from the cursor angle so that a
    /// new cursor direction does not discard them.
    /// </summary>
    private double _directionOffset;
    private bool _directionPhase;
    /// <summary>
    /// Makes the next sample count as a change even if the point has not moved, so a rotation or a
    /// phase switch is redrawn at once.
    /// </summary>
    private bool _force;
    internal bool RotateRequested { get; private set; }
    internal bool AcceptCurrentDirection { get; private set; }
    internal bool HasDirection { get; private set; }

    internal void AdvanceRotation()
    {
        // In the direction phase the offset grows as well, so later cursor-derived angles keep the
        // extra turn; after two presses the block points 180° away from the cursor.
        if (_directionPhase) _directionOffset += Math.PI / 2.0;
        _rotation += Math.PI / 2.0;
        blockReference.Rotation = _rotation;
        RotateRequested = false;
        _force = true;
    }

    internal void BeginDirectionPhase()
    {
        _directionPhase = true;
        _candidate = blockReference.Position;
        HasDirection = false;
        _force = true;
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        RotateRequested = false;
        AcceptCurrentDirection = false;
        JigPromptPointOptions options = new(_directionPhase ? BatchScaleCommand.DirectionMessage : BatchScaleCommand.AnchorMessage)
        {
            BasePoint = blockReference.Position,
            UseBasePoint = _directionPhase,
            UserInputControls = UserInputControls.Accept3dCoordinates | (_directionPhase ? UserInputControls.GovernedByOrthoMode | UserInputControls.NullResponseAccepted : default),
        };
        options.Keywords.Add(BatchScaleCommand.RotateKeyword);
        PromptPointResult result = prompts.AcquirePoint(options);
        if (result.Status == PromptStatus.Keyword)
        {
            RotateRequested = true;
            return SamplerStatus.Cancel;
        }
        if (_directionPhase && result.Status == PromptStatus.None)
        {
            AcceptCurrentDirection = true;
            return SamplerStatus.Cancel;
        }
        if (result.Status != PromptStatus.OK)
        {
            return SamplerStatus.Cancel;
        }
        // Moves under 1e-8 are treated as no change unless a redraw was forced.
        if (!_force && _candidate.DistanceTo(result.Value) < 1e-8)
        {
            return SamplerStatus.NoChange;
        }
        _force = false;
        _candidate = result.Value;
        if (_directionPhase)
        {
            // The offset is measured in the block's own plane. For example, a delta of (0,1) gives
            // an angle of π/2 plus the offset. A cursor on the block's position yields no
            // direction and leaves the rotation unchanged.
            Vector3d delta = (result.Value - blockReference.Position).TransformBy(Matrix3d.WorldToPlane(blockReference.Normal));
            HasDirection = Math.Sqrt((delta.X * delta.X) + (delta.Y * delta.Y)) > 1e-8;
            if (!HasDirection)
            {
                return SamplerStatus.NoChange;
            }
            _rotation = Math.Atan2(delta.Y, delta.X) + _directionOffset;
        }
        return SamplerStatus.OK;
    }

    protected override bool Update()
    {
        if (_directionPhase) blockReference.Rotation = _rotation;
        else blockReference.Position = _candidate;
        return true;
    }
}

internal sealed class BlockPositionJig(BlockReference reference) : EntityJig(reference)
{
    private readonly BlockReference blockReference = reference;
    private Point3d _point;

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        JigPromptPointOptions options = new(BatchScaleCommand.TargetMessage)
        {
            UserInputControls = UserInputControls.Accept3dCoordinates,
        };
        PromptPointResult result = prompts.AcquirePoint(options);
        // A pick more than 1e-7 off the Z=0 plane cancels the jig rather than moving the block.
        if (result.Status != PromptStatus.OK || Math.Abs(result.Value.Z) > 1e-7)
        {
            return SamplerStatus.Cancel;
        }
        if (result.Value.DistanceTo(_point) < 1e-8)
        {
            return SamplerStatus.NoChange;
        }
        _point = result.Value;
        return SamplerStatus.OK;
    }

    protected override bool Update()
    {
        blockReference.Position = _point;
        return true;
    }
}
