// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.Runtime;

/// <summary>What a plug-in's start class offers the host: called once on load and once on exit.</summary>
public interface IExtensionApplication
{
    void Initialize();
    void Terminate();
}
