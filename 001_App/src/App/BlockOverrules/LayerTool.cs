namespace App.BlockOverrules;

/// <summary>Layer of the beam view entities.</summary>
internal static class LayerTool
{
    internal const string Layer = "GALBETOR_BEAM_VIEW";
}
