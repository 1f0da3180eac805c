/*
 * Checks a bundle folder against a fixed list of required files and compares folder trees by
 * relative path and SHA-256 content. Install validates the source and takes a lock file in the
 * destination's parent. It returns early if the destination already matches the source. Otherwise
 * it copies into a staging folder beside the destination and swaps it in with directory moves,
 * keeping the old destination as a backup until the swap succeeds. If the swap fails, the backup
 * is moved back.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace GalbeTor.Core.Deployment;

/// <summary>Publishes a validated bundle atomically.</summary>
public static class BundleInstaller
{
    /// <summary>
    /// Relative paths use '/' separators. Both runtime folders list the same six files, and their
    /// folder names are the strings AutoCadCompatibility.RuntimeForYear returns.
    /// </summary>
    private static readonly string[] Required = {
        "PackageContents.xml", "engine/AutoCAD-25.dll", "engine/AutoCAD-25.1.dll", "engine/AutoCAD-26.dll",
        "runtime/net10.0-windows/GalbeTor.Core.dll",
        "runtime/net10.0-windows/GalbeTor.Geometry.dll", "runtime/net10.0-windows/GalbeTor.Foundation.dll",
        "runtime/net10.0-windows/AutoCAD-25.dll", "runtime/net10.0-windows/AutoCAD-25.1.dll", "runtime/net10.0-windows/AutoCAD-26.dll",
        "runtime/net10.0-windows8.0/GalbeTor.Core.dll",
        "runtime/net10.0-windows8.0/GalbeTor.Geometry.dll", "runtime/net10.0-windows8.0/GalbeTor.Foundation.dll",
        "runtime/net10.0-windows8.0/AutoCAD-25.dll", "runtime/net10.0-windows8.0/AutoCAD-25.1.dll", "runtime/net10.0-windows8.0/AutoCAD-26.dll",
    };

    /// <summary>
    /// Throws InvalidOperationException on the first missing or zero-length file.
    /// </summary>
    public static void Validate(string root)
    {
        foreach (var relative in Required)
        {
            var path = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path) || new FileInfo(path).Length == 0)
                throw new InvalidOperationException("Missing required bundle file: " + relative);
        }

        var package = File.ReadAllText(Path.Combine(root, "PackageContents.xml"));
        // Localized copies are required only when PackageContents.xml contains CurrentUICulture
        // anywhere, matched case-sensitively.
        if (!package.Contains("CurrentUICulture", StringComparison.Ordinal))
            return;

        // Each runtime entry must be mirrored without its runtime/ prefix; for example,
        // runtime/net10.0-windows/GalbeTor.Core.dll must also exist as
        // localization/en-us/net10.0-windows/GalbeTor.Core.dll.
        foreach (var path in Required.Where(p => p.StartsWith("runtime/", StringComparison.Ordinal)))
        {
            var localized = Path.Combine(
                root,
                "localization",
                "en-us",
                path["runtime/".Length..].Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(localized) || new FileInfo(localized).Length == 0)
                throw new InvalidOperationException("Missing required localized CurrentUICulture file: " + localized);
        }
    }

    /// <summary>
    /// An invalid source throws here instead of returning false.
    /// </summary>
    public static bool IsCurrent(string source, string destination)
    {
        Validate(source);
        if (!Directory.Exists(destination))
            return false;

        var sourceFiles = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
        // Equal counts plus a match for every source path means the destination also has no extra
        // files.
        return sourceFiles.Length == Directory.GetFiles(destination, "*", SearchOption.AllDirectories).Length
               && sourceFiles.All(file => SameFile(file, Path.Combine(destination, Path.GetRelativePath(source, file))));
    }

    public static void Install(string source, string destination, Action<string, string>? copyFile = null,
        Action<string, string>? moveDirectory = null)
    {
        source = Path.GetFullPath(source);
        destination = Path.GetFullPath(destination);
        Validate(source);
        // The trailing separator makes the prefix test folder-aware, ignoring case: C:\b and
        // C:\b\new overlap and throw, but C:\b and C:\b2 pass.
        if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase)
            || (destination + Path.DirectorySeparatorChar).StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || (source + Path.DirectorySeparatorChar).StartsWith(destination + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Source and destination must not overlap.");
        copyFile ??= (a, b) => File.Copy(a, b, false);
        moveDirectory ??= Directory.Move;

        var parent = Path.GetDirectoryName(destination)!;
        Directory.CreateDirectory(parent);
        // Opened with FileShare.None and held until return, so a second Install in the same parent
        // cannot open it meanwhile; the currency check below runs under it.
        using var guard = new FileStream(Path.Combine(parent, ".GalbeTor.bundle.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        if (IsCurrent(source, destination))
            return;

        // Fresh GUIDs keep these names apart from leftovers of earlier runs.
        var staging = Path.Combine(parent, ".GalbeTor.bundle.new-" + Guid.NewGuid().ToString("N"));
        var backup = Path.Combine(parent, ".GalbeTor.bundle.old-" + Guid.NewGuid().ToString("N"));
        var replaced = false;
        var published = false;
        try
        {
            Directory.CreateDirectory(staging);
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(staging, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                copyFile(file, target);
                // Rehashing each copy detects a source file that changed between listing and
                // copying.
                if (!SameFile(file, target))
                    throw new IOException("Bundle file changed while staging: " + Path.GetRelativePath(source, file));
            }

            Validate(staging);
            // The staged copy must pass the same checks later applied to the destination.
            if (!IsCurrent(source, staging))
                throw new IOException("Staged bundle does not exactly match its source.");

            // The old bundle is moved aside, not deleted, so the catch below can restore it.
            if (Directory.Exists(destination))
            {
                moveDirectory(destination, backup);
                replaced = true;
            }
            try
            {
                moveDirectory(staging, destination);
                published = true;
            }
            catch (Exception primary)
            {
                // If restoring fails, replaced stays true, so the finally block keeps the backup
                // that the AggregateException names.
                if (replaced)
                {
                    try
                    {
                        moveDirectory(backup, destination);
                        replaced = false;
                    }
                    catch (Exception rollback)
                    {
                        throw new AggregateException("Bundle rollback failed; preserved backup at " + backup,
                            primary, rollback);
                    }
                }
                // Rethrows the original publish error once the old bundle is back.
                throw;
            }
        }
        finally
        {
            // After a successful publish, staging was moved away, so this only clears a failed
            // run.
            RemoveDirectory(staging);
            // The backup is deleted only once the new bundle is in place.
            if (published && replaced)
                RemoveDirectory(backup);
        }
    }

    private static bool SameFile(string a, string b)
    {
        // Only b is checked for existence; unequal lengths return false before any hashing.
        if (!File.Exists(b) || new FileInfo(a).Length != new FileInfo(b).Length)
            return false;
        using var left = File.OpenRead(a);
        using var right = File.OpenRead(b);
        return SHA256.HashData(left).AsSpan().SequenceEqual(SHA256.HashData(right));
    }

    /// <summary>
    /// Swallowing IOException and UnauthorizedAccessException keeps cleanup from replacing an
    /// exception already leaving Install; undeletable folders stay behind.
    /// </summary>
    private static void RemoveDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
