namespace App.BlockOverrules;

internal static class WelraTec
{
    internal static class RcFrame
    {
        internal static class UI
        {
            internal static class GalbeTorPalette
            {
                // The role the settings restyle gives a distribution owned by a bar curve.
                internal const string BarDistributionRole = GalbeTor.Core.Persistence.BarCurveDocument.ReinforcementRoleMain;
            }
        }
    }
}
