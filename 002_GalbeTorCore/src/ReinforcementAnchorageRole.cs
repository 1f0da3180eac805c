using GalbeTor.Core.Persistence;

namespace GalbeTor.Core;

/// <summary>Anchorage roles of a bar: a main bar or a link (the reinforcement roles).</summary>
public static class ReinforcementAnchorageRole
{
    public const string Reinforcement = BarCurveDocument.ReinforcementRoleMain;
    public const string StirrupLink = BarCurveDocument.TransverseRole;
}
