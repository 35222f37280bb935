// Stand-in for AutoCAD's main window (Autodesk.AutoCAD.Windows.Window): there is no screen, so there is nothing to focus.
namespace Autodesk.AutoCAD.Windows;

public class Window
{
    internal Window() { }

    public void Focus() { }
}
