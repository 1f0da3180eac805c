namespace GalbeTor.Core.Detailing;

// Names of catalogue states, report kinds and placement modes.

public static class AreaCatalog
{
    /// <summary>The steel grades the regulations carry, in order.</summary>
    public static IEnumerable<string> SupportedSteelGrades { get; } = ["B500A", "B500B", "B500C"];
}

public static class ValidationStates
{
    public const string Verified = "Verified", Unverified = "Unverified";
}

public static class ReinforcementPdfKinds
{
    public const string BarSchedule = "BarSchedule", BarStatement = "BarStatement", BarRecap = "BarRecap", BarAssembly = "BarAssembly",
        MeshSchedule = "MeshSchedule", MeshOrder = "MeshOrder", MeshRecap = "MeshRecap", Construction = "Construction";
}

public static class SlabBarSourcePlacementMode
{
    public const string Linear = DetailingVocabulary.ModeMesh;
}
