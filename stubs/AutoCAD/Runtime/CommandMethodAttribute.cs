// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.Runtime;

/// <summary>Marks a method as the command of the given name; SendStringToExecute finds it by this name.</summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class CommandMethodAttribute : Attribute
{
    public CommandMethodAttribute(string globalName) => GlobalName = globalName;

    /// <summary>The flags say how the host runs the command; the stand-in runs every command alike.</summary>
    public CommandMethodAttribute(string globalName, CommandFlags flags) => GlobalName = globalName;

    public string GlobalName { get; }
}

[Flags]
public enum CommandFlags
{
    Redraw = 1,
    UsePickSet = 2,
}
