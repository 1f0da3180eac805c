namespace App.BlockOverrules;

internal static class WelraTec
{
    internal static class RcFrame
    {
        internal static class UI
        {
            internal static class GalbeTorPalette
            {
                // The role of the bars whose distributions are drawn and restyled.
                internal const string BarDistributionRole = GalbeTor.Core.Persistence.BarCurveDocument.ReinforcementRoleMain;
            }
        }
    }
}
