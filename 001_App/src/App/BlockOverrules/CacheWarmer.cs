using GalbeTor.UI.Settings;

namespace App.BlockOverrules;

/// <summary>
/// Reads the settings once when the first drawing is attached, so the first grip or draw of an
/// overrule does not pay for the file and the JSON reader.
/// </summary>
internal static class CacheWarmer
{
    internal static void Warm() => GalbeTorSettingsStore.Load();
}
