namespace GalbeTor.Core.Bars;

/// <summary>Categories of reinforcement that have their own regulations page and colour.</summary>
public static class ReinforcementCategories
{
    public const string Anchoring = "Anchoring", Distribution = "Distribution", Mesh = "Mesh";
}
