// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.Runtime;

/// <summary>The error the host throws, with its status.</summary>
public class Exception : System.Exception
{
    public Exception(ErrorStatus errorStatus) : base(errorStatus.ToString()) => ErrorStatus = errorStatus;

    public Exception(ErrorStatus errorStatus, string message) : base(message) => ErrorStatus = errorStatus;

    public ErrorStatus ErrorStatus { get; }
}

/// <summary>The statuses the stand-in reports.</summary>
public enum ErrorStatus
{
    KeyNotFound,
    DuplicateKey,
    WasErased,
    NullObjectId,
}
