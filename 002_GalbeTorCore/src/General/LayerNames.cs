using GalbeTor.Core.Persistence;

namespace GalbeTor.Core.General;

/// <summary>Layers of the drawing's reinforcement entities.</summary>
public static class LayerNames
{
    public const string Bar = BarCurveDocument.LayerName;
}
