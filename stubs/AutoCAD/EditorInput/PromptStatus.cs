// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.EditorInput;

public enum PromptStatus
{
    OK,
    Cancel,
    None,
    Keyword,
}

public enum SamplerStatus
{
    OK,
    NoChange,
    Cancel,
}

[Flags]
public enum UserInputControls
{
    GovernedByOrthoMode = 1,
    NullResponseAccepted = 2,
    Accept3dCoordinates = 8,
}
