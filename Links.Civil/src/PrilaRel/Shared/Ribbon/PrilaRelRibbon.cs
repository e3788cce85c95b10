/*
 * Builds the shared PrilaRel ribbon tab that several plug-ins put buttons on. Register adds the
 * buttons at once when the ribbon exists; otherwise it hooks ComponentManager.ItemInitialized,
 * adds them on the first event that finds a ribbon, and then unhooks. Add finds or creates the tab
 * by its fixed id and the panel by its section title, then appends each button or replaces the one
 * with the same Id. Each button sends its command string to the drawing that is active when it is
 * clicked.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Windows;
using Obbeto.Civil.Infrastructure;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace PrilaRel.Shared.Ribbon
{
    /// <summary>
    /// Общая вкладка ленты «PrilaRel»: each plug-in puts its buttons on the panel of its section.
    /// </summary>
    public static class PrilaRelRibbon
    {
        public enum Sections { Data }

        public sealed class ButtonSpec
        {
            /// <summary>A later button with the same Id replaces the earlier one.</summary>
            public string Id { get; set; }
            public string Text { get; set; }
            /// <summary>Command run in the active drawing, e.g. "LS".</summary>
            public string Command { get; set; }
            public string ToolTipTitle { get; set; }
            public string ToolTip { get; set; }
            public string ToolTipExpanded { get; set; }
            public ImageSource Image16 { get; set; }
            public ImageSource Image32 { get; set; }
            public bool Large { get; set; }
        }

        /// <summary>Adds the buttons now, or once the host has created its ribbon.</summary>
        public static void Register(Sections section, ButtonSpec[] buttons)
        {
            if (ComponentManager.Ribbon != null)
            {
                Add(ComponentManager.Ribbon, section, buttons);
                return;
            }
            // Declared before it is assigned so the lambda can remove itself; the buttons are
            // added once even though ItemInitialized fires for many items.
            EventHandler<RibbonItemEventArgs> wait = null;
            wait = (s, e) =>
            {
                if (ComponentManager.Ribbon == null) return;
                ComponentManager.ItemInitialized -= wait;
                Add(ComponentManager.Ribbon, section, buttons);
            };
            ComponentManager.ItemInitialized += wait;
        }

        private static void Add(RibbonControl ribbon, Sections section, ButtonSpec[] buttons)
        {
            RibbonTab tab = ribbon.Tabs.FirstOrDefault(t => t.Id == "PRILAREL_TAB");
            if (tab == null) ribbon.Tabs.Add(tab = new RibbonTab { Id = "PRILAREL_TAB", Title = "PrilaRel" });
            // Data is titled «Данные»; any other section would be titled by its enum name.
            string title = section == Sections.Data ? "Данные" : section.ToString();
            // Panels are matched by title, so plug-ins registering the same section share one
            // panel.
            RibbonPanel panel = tab.Panels.FirstOrDefault(p => p.Source.Title == title);
            if (panel == null) tab.Panels.Add(panel = new RibbonPanel { Source = new RibbonPanelSource { Title = title } });
            foreach (ButtonSpec s in buttons)
            {
                // "\x3\x3" cancels a running command; "_" asks for the command by its global name.
                string command = "\x3\x3_" + s.Command + " ";
                // CommandParameter holds the same string the handler sends; with no active drawing
                // a click does nothing.
                var button = new RibbonButton
                {
                    Id = s.Id, Text = s.Text, ShowText = true, ShowImage = true,
                    Image = s.Image16, LargeImage = s.Image32,
                    Size = s.Large ? RibbonItemSize.Large : RibbonItemSize.Standard,
                    Orientation = s.Large ? Orientation.Vertical : Orientation.Horizontal,
                    CommandParameter = command,
                    CommandHandler = new RelayCommand(() => Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(command, true, false, false)),
                    ToolTip = new RibbonToolTip { Title = s.ToolTipTitle, Content = s.ToolTip, ExpandedContent = s.ToolTipExpanded }
                };
                // With no item of this Id, FirstOrDefault gives null and IndexOf gives -1, so the
                // button is appended; otherwise it takes the old button's position.
                int at = panel.Source.Items.IndexOf(panel.Source.Items.FirstOrDefault(i => i.Id == s.Id));
                if (at < 0) panel.Source.Items.Add(button);
                else panel.Source.Items[at] = button;
            }
        }
    }
}
