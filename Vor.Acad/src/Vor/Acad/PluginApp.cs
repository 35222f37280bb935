/*
 * Hooks the plugin into AutoCAD's load and unload. Initialize prints a version line to the command
 * line and, unless the host is accoreconsole, adds one large ribbon button bound to the VOR
 * command; Terminate closes the palette through WindowHost. The ribbon code sits in its own
 * non-inlined method, so the console host never compiles it. Commands exposes three commands: VOR
 * opens the window, while VOR_PICK and VOR_SHOW are queued by WindowHost to pick and zoom inside a
 * real command.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;

namespace Vor.Acad
{
    /// <summary>Plugin Bundle entry point. Registers the toolbar button once, when AutoCAD loads.</summary>
    public sealed class PluginApp : IExtensionApplication
    {
        /// <summary>
        /// Each step has its own try/catch, so a failure is swallowed or reported rather than
        /// thrown out of Initialize.
        /// </summary>
        public void Initialize()
        {
            // Loud sign of life in the command line, so "where is the plugin" never needs guessing.
            var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            try
            {
                var version = typeof(PluginApp).Assembly.GetName().Version;
                ed?.WriteMessage($"\nВОР в Excel {version.ToString(3)} загружен. Команда: VOR, вкладка PrilaRel");
            }
            catch (System.Exception) { }

            // accoreconsole has no ribbon, and the command still works without it.
            if (IsConsole()) return;

            // A ribbon failure is reported on the command line with the exception text, and the
            // VOR command stays usable.
            try { RegisterRibbon(); }
            catch (System.Exception ex) { ed?.WriteMessage($"\nPrilaRel: кнопки на ленте недоступны — {ex.Message}"); }
        }

        public void Terminate()
        {
            // CloseAll returns at once when no window is open, and any exception during shutdown
            // is dropped.
            try { WindowHost.CloseAll(); }
            catch (System.Exception) { }
        }

        /// <summary>RibbonServices live in AcMgdFramework.NET.dll, which accoreconsole does not load.
        /// It gets a JIT failure at method entry, so it must never even be attempted there.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RegisterRibbon()
        {
            // Command "VOR" must match the global name in the CommandMethod below. Large = true
            // asks for the big button, for which the 32-unit image is supplied.
            PrilaRel.Shared.Ribbon.PrilaRelRibbon.Register(
                PrilaRel.Shared.Ribbon.PrilaRelRibbon.Sections.Quantities,
                new[]
                {
                    new PrilaRel.Shared.Ribbon.PrilaRelRibbon.ButtonSpec
                    {
                        Id = "PRILAREL_VOR",
                        Text = "ВОР в Excel",
                        Command = "VOR",
                        ToolTipTitle = "ВОР в Excel",
                        ToolTip = "Площади контуров, длины и штриховки по слоям, количество блоков (с разбивкой по атрибутам) — в ячейки вашей книги Excel.",
                        ToolTipExpanded = "Откройте свою ведомость, перетащите слой или блок в ячейку — формулы книги пересчитает Excel. Привязки хранятся в книге: после изменений в чертеже нажмите «Обновить из чертежа». Нужен установленный Microsoft Excel.",
                        Image16 = Icon(16),
                        Image32 = Icon(32),
                        Large = true,
                    },
                });
        }

        /// <summary>
        /// Draws in units of s: a white sheet with a green top band, two horizontal rules and one
        /// vertical rule. For s = 16 the pen is 1 unit wide and the sheet spans 1.6 to 14.4
        /// horizontally and 1.92 to 14.08 vertically.
        /// </summary>
        private static System.Windows.Media.ImageSource Icon(double s)
        {
            // A white sheet with a grid — "fill in this table" at ribbon size. Vector, so it stays crisp.
            var g = new System.Windows.Media.DrawingGroup();
            var green = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x21, 0x73, 0x46));
            var line = new System.Windows.Media.Pen(green, s / 16);
            // The transparent s×s square fixes the drawing's bounds to the full icon, so the inner
            // shapes keep their margins instead of being cropped to their own extent.
            g.Children.Add(new System.Windows.Media.GeometryDrawing(System.Windows.Media.Brushes.Transparent, null,
                new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, s, s))));
            g.Children.Add(new System.Windows.Media.GeometryDrawing(System.Windows.Media.Brushes.White, line,
                new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(s * 0.1, s * 0.12, s * 0.8, s * 0.76))));
            g.Children.Add(new System.Windows.Media.GeometryDrawing(green, null,
                new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(s * 0.1, s * 0.12, s * 0.8, s * 0.2))));
            // Row rules at 50% and 68% of the height, below the band that ends at 32% (0.12 +
            // 0.2).
            foreach (double f in new[] { 0.5, 0.68 })
                g.Children.Add(new System.Windows.Media.GeometryDrawing(null, line,
                    new System.Windows.Media.LineGeometry(new System.Windows.Point(s * 0.1, s * f), new System.Windows.Point(s * 0.9, s * f))));
            // A single column rule at 40% of the width runs from the band's lower edge to the
            // sheet's bottom at 0.88 (0.12 + 0.76).
            g.Children.Add(new System.Windows.Media.GeometryDrawing(null, line,
                new System.Windows.Media.LineGeometry(new System.Windows.Point(s * 0.4, s * 0.32), new System.Windows.Point(s * 0.4, s * 0.88))));
            var image = new System.Windows.Media.DrawingImage(g);
            // Freezing makes the image immutable, so WPF can share it across threads.
            image.Freeze();
            return image;
        }

        /// <summary>True under accoreconsole.exe (screenshot and scripting tooling).</summary>
        internal static bool IsConsole()
        {
            // Compares the current process name by prefix, ignoring case; if the name cannot be
            // read, the host counts as not console.
            try
            {
                return System.Diagnostics.Process.GetCurrentProcess()
                    .ProcessName.StartsWith("accoreconsole", System.StringComparison.OrdinalIgnoreCase);
            }
            catch (System.Exception) { return false; }
        }
    }

    /// <summary>Command-line access.</summary>
    public sealed class Commands
    {
        /// <summary>
        /// Modal command that opens the window, or re-activates it when it is already open.
        /// </summary>
        [CommandMethod("PRILAREL_VOR", "VOR", CommandFlags.Modal)]
        public void Show() => WindowHost.Show();

        /// <summary>
        /// VOR_PICK and VOR_SHOW are sent by WindowHost through SendStringToExecute. NoHistory
        /// keeps them from becoming the command that Enter repeats.
        /// </summary>
        [CommandMethod("PRILAREL_VOR", "VOR_PICK", CommandFlags.NoHistory)]
        public void PickObjects() => WindowHost.PickInCommand();

        [CommandMethod("PRILAREL_VOR", "VOR_SHOW", CommandFlags.NoHistory | CommandFlags.Redraw)]
        public void ShowObjects() => WindowHost.ShowPending();
    }
}
