namespace App.BeamOutlines;

internal static partial class SectionCalloutFactory
{
    /// <summary>The kinds of part block linked to a callout, stored in each part's record.</summary>
    private const string Start = "Start", End = "End", Label = "Label";
}
