/*
 * Chooses the minimum straight end tail by role name. "Rebar" takes 5φ at any accepted angle,
 * "Link" defers to the link hook-tail rules, and any other string, null included, throws.
 */
namespace GalbeTor.Core.Detailing;

/// <summary>Role-specific standard end-zone rules for rebar and link bars.</summary>
public static class Ec2EndHookRules2004
{
    public static string Reference(string role) => role switch
    {
        "Rebar" => "EN 1992-1-1:2004 §8.3(4)",
        "Link" => "EN 1992-1-1:2004 §8.5, Figure 8.5",
        _ => throw new ArgumentException("Role must be Rebar or Link.", nameof(role)),
    };

    /// <summary>
    /// Diameter is checked first, then angle, then role. A 12 mm rebar returns 60 at 90, 135 or
    /// 180, while a 12 mm link returns 120 at 90.
    /// </summary>
    public static double MinimumTailMm(double diameterMm, int angle, string role)
    {
        if (!double.IsFinite(diameterMm) || diameterMm <= 0 || diameterMm > 100)
            throw new ArgumentOutOfRangeException(nameof(diameterMm));
        if (angle is not (90 or 135 or 180)) throw new ArgumentOutOfRangeException(nameof(angle));
        return role switch
        {
            "Rebar" => Ec2DetailingReference2004.BarTailFactor * diameterMm,
            "Link" => Ec2HookTailDetailing2004.MinimumLinkHookTailMm(diameterMm, angle),
            _ => throw new ArgumentException("Role must be Rebar or Link.", nameof(role)),
        };
    }

    /// <summary>
    /// ToArray runs the projection at once, so a bad role throws here, and each call builds a fresh
    /// array.
    /// </summary>
    public static IReadOnlyList<LinkHookTailRow> Catalogue(string role) => Ec2HookTailDetailing2004.Catalogue
        .Select(r => new LinkHookTailRow(
            r.DiameterMm,
            MinimumTailMm(r.DiameterMm, 90, role),
            MinimumTailMm(r.DiameterMm, 135, role),
            MinimumTailMm(r.DiameterMm, 180, role)))
        .ToArray();
}
