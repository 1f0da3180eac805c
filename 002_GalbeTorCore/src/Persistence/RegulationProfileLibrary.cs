/*
 * Keeps a JSON library of named reinforcement regulation profiles and the id of the selected one.
 * The reserved id ec2-reference stands for the built-in default regulations, which are never
 * stored as a profile. Load reads and upgrades the file, or builds a library from a legacy
 * single-rules file. The mutating methods other than Recover reload the library, change an
 * immutable copy and write it back through Save, which validates before writing. Read failures
 * surface as InvalidOperationException, and validation failures on save surface as
 * ArgumentException.
 */
using System.Linq;
using System.Text.Json;
using GalbeTor.Core.Detailing;

namespace GalbeTor.Core.Persistence;

public sealed class RegulationProfileLibrary(string path, string legacyPath)
{
    public const string BaseId = "ec2-reference";
    public RegulationProfileLibraryData Load()
    {
        if (!File.Exists(path))
        {
            // With neither file present, the library is empty and the built-in profile is active.
            if (!File.Exists(legacyPath)) return new(BaseId, []);
            // A legacy file becomes one profile that is also made active; this result exists only
            // in memory until something calls Save.
            var migratedId = "legacy-migrated";
            return new(migratedId, [new SavedRegulationProfile(migratedId, new ReinforcementRegulationsFile(legacyPath).Load())]);
        }
        try
        {
            var loaded = JsonSerializer.Deserialize<RegulationProfileLibraryData>(File.ReadAllText(path))
                ?? throw new ArgumentException("規定ライブラリのJSONが不正です。");
            // Null profiles or null rules are rejected here because the upgrade step below
            // dereferences each Rules.
            if (loaded.Profiles == null || loaded.Profiles.Any(p => p == null || p.Rules == null))
                throw new ArgumentException("規定プロファイルが不正です。");
            var data = loaded with
            {
                Profiles = loaded.Profiles?.Select(p => p with { Rules = p.Rules.UpgradeStoredVersion() }).ToArray()
            };
            Validate(data);
            return data;
        }
        catch (Exception error) when (error is JsonException or ArgumentException)
        {
            throw new InvalidOperationException("規定ライブラリを読み込めません: " + error.Message, error);
        }
    }

    /// <summary>
    /// Single throws when the active id matches no profile, which Validate rules out for data that
    /// came through Load or Save.
    /// </summary>
    public static ReinforcementRegulations Active(RegulationProfileLibraryData data) =>
        data.ActiveId == BaseId ? new ReinforcementRegulations() :
        data.Profiles.Single(p => p.Id == data.ActiveId).Rules;

    public void Save(RegulationProfileLibraryData data)
    {
        Validate(data);
        var destination = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // Writing to a uniquely named sibling and then moving it over the target leaves the
        // destination with either the old JSON or the complete new JSON; the finally removes the
        // temp file if writing or moving fails.
        var temp = destination + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, destination, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public RegulationProfileLibraryData SaveCopy(ReinforcementRegulations rules, string name)
    {
        var data = Load();
        name = name.Trim();
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("規定名が空です。");
        // Names are compared ignoring case, against the stored profiles and against the default
        // regulations' name, so a copy cannot shadow the built-in profile.
        if (data.Profiles.Any(p => p.Rules.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ||
            name.Equals(new ReinforcementRegulations().Name, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("同じ名前の規定が既に使用されています。");
        rules = rules with { Name = name };
        rules.Validate();
        var id = Guid.NewGuid().ToString("N");
        // The new profile's id is also passed as ActiveId, so the copy is selected as well as
        // saved.
        data = new(id, [.. data.Profiles, new SavedRegulationProfile(id, rules)]);
        Save(data);
        return data;
    }

    public void SaveActive(ReinforcementRegulations rules)
    {
        var data = Load();
        // The built-in profile is not stored, so there is nothing to overwrite.
        if (data.ActiveId == BaseId) throw new InvalidOperationException("基準規定は変更できません。");
        rules.Validate();
        Save(data with { Profiles = data.Profiles.Select(p => p.Id == data.ActiveId ? p with { Rules = rules } : p).ToArray() });
    }

    public string Recover(ReinforcementRegulations rules)
    {
        rules.Validate();
        string? backup = null;
        if (File.Exists(path))
        {
            // The unreadable file is copied rather than moved, then overwritten by a library
            // holding only the given rules under the id recovered, which is also made active.
            backup = Path.GetFullPath(path) + ".corrupt-" + Guid.NewGuid().ToString("N");
            File.Copy(path, backup);
        }
        var recoveredId = "recovered";
        Save(new(recoveredId, [new SavedRegulationProfile(recoveredId, rules)]));
        return backup!;
    }

    /// <summary>
    /// An unknown id is caught by Validate inside Save, which throws ArgumentException and leaves
    /// the file unchanged.
    /// </summary>
    public void Select(string id) { var data = Load(); Save(data with { ActiveId = id }); }

    private static void Validate(RegulationProfileLibraryData data)
    {
        if (data.Profiles == null || data.Profiles.Any(p => p == null || string.IsNullOrWhiteSpace(p.Id) || p.Id == BaseId || p.Rules == null) ||
            data.Profiles.Select(p => p.Id).Distinct().Count() != data.Profiles.Length)
            throw new ArgumentException("規定プロファイルIDが不正または重複しています。");
        // Names collide when they are equal after trimming and upper-casing, so "Beam A" and "beam
        // a " count as duplicates.
        if (data.Profiles.Select(p => p.Rules.Name.Trim().ToUpperInvariant()).Distinct().Count() != data.Profiles.Length)
            throw new ArgumentException("規定プロファイル名が重複しています。");
        foreach (var p in data.Profiles) p.Rules.Validate();
        // ActiveId must be either the built-in id or the id of a stored profile.
        if (data.ActiveId != BaseId && !data.Profiles.Any(p => p.Id == data.ActiveId))
            throw new ArgumentException("選択中の規定プロファイルが見つかりません。");
    }
}
