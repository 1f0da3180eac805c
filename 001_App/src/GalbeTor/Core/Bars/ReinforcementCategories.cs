namespace GalbeTor.Core.Bars;

/// <summary>Settings categories (colours, widths, regulations) of the kinds of reinforcement.</summary>
internal static class ReinforcementCategories
{
    internal const string Anchoring = "anchoring";
    internal const string Distribution = "distribution";
    internal const string Mesh = "mesh";
}
