/*
 * Tests the bundle installer on fake bundles: Bundle writes a manifest plus engine and per-runtime
 * DLLs, each holding its own path and a version tag, so two bundles differ in content. The test
 * installs one bundle, makes publishing a second one fail, and checks that the first is still
 * current with nothing else left beside it. It then corrupts the manifest and an engine file to
 * test Validate, and maps a release to its runtime folder.
 */
using GalbeTor.Core.Deployment;

namespace GalbeTor.Tests.Core;

public class DeploymentTests
{
    private static string Bundle(string root, string version)
    {
        string[] files = ["PackageContents.xml", "engine/AutoCAD-25.dll", "engine/AutoCAD-25.1.dll", "engine/AutoCAD-26.dll"];
        // Each of the two runtime folders gets the same six assemblies, giving 4 + 12 = 16 files
        // in all.
        foreach (var runtime in new[] { "net10.0-windows", "net10.0-windows8.0" })
            files = [.. files, .. new[] { "GalbeTor.Core.dll", "GalbeTor.Geometry.dll", "GalbeTor.Foundation.dll",
                "AutoCAD-25.dll", "AutoCAD-25.1.dll", "AutoCAD-26.dll" }.Select(f => $"runtime/{runtime}/{f}")];
        foreach (var file in files)
        {
            var path = Path.Combine(root, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, file + " " + version);
        }
        return root;
    }

    [Fact]
    public void ABundleIsValidatedInstalledAndRolledBackWhenPublishingFails()
    {
        var temp = Path.Combine(Path.GetTempPath(), "bundle-" + Guid.NewGuid().ToString("N"));
        var first = Bundle(Path.Combine(temp, "v1"), "1");
        var target = Path.Combine(temp, "installed", "GalbeTor.bundle");
        BundleInstaller.Install(first, target);
        Assert.True(BundleInstaller.IsCurrent(first, target));

        var second = Bundle(Path.Combine(temp, "v2"), "2");
        // moveDirectory stands in for Directory.Move; only the move of a directory whose name
        // contains ".new-" onto the target fails, so every other move the installer makes still
        // runs.
        var failure = Assert.Throws<IOException>(() => BundleInstaller.Install(second, target, moveDirectory: (from, to) =>
        {
            if (to == target && from.Contains(".new-")) throw new IOException("disk full");
            Directory.Move(from, to);
        }));
        Assert.Equal("disk full", failure.Message);
        Assert.True(BundleInstaller.IsCurrent(first, target));
        // After the rollback, the lock file aside, the parent directory must hold only the
        // installed bundle; any other leftover entry fails this check.
        Assert.Equal(["GalbeTor.bundle"], Directory.GetFileSystemEntries(Path.GetDirectoryName(target)!)
            .Select(Path.GetFileName).Where(n => n != ".GalbeTor.bundle.lock"));

        File.WriteAllText(Path.Combine(second, "PackageContents.xml"), "<Package>CurrentUICulture</Package>");
        Assert.Throws<InvalidOperationException>(() => BundleInstaller.Validate(second));
        // Emptying one engine DLL is enough to make the first bundle invalid.
        File.WriteAllText(Path.Combine(first, "engine", "AutoCAD-26.dll"), "");
        Assert.Throws<InvalidOperationException>(() => BundleInstaller.Validate(first));
        // Release 26.0 converts to a year whose runtime folder is net10.0-windows8.0.
        Assert.Equal("net10.0-windows8.0", AutoCadCompatibility.RuntimeForYear(AutoCadCompatibility.YearFromRelease(26, 0)!.Value));
    }
}
