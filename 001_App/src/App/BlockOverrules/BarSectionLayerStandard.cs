namespace App.BlockOverrules;

/// <summary>Layer of the bar section symbols.</summary>
internal static class BarSectionLayerStandard
{
    internal const string LayerName = "GALBETOR_BAR_SECTION";
}
