/*
 * Looks up one verified standard profile by its exact ordinal id among the profiles that
 * VerifiedStandardProfiles returns for a jurisdiction and an optional assessment date. A blank id
 * or a profile that is not found raises an exception.
 */
using GalbeTor.Core.Versioning;

namespace GalbeTor.Database;

public sealed class ProjectStandardResolver(string databasePath)
{
    public VerifiedStandardProfile Resolve(string jurisdiction, string profileId, DateOnly? assessmentDate = null)
    {
        if (string.IsNullOrWhiteSpace(profileId))
        {
            throw new ArgumentException("Projekto standarto profilis nepasirinktas.", nameof(profileId));
        }

        // SingleOrDefault throws if more than one profile shares the id. If no profile matches,
        // the result is null and the method throws InvalidOperationException.
        return new VerifiedStandardProfiles(databasePath).ForJurisdiction(jurisdiction, assessmentDate)
                   .SingleOrDefault(p => string.Equals(p.ProfileId, profileId, StringComparison.Ordinal))
               ?? throw new InvalidOperationException(
                   "Pasirinktas standarto profilis negalioja subjurisdikcijai, datai arba siūlomoms ribinėms būsenoms.");
    }
}
