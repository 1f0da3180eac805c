using GalbeTor.Core.Persistence;

namespace GalbeTor.Core.Detailing;

// Holders of the reinforcement role; BarCurveDocument defines its values. Hook-detailing roles
// are the rule roles of Ec2EndHookRules2004 ("Rebar", "Link"), held by ReinforcementAnchorageRole.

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
    public const string Primary = BarCurveDocument.ReinforcementRoleMain;
}

public static class BarModelRole
{
    public const string Stirrup = BarCurveDocument.TransverseRole;
}

public static class HookDetailingRoles
{
    public const string Default = ReinforcementAnchorageRole.StirrupLink;
}

public static class BarHookDetailingRoles
{
    public const string Body = ReinforcementAnchorageRole.StirrupLink;
}
