// Stand-in for AutoCAD's Autodesk.AutoCAD.ApplicationServices.Application: forwards to Core.Application, which holds the state.
namespace Autodesk.AutoCAD.ApplicationServices;

public static class Application
{
    public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
}

public class SystemVariableChangedEventArgs : EventArgs
{
    public SystemVariableChangedEventArgs(string name) => Name = name;

    public string Name { get; }
}
