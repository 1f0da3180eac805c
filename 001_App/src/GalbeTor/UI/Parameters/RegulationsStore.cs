using System.IO;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;

namespace GalbeTor.UI.Parameters;

/// <summary>
/// The regulation profiles in GalbeTor/ under the user's application data: the profile library,
/// and the single rules file an older version kept, which the library migrates when it has no file.
/// </summary>
public static class RegulationsStore
{
    public static string ApplicationFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalbeTor");

    /// <summary>
    /// Activates the active profile's rules; when they can't be loaded, marks the rules unavailable
    /// with the reason and returns it.
    /// </summary>
    public static bool TryActivate(out string? error) => TryActivate(ApplicationFolder, out error);

    internal static bool TryActivate(string folder, out string? error)
    {
        try
        {
            var library = new RegulationProfileLibrary(
                Path.Combine(folder, "regulation-profiles.json"), Path.Combine(folder, "regulations.json"));
            RegulationRules.Activate(RegulationProfileLibrary.Active(library.Load()));
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            RegulationRules.MarkUnavailable(error);
            return false;
        }
    }
}
