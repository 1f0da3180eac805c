namespace GalbeTor.Core.Drawing;

/// <summary>Layer of the section callouts.</summary>
internal static class DrawingLayers
{
    internal const string Section = "GALBETOR_SECTION";
}
