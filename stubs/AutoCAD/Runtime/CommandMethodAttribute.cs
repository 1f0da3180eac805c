// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.Runtime;

/// <summary>Marks a method as the command of the given name; SendStringToExecute finds it by this name.</summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class CommandMethodAttribute : Attribute
{
    public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }

    public CommandMethodAttribute(string globalName, CommandFlags flags)
    {
        GlobalName = globalName;
        Flags = flags;
    }

    public string GlobalName { get; }
    public CommandFlags Flags { get; }
}

[Flags]
public enum CommandFlags
{
    Modal = 0,
    Redraw = 1,
    UsePickSet = 2,
}
