/*
 * Reads and writes a single set of reinforcement regulations as one JSON file. Load returns the
 * default regulations when the file is absent; otherwise it upgrades the stored version and
 * validates it. JSON, argument and file-access errors are wrapped in an InvalidOperationException
 * that names the path. Save and Recover validate first and then replace the file through a
 * temporary sibling.
 */
using System.Text.Json;
using GalbeTor.Core.Detailing;

namespace GalbeTor.Core.Persistence;

public sealed class ReinforcementRegulationsFile(string path)
{
    public ReinforcementRegulations Load()
    {
        if (!File.Exists(path)) return new();
        try
        {
            var loaded = JsonSerializer.Deserialize<ReinforcementRegulations>(File.ReadAllText(path))
                ?? throw new ArgumentException("規定ファイルが空です。");
            var rules = loaded.UpgradeStoredVersion();
            rules.Validate();
            return rules;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException("規定ファイル「" + path + "」を開けません: " + ex.Message, ex);
        }
    }

    public void Save(ReinforcementRegulations rules)
    {
        rules.Validate();
        var destination = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // Move with overwrite replaces the target in one step, so a failed write leaves the
        // previous file in place; the finally deletes any leftover temp file.
        var temp = destination + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(rules, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, destination, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>Preserve unreadable settings and replace them with the given rules.</summary>
    public string Recover(ReinforcementRegulations rules)
    {
        rules.Validate();
        string? backup = null;
        if (File.Exists(path))
        {
            // The UTC timestamp and the GUID keep repeated recoveries from colliding with an
            // earlier backup.
            backup = Path.GetFullPath(path) + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N");
            File.Copy(path, backup);
        }
        Save(rules);
        return backup!;
    }
}
