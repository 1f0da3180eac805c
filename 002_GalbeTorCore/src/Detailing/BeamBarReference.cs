using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>
/// A reference to an existing bar in the canonical deployment payload.
/// </summary>
public sealed record BeamBarReference(
    BeamBarPlacementKind Kind,
    int Index,
    double FirstMm,
    double SecondMm);
