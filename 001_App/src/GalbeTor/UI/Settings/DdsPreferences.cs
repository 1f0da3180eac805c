namespace GalbeTor.UI.Settings;

/// <summary>The metric drawing unit, whose dimensions show three decimals.</summary>
internal static class DdsPreferences
{
    internal const string Metric = GalbeTor.Core.Detailing.DrawingUnit.Metre;
}
