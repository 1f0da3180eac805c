namespace App.BlockOverrules;

/// <summary>Name prefixes of the bar section symbol blocks.</summary>
internal static class BarSectionMarkCatalog
{
    internal const string Prefix = "GALBETOR_BAR_SECTION_";
    internal const string ArrayPrefix = "GALBETOR_BAR_SECTION_ARRAY_";
}
