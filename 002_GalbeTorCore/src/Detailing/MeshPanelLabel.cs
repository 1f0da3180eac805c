using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>Immediate-display text.</summary>
public sealed record MeshPanelLabel(string Text, Point2 PositionMm, double AngleDegrees, double HeightMm);
