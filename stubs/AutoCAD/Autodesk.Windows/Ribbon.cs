// Stand-in for AutoCAD's ribbon (Autodesk.Windows in AdWindows.dll): plain objects that hold what is put into them.
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        /// <summary>There is no ribbon outside AutoCAD, so this stays null and ItemInitialized never fires.</summary>
        public static RibbonControl? Ribbon { get; }

        public static event EventHandler<RibbonItemEventArgs>? ItemInitialized { add { } remove { } }
    }

    /// <summary>
    /// Carries no Item, unlike AutoCAD's RibbonItemEventArgs, which names the item that was
    /// initialized.
    /// </summary>
    public class RibbonItemEventArgs : EventArgs { }

    public class RibbonControl
    {
        public RibbonTabCollection Tabs { get; } = new();

        public RibbonTab? FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id);
    }

    public class RibbonTabCollection : Collection<RibbonTab> { }

    public class RibbonPanelCollection : Collection<RibbonPanel> { }

    public class RibbonItemCollection : Collection<RibbonItem> { }

    public class RibbonTab
    {
        public string? Title { get; set; }
        public string? Id { get; set; }
        public RibbonPanelCollection Panels { get; } = new();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource? Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string? Title { get; set; }
        public RibbonItemCollection Items { get; } = new();
    }

    public enum RibbonItemSize { Standard, Large }

    public class RibbonItem
    {
        public string? Id { get; set; }
        public string? Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public ImageSource? Image { get; set; }
        public ImageSource? LargeImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public object? ToolTip { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        public Orientation Orientation { get; set; }
        /// <summary>
        /// Nothing in this stub ever calls the handler, whereas AutoCAD's ribbon executes it when
        /// the button is pressed.
        /// </summary>
        public ICommand? CommandHandler { get; set; }
    }

    public class RibbonToolTip
    {
        public string? Title { get; set; }
        public object? Content { get; set; }
        public object? ExpandedContent { get; set; }
    }
}
