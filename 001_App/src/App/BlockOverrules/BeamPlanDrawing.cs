namespace App.BlockOverrules;

/// <summary>Colours of the beam plan drawing and the roles of the bars it draws.</summary>
internal static class BeamPlanDrawing
{
    internal const string DetailColour = "#808080";
    internal const string LabelColour = "#FFFFFF";
    // The roles the beam preview (BeamPreviewScene) gives the same beam sources.
    internal const string LongitudinalRole = "Longitudinal";
    internal const string ShearRole = "Link";
}
