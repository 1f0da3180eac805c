namespace GalbeTor.UI.Settings;

/// <summary>Layers of the mesh symbols and the schedules.</summary>
internal static class GalbeTorLayers
{
    internal const string MeshSymbol = "GALBETOR_MESH_SYMBOL";
    internal const string Schedule = "GALBETOR_SCHEDULE";
}
