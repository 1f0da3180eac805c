// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>The failures the database reports, as the host's exceptions.</summary>
internal static class Errors
{
    internal static System.Exception NullObjectId() => new Runtime.Exception(ErrorStatus.NullObjectId);

    internal static System.Exception WasErased() => new Runtime.Exception(ErrorStatus.WasErased);

    internal static System.Exception KeyNotFound(string key) => new Runtime.Exception(ErrorStatus.KeyNotFound, key);

    internal static System.Exception DuplicateRecordName(string name) => new Runtime.Exception(ErrorStatus.DuplicateKey, name);
}
