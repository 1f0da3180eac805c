namespace App.BlockOverrules;

/// <summary>Colours of the beam plan drawing and the roles of the bars it draws.</summary>
internal static class BeamPlanDrawing
{
    internal const string DetailColour = "#808080";
    internal const string LabelColour = "#FFFFFF";
    internal const string LongitudinalRole = GalbeTor.Core.Persistence.BarCurveDocument.LongitudinalRole;
    internal const string ShearRole = GalbeTor.Core.Persistence.BarCurveDocument.TransverseRole;
}
