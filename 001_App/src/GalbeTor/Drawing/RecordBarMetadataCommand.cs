namespace GalbeTor.Drawing;

/// <summary>Application name and version of the older bar XData on lines.</summary>
internal static class RecordBarMetadataCommand
{
    internal const string RegisteredAppName = "GALBETOR_BAR";
    internal const string Version = "1";
}
