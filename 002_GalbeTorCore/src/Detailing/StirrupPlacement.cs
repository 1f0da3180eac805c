/*
 * Places a transverse stirrup by translation: AnchorMm reads an anchor from a beam envelope, and
 * PlaceAt shifts every segment so that anchor lands on the target.
 */
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;
public static class StirrupPlacement
{
    public static Point2 AnchorMm(BarCurveDocument model)
    {
        model.Validate();
        if (model.ReinforcementRole != BarCurveDocument.TransverseRole) throw new ArgumentException("Only beam stirrups can be placed in a section.");
        // The envelope is built from a copy with the outline shown and cover defaulting to 25 mm.
        var envelope = StirrupBeamEnvelope.Create(model with { ShowBeamOutline = true, NominalCoverMm = model.NominalCoverMm ?? 25 });
        return envelope.PlacementAnchorMm ?? envelope.Corners[0];
    }

    public static BarCurveDocument PlaceAt(BarCurveDocument model, Point2 targetMm)
    {
        if (!double.IsFinite(targetMm.X) || !double.IsFinite(targetMm.Y)) throw new ArgumentException("The target position must be finite.");
        var anchor = AnchorMm(model);
        // Example: anchor (100, 40) and target (300, 40) give a shift of (200, 0).
        var moved = new Point2(targetMm.X - anchor.X, targetMm.Y - anchor.Y);
        var result = model with { Segments = StirrupShapeFactory.Transform(model.Segments, moved, 0) };
        result.Validate();
        return result;
    }
}
