namespace App.BlockOverrules;

/// <summary>Role of the bars whose centre line carries section markers.</summary>
internal static class BarDrawingStandard
{
    // The role BarSectionProjection.FromBar requires of a bar it draws a section of.
    internal const string CenterLineRole = "MainSteel";
}
