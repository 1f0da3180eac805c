namespace App.BlockOverrules;

/// <summary>Role of the bars whose centre line carries section markers.</summary>
internal static class BarDrawingStandard
{
    internal const string CenterLineRole = GalbeTor.Core.Persistence.BarCurveDocument.ReinforcementRoleMain;
}
