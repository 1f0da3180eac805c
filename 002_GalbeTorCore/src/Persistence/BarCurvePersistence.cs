namespace GalbeTor.Core.Persistence;

/// <summary>Names the bar-curve record gives its parts.</summary>
public static class BarCurvePersistence
{
    public const string ReinforcementBarRole = BarCurveDocument.ReinforcementRoleMain;
}
