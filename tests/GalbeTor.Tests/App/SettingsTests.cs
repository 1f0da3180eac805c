/*
 * Checks that the settings store round-trips saved settings and that regulation files that cannot
 * be read are refused. Each test instance gets its own temporary subdirectory from the field
 * initialiser, and Dispose deletes it recursively, so files one test writes never reach another.
 * The regulation tests change RegulationRules for the whole process; the test that breaks them
 * puts the earlier configuration error back in its finally block.
 */
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.UI.Parameters;
using GalbeTor.UI.Settings;

namespace GalbeTor.Tests.App;

/// <summary>Regulation activation changes process-wide rules, so these run apart from other tests.</summary>
[CollectionDefinition(nameof(SettingsTests), DisableParallelization = true)]
public class SettingsCollection;

[Collection(nameof(SettingsTests))]
public class SettingsTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("galbetor-settings-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void SettingsSavedAreLoadedBackAndAMissingFileGivesValidStyles()
    {
        // Nothing exists at this path yet, so Load returns the defaults, and every style built
        // from them must validate.
        var path = Path.Combine(folder, "GalbeTor", "settings.json");
        var defaults = GalbeTorSettingsStore.Load(path);
        defaults.DrawingPresentation.Marks(defaults.BarMarks).Validate();
        defaults.DrawingPresentation.DistributionMarks(defaults.DistributionMarks).Validate();
        defaults.DrawingPresentation.Callouts(defaults.SectionCallouts).Validate();
        defaults.DrawingPresentation.Mesh(defaults.MeshDisplay).Validate();
        defaults.DrawingPresentation.Frame(defaults.DrawingFrame).Validate();
        defaults.SlabBars.Validate();
        // The default presentation gives an overall scale of 100 for an argument of 1.
        Assert.Equal(100, defaults.Dimensions.OverallScale(defaults.DrawingPresentation, 1));

        defaults.LengthUnit = DrawingUnit.Centimetre;
        defaults.DrawingWorkspaceVersion = 1;
        defaults.DrawingPresentation = defaults.DrawingPresentation with { ScaleDenominator = 50 };
        // DisplayWidth below turns this stored 12 into 1.2 for the Main role's category, with 10
        // as its argument.
        defaults.ReinforcementWidths["reinforcementBar"] = 12;
        GalbeTorSettingsStore.Save(defaults, path);
        var loaded = GalbeTorSettingsStore.Load(path);
        // A single tuple check confirms the unit, the workspace version and the scale denominator
        // all came back from the file.
        Assert.Equal((DrawingUnit.Centimetre, 1, 50), (loaded.LengthUnit, loaded.DrawingWorkspaceVersion, loaded.DrawingPresentation.ScaleDenominator));
        Assert.Equal(1.2, loaded.DisplayWidth(GalbeTorSettings.CategoryForRole("Main"), 10), 9);
        Assert.Equal(defaults.BarMarks, loaded.BarMarks);
    }

    [Fact(Skip = "Waits on ReinforcementRegulations.Validate's hook roles (Detailing): no rules validate yet")]
    public void RegulationsAreActivatedFromTheStoredProfile()
    {
        new RegulationProfileLibrary(Path.Combine(folder, "regulation-profiles.json"), Path.Combine(folder, "regulations.json"))
            .SaveCopy(new ReinforcementRegulations(), "Site rules");
        Assert.True(RegulationsStore.TryActivate(folder, out var error));
        Assert.Null(error);
        Assert.Equal("Site rules", RegulationRules.Current.Name);
    }

    [Fact]
    public void RegulationsThatCannotBeLoadedAreRefusedWithTheReason()
    {
        var before = RegulationRules.ConfigurationError;
        try
        {
            // Malformed JSON in the profiles file makes activation fail.
            File.WriteAllText(Path.Combine(folder, "regulation-profiles.json"), "{ not json");
            Assert.False(RegulationsStore.TryActivate(folder, out var error));
            // The failure's message becomes the process-wide configuration error, and the
            // exception that Current then throws carries it.
            Assert.Equal(error, RegulationRules.ConfigurationError);
            Assert.Contains(error!, Assert.Throws<InvalidOperationException>(() => RegulationRules.Current).Message);
        }
        finally
        {
            // Restores the error found before the test, so later tests in the process see the
            // regulation state they started with.
            RegulationRules.MarkUnavailable(before!);
        }
    }
}
