namespace GalbeTor.Core.Detailing;

/// <summary>Distribution modes; the other holders of modes refer to these.</summary>
public static class StirrupDistributionModes
{
    public const string Uniform = "Uniform", MaximumSpacing = "MaximumSpacing", Count = "Count", Custom = "Custom";
}

public static class StirrupDistributionMode
{
    public const string EqualSpacing = StirrupDistributionModes.Uniform, FixedCount = StirrupDistributionModes.Count,
        VariableZones = StirrupDistributionModes.Custom;
}

public static class DistributionMode
{
    public const string HybridZones = StirrupDistributionModes.Custom;
}

/// <summary>Side of the steel relative to a distribution axis.</summary>
public static class PartReferenceSide
{
    public const string Forward = "Forward", Reverse = "Reverse", Centered = "Centered";
}
