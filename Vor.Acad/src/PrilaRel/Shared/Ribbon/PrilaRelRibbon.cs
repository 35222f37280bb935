using System.Collections.Generic;
using System.Linq;
using Autodesk.Windows;
using Obbeto.Civil.Infrastructure;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace PrilaRel.Shared.Ribbon
{
    /// <summary>The PrilaRel tab on AutoCAD's ribbon: one panel per section, one button per spec.</summary>
    internal static class PrilaRelRibbon
    {
        private const string TabId = "PRILAREL";

        /// <summary>Panel titles.</summary>
        public static class Sections
        {
            public const string Quantities = "Объёмы";
        }

        public sealed class ButtonSpec
        {
            public string Id { get; set; } = "";
            public string Text { get; set; } = "";
            /// <summary>Command name without the leading underscore.</summary>
            public string Command { get; set; } = "";
            public string ToolTipTitle { get; set; } = "";
            public string ToolTip { get; set; } = "";
            public string ToolTipExpanded { get; set; } = "";
            public System.Windows.Media.ImageSource? Image16 { get; set; }
            public System.Windows.Media.ImageSource? Image32 { get; set; }
            public bool Large { get; set; }
        }

        /// <summary>Runs on AutoCAD's UI thread. If AutoCAD has not built its ribbon yet, the buttons
        /// are added as soon as it appears.</summary>
        public static void Register(string section, IEnumerable<ButtonSpec> buttons)
        {
            if (ComponentManager.Ribbon != null) { Add(ComponentManager.Ribbon, section, buttons); return; }
            EventHandler<RibbonItemEventArgs>? pending = null;
            pending = (s, e) =>
            {
                if (ComponentManager.Ribbon == null) return;
                ComponentManager.ItemInitialized -= pending;
                Add(ComponentManager.Ribbon, section, buttons);
            };
            ComponentManager.ItemInitialized += pending;
        }

        private static void Add(RibbonControl ribbon, string section, IEnumerable<ButtonSpec> buttons)
        {
            var tab = ribbon.FindTab(TabId);
            if (tab == null) ribbon.Tabs.Add(tab = new RibbonTab { Title = "PrilaRel", Id = TabId });
            var source = tab.Panels.Select(p => p.Source).FirstOrDefault(s => s?.Title == section);
            if (source == null) tab.Panels.Add(new RibbonPanel { Source = source = new RibbonPanelSource { Title = section } });
            foreach (var spec in buttons)
            {
                // A second registration (e.g. the plug-in loaded twice) must not add the button again.
                if (source.Items.Any(i => i.Id == spec.Id)) continue;
                // Same form as the commands WindowHost sends: underscore for the English name, space to submit.
                string command = "_" + spec.Command + " ";
                source.Items.Add(new RibbonButton
                {
                    Id = spec.Id,
                    Text = spec.Text,
                    ShowText = true,
                    ShowImage = true,
                    Image = spec.Image16,
                    LargeImage = spec.Image32,
                    Size = spec.Large ? RibbonItemSize.Large : RibbonItemSize.Standard,
                    // A large button puts its text under the image, a small one beside it.
                    Orientation = spec.Large ? System.Windows.Controls.Orientation.Vertical : System.Windows.Controls.Orientation.Horizontal,
                    ToolTip = new RibbonToolTip { Title = spec.ToolTipTitle, Content = spec.ToolTip, ExpandedContent = spec.ToolTipExpanded },
                    CommandHandler = new RelayCommand(
                        () => Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(command, true, false, false), null),
                });
            }
        }
    }
}
