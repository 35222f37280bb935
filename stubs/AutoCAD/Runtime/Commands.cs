// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Runtime): the plug-in entry point and command registration.
namespace Autodesk.AutoCAD.Runtime;

public interface IExtensionApplication
{
    void Initialize();
    void Terminate();
}

[Flags]
public enum CommandFlags { Modal = 0, Redraw = 4, NoHistory = 0x800000 }

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class CommandMethodAttribute : Attribute
{
    public CommandMethodAttribute(string group, string globalName, CommandFlags flags)
    {
        GroupName = group;
        GlobalName = globalName;
        Flags = flags;
    }

    public string GroupName { get; }
    public string GlobalName { get; }
    public CommandFlags Flags { get; }
}
