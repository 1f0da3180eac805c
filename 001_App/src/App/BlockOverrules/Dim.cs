namespace App.BlockOverrules;

/// <summary>Texts of the column formwork dimensions and labels.</summary>
internal static class Dim
{
    internal const string PlanView = " plan";
    internal const string ElevationView = " elevation";
    internal const string TopOfStructure = "Top of structure ";
    internal const string BaseLevel = "Base level ";

    /// <summary>The dimension text: "&lt;&gt;" stands for the measured value.</summary>
    internal static class Number
    {
        internal const string Text = "<>";
    }
}
