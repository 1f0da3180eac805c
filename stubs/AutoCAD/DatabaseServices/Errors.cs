// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>The failures the database reports.</summary>
internal static class Errors
{
    internal static System.Exception NullObjectId() => new InvalidOperationException("eNullObjectId");

    internal static System.Exception WasErased() => new InvalidOperationException("eWasErased");

    internal static System.Exception KeyNotFound(string key) => new InvalidOperationException("eKeyNotFound: " + key);

    internal static System.Exception DuplicateRecordName(string name) => new InvalidOperationException("eDuplicateRecordName: " + name);
}
