using GalbeTor.Core.Persistence;

namespace GalbeTor.Core;

/// <summary>Roles of a bar's anchorage: the bar's own reinforcement role, and the link role its hooks are detailed by.</summary>
public static class ReinforcementAnchorageRole
{
    public const string Reinforcement = BarCurveDocument.ReinforcementRoleMain;
    public const string StirrupLink = "Link";
}
