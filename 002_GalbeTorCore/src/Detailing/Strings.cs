/*
 * Looks up beam detailing texts. Get checks a key against a fixed table and returns the key itself
 * when the key is not there, so only four keys are replaced, by a side, a role or a mode value.
 * The constants are fragments that generated beam view labels join together.
 */
using GalbeTor.Core.Persistence;

namespace GalbeTor.Core.Detailing;

/// <summary>Keys of the beam detailing texts.</summary>
public static class Key
{
    /// <summary>
    /// Each key is its own name through nameof, so a key without a table entry comes back
    /// unchanged; for example, Get(BeamEditHistoryNoUndoStateError) returns
    /// "BeamEditHistoryNoUndoStateError".
    /// </summary>
    public const string BeamCuts = nameof(BeamCuts), BeamDetailingRoleStirrup = nameof(BeamDetailingRoleStirrup),
        BeamDistributionLongitudinalAxisError = nameof(BeamDistributionLongitudinalAxisError),
        BeamDistributionSelectionMissingError = nameof(BeamDistributionSelectionMissingError),
        BeamEditHistoryCorruptedSnapshotError = nameof(BeamEditHistoryCorruptedSnapshotError),
        BeamEditHistoryNoRedoStateError = nameof(BeamEditHistoryNoRedoStateError),
        BeamEditHistoryNoUndoStateError = nameof(BeamEditHistoryNoUndoStateError),
        BeamIndependentCutOriginsMismatchError = nameof(BeamIndependentCutOriginsMismatchError),
        BeamIndependentDetailingOriginsFiniteError = nameof(BeamIndependentDetailingOriginsFiniteError),
        StirrupDistributionCountMode = nameof(StirrupDistributionCountMode), StirrupDistributionRangeMode = nameof(StirrupDistributionRangeMode);
}

/// <summary>
/// Beam detailing texts by key, and the texts of generated beam views. Keys that name a side, a
/// mode or a role give that value; any other key is its own text.
/// </summary>
public static class Strings
{
    /// <summary>
    /// The comparison is ordinal, so lookups are case-sensitive: "beamcuts" misses the table and is
    /// returned as it was given.
    /// </summary>
    private static readonly Dictionary<string, string> Values = new(StringComparer.Ordinal)
    {
        [Key.BeamCuts] = PartReferenceSide.Centered,
        [Key.BeamDetailingRoleStirrup] = BarCurveDocument.TransverseRole,
        [Key.StirrupDistributionCountMode] = StirrupDistributionModes.Count,
        [Key.StirrupDistributionRangeMode] = StirrupDistributionModes.Custom,
    };

    /// <summary>
    /// A null key throws ArgumentNullException from TryGetValue instead of falling through to the
    /// key.
    /// </summary>
    public static string Get(string key) => Values.TryGetValue(key, out var value) ? value : key;

    /// <summary>
    /// The fragments carry their own leading or trailing spaces, so they join by plain
    /// concatenation without any added separators.
    /// </summary>
    public const string GeneratedTypicalStirrup = "Typical stirrup ", GeneratedAtSeparator = " @ ", GeneratedUnitSuffixSeparator = " ",
        GeneratedLapRequired = " lap required", GeneratedEnvelopeSuffix = " envelope", GeneratedSectionSuffix = " section ",
        GeneratedSectionScaleSuffix = " scale 1:", GripMoveValidationReject = "Grip move rejected: ";

    /// <summary>
    /// For example, batch 'B' gives " batch B".
    /// </summary>
    public static string GeneratedLapBatchSuffix(char batch) => " batch " + batch;
}
