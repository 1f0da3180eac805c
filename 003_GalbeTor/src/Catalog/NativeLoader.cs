/*
 * Loads the bundled native SQLite library at most once per process and wires it into SQLitePCL.
 * EnsureInitialized forces a Lazy whose factory finds and loads the file, points the provider
 * assembly's e_sqlite3 imports at that handle, then sets the provider. Later calls return at once,
 * and a failure is cached and rethrown on every later call.
 */
using System.IO;
using System.Runtime.InteropServices;
using SQLitePCL;

namespace Catalog;

/// <summary>
/// Loads the native SQLite library from the runtimes/{rid}/native subfolder next to the assembly, or
/// from the assembly folder itself, and registers the e_sqlite3 provider.
/// </summary>
internal static class NativeLoader
{
    internal static void EnsureInitialized()
    {
        _ = Initialized.Value;
    }

    private static nint ResolveAndLoad()
    {
        var assemblyDirectory = Path.GetDirectoryName(typeof(NativeLoader).Assembly.Location)
            ?? throw new DllNotFoundException("Не удалось определить папку сборки GalbeTor.Database.");
        var platform = OperatingSystem.IsWindows() ? "win"
            : OperatingSystem.IsLinux() ? "linux" : "osx";
        var architecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        var fileName = OperatingSystem.IsWindows() ? "e_sqlite3.dll" : OperatingSystem.IsMacOS() ? "libe_sqlite3.dylib" : "libe_sqlite3.so";
        // Searched in order: the exact runtime identifier folder, then a folder built from
        // platform and lowercased architecture (linux-x64 on a 64-bit Linux process), then the
        // assembly folder itself.
        string[] candidates =
        [
            Path.Combine(assemblyDirectory, "runtimes", RuntimeInformation.RuntimeIdentifier, "native", fileName),
            Path.Combine(assemblyDirectory, "runtimes", platform + "-" + architecture, "native", fileName),
            Path.Combine(assemblyDirectory, fileName)
        ];
        // When the runtime identifier equals the built name, Distinct keeps the error message from
        // listing one path twice.
        var distinct = candidates.Distinct().ToArray();
        var path = distinct.FirstOrDefault(File.Exists)
            ?? throw new DllNotFoundException($"Не найдена библиотека SQLite для {platform}-{architecture}. Проверены пути: {string.Join("; ", distinct)}");
        try
        {
            return NativeLibrary.Load(path);
        }
        catch (Exception exception) when (exception is DllNotFoundException or BadImageFormatException)
        {
            throw new DllNotFoundException($"Не удалось загрузить библиотеку SQLite '{path}' для {platform}-{architecture}: {exception.Message}", exception);
        }
    }

    private static readonly Lazy<bool> Initialized = new(() =>
    {
        var native = ResolveAndLoad();
        // Returning zero for any other name lets the runtime fall back to its default lookup.
        NativeLibrary.SetDllImportResolver(typeof(SQLite3Provider_e_sqlite3).Assembly, (name, _, _) =>
            name == "e_sqlite3" ? native : nint.Zero);
        raw.SetProvider(new SQLite3Provider_e_sqlite3());
        return true;
    });
}
