namespace GalbeTor.Core.General;

/// <summary>Layer of the extracted bar details.</summary>
internal static class LayerNames
{
    internal const string Bar = "GALBETOR_BAR";
}
