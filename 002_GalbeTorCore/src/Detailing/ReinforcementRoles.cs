/*
 * Every constant here aliases one of three role values from BarCurveDocument, so a stored role
 * compares equal to the matching constant of any holder.
 */
using GalbeTor.Core.Persistence;

namespace GalbeTor.Core.Detailing;

// Holders of the reinforcement role, which is also the hook-detailing role; BarCurveDocument
// defines the values.

public static class ReinforcementRole
{
    public const string Bar = BarCurveDocument.ReinforcementRoleMain, Longitudinal = BarCurveDocument.LongitudinalRole, Stirrup = BarCurveDocument.TransverseRole;
}

public static class ReinforcementRoles
{
    public const string Bar = BarCurveDocument.ReinforcementRoleMain, LongitudinalBar = BarCurveDocument.LongitudinalRole, Stirrup = BarCurveDocument.TransverseRole;
}

public static class BarReinforcementRoles
{
    /// <summary>
    /// Primary equals ReinforcementRole.Bar.
    /// </summary>
    public const string Primary = BarCurveDocument.ReinforcementRoleMain;
}

public static class BarModelRole
{
    public const string Stirrup = BarCurveDocument.TransverseRole;
}

public static class HookDetailingRoles
{
    /// <summary>
    /// Both hook-detailing holders use the transverse role, so their roles equal
    /// ReinforcementRole.Stirrup.
    /// </summary>
    public const string Default = BarCurveDocument.TransverseRole;
}

public static class BarHookDetailingRoles
{
    public const string Body = BarCurveDocument.TransverseRole;
}
