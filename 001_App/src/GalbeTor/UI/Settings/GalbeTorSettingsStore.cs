using System.IO;
using System.Text.Json;

namespace GalbeTor.UI.Settings;

/// <summary>Keeps the settings in GalbeTor/settings.json under the user's application data.</summary>
public static class GalbeTorSettingsStore
{
    public static string ApplicationPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalbeTor", "settings.json");

    /// <summary>
    /// A file holding JSON null loads as the defaults; malformed JSON throws from Deserialize.
    /// </summary>
    public static GalbeTorSettings Load() => Load(ApplicationPath);

    public static void Save(GalbeTorSettings settings) => Save(settings, ApplicationPath);

    /// <summary>A missing file gives the defaults.</summary>
    internal static GalbeTorSettings Load(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<GalbeTorSettings>(File.ReadAllText(path)) ?? new() : new();

    internal static void Save(GalbeTorSettings settings, string path)
    {
        // GetFullPath gives a bare or relative file name a containing folder, which is created
        // before the write.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The file is written whole on each save, as indented JSON.
        File.WriteAllText(path, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}
