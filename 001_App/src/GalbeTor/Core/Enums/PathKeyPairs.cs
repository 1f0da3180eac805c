namespace GalbeTor.Core.Enums;

/// <summary>Settings key of the mesh display width and colour.</summary>
internal static class PathKeyPairs
{
    // The category the settings restyle reads the mesh colour under.
    internal const string Width = GalbeTor.Core.Bars.ReinforcementCategories.Mesh;
}
