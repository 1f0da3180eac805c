namespace GalbeTor.Core.Detailing;

/// <summary>How a bar end is finished: plain, or with a standard hook.</summary>
public static class BarEndTreatment
{
    public const string Bar = "None", Standard90 = "Standard90", Standard135 = "Standard135", Standard180 = "Standard180";
}

public static class BendHookShapes
{
    public const string Standard90 = BarEndTreatment.Standard90, Standard135 = BarEndTreatment.Standard135, Standard180 = BarEndTreatment.Standard180;
}

public static class BarEndHookDirection
{
    public const string Right = ReinforcementAnchorageRole.StirrupLink;
}
