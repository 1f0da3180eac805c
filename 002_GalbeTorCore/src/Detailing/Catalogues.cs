namespace GalbeTor.Core.Detailing;

// Names of catalogue states, report kinds and placement modes.

public static class AreaCatalog
{
    /// <summary>The steel grades the regulations carry, in order: the 500 MPa grades the beam, bar and slab defaults name.</summary>
    public static IEnumerable<string> SupportedSteelGrades { get; } = ["275/500", "B500B", "Fe 500"];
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
