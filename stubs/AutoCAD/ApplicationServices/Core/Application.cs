// Stand-in for AutoCAD's Autodesk.AutoCAD.ApplicationServices.Core.Application: one process-wide state.
using Autodesk.AutoCAD.Windows;

namespace Autodesk.AutoCAD.ApplicationServices.Core;

public static class Application
{
    /// <summary>A small fixed table: INSUNITS 4 (millimetres), COLORTHEME 0 (dark), as in a new metric drawing.</summary>
    private static readonly Dictionary<string, object> Variables = new(StringComparer.OrdinalIgnoreCase)
    {
        ["INSUNITS"] = (short)4,
        ["COLORTHEME"] = (short)0,
    };

    public static DocumentCollection DocumentManager { get; } = new();

    public static Window MainWindow { get; } = new();

    /// <summary>Nothing here changes a system variable, so this never fires.</summary>
    public static event EventHandler<SystemVariableChangedEventArgs>? SystemVariableChanged { add { } remove { } }

    public static object GetSystemVariable(string name) => Variables[name];

    public static void ShowModelessWindow(System.Windows.Window window) => window.Show();
}
