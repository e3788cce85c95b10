using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Windows;
using HostApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace PrilaRel.Shared.Ribbon
{
    /// <summary>
    /// The shared ribbon tab «PrilaRel». Each plug-in adds its buttons to a panel of that tab, one
    /// panel per section. A button whose Id is already on the tab is replaced, so registering twice
    /// does not double it. Before the host has created its ribbon the buttons wait and are added
    /// as soon as it exists.
    /// </summary>
    public static class PrilaRelRibbon
    {
        /// <summary>Panels of the tab.</summary>
        public enum Sections
        {
            /// <summary>«Данные».</summary>
            Data
        }

        /// <summary>One ribbon button.</summary>
        public sealed class ButtonSpec
        {
            /// <summary>Unique on the tab: a later button with the same Id replaces the earlier one.</summary>
            public string Id { get; set; }
            public string Text { get; set; }
            /// <summary>Command name run in the active drawing, e.g. "LS".</summary>
            public string Command { get; set; }
            public string ToolTipTitle { get; set; }
            public string ToolTip { get; set; }
            public string ToolTipExpanded { get; set; }
            public ImageSource Image16 { get; set; }
            public ImageSource Image32 { get; set; }
            /// <summary>A large button (32 px image, text below) instead of a small one.</summary>
            public bool Large { get; set; }
        }

        internal const string TabId = "PRILAREL_TAB";
        internal const string TabTitle = "PrilaRel";

        // Registrations made before the ribbon exists, in call order.
        private static readonly List<KeyValuePair<Sections, ButtonSpec[]>> Pending = new List<KeyValuePair<Sections, ButtonSpec[]>>();
        private static bool _waiting;

        /// <summary>
        /// Adds the buttons to the section's panel of the «PrilaRel» tab, creating the tab and the
        /// panel when needed. Called on the host's UI thread.
        /// </summary>
        public static void Register(Sections section, ButtonSpec[] buttons)
        {
            if (buttons == null) throw new ArgumentNullException(nameof(buttons));
            foreach (var b in buttons)
            {
                // Checked here so that a bad spec fails at the caller, even when adding is deferred.
                if (b == null) throw new ArgumentException("A button spec is null.", nameof(buttons));
                if (string.IsNullOrWhiteSpace(b.Id)) throw new ArgumentException("A button spec has no Id.", nameof(buttons));
                if (string.IsNullOrWhiteSpace(b.Command)) throw new ArgumentException("Button «" + b.Id + "» has no command.", nameof(buttons));
            }
            buttons = (ButtonSpec[])buttons.Clone();

            var ribbon = ComponentManager.Ribbon;
            if (ribbon != null)
            {
                Add(ribbon, section, buttons);
                return;
            }
            Pending.Add(new KeyValuePair<Sections, ButtonSpec[]>(section, buttons));
            if (!_waiting)
            {
                _waiting = true;
                ComponentManager.ItemInitialized += OnItemInitialized;
            }
        }

        private static void OnItemInitialized(object sender, EventArgs e)
        {
            // The host raises this for many items; only the first one after the ribbon exists counts.
            var ribbon = ComponentManager.Ribbon;
            if (ribbon == null) return;
            ComponentManager.ItemInitialized -= OnItemInitialized;
            _waiting = false;
            var pending = Pending.ToArray();
            Pending.Clear();
            foreach (var p in pending)
            {
                // This runs inside the host's event, so nothing may escape: a failure leaves out
                // only these buttons.
                try { Add(ribbon, p.Key, p.Value); }
                catch (Exception) { }
            }
        }

        private static void Add(RibbonControl ribbon, Sections section, ButtonSpec[] buttons)
        {
            RibbonTab tab = null;
            foreach (var t in ribbon.Tabs)
                if (t != null && t.Id == TabId) { tab = t; break; }
            if (tab == null)
            {
                tab = new RibbonTab { Id = TabId, Title = TabTitle };
                ribbon.Tabs.Add(tab);
            }

            var title = SectionTitle(section);
            RibbonPanel panel = null;
            foreach (var p in tab.Panels)
                if (p?.Source != null && p.Source.Title == title) { panel = p; break; }
            if (panel == null)
            {
                panel = new RibbonPanel { Source = new RibbonPanelSource { Title = title } };
                tab.Panels.Add(panel);
            }

            foreach (var spec in buttons)
            {
                var button = MakeButton(spec);
                var items = panel.Source.Items;
                // The same Id in another panel of the tab (the button changed its section) is removed.
                foreach (var other in tab.Panels)
                    if (other != panel && other?.Source != null) RemoveId(other.Source.Items, spec.Id);
                var at = -1;
                for (var i = 0; i < items.Count; i++)
                    if (items[i] != null && items[i].Id == spec.Id) { at = i; break; }
                if (at < 0) { items.Add(button); continue; }
                // Replaced in place, and any further copies dropped.
                items[at] = button;
                for (var i = items.Count - 1; i > at; i--)
                    if (items[i] != null && items[i].Id == spec.Id) items.RemoveAt(i);
            }
        }

        private static void RemoveId(IList<RibbonItem> items, string id)
        {
            for (var i = items.Count - 1; i >= 0; i--)
                if (items[i] != null && items[i].Id == id) items.RemoveAt(i);
        }

        private static RibbonButton MakeButton(ButtonSpec s)
        {
            var small = s.Image16 ?? s.Image32;
            var large = s.Image32 ?? s.Image16;
            var text = CommandText(s.Command);
            var hasTip = s.ToolTipTitle != null || s.ToolTip != null || s.ToolTipExpanded != null;
            return new RibbonButton
            {
                Id = s.Id,
                Text = s.Text,
                ShowText = true,
                Image = small,
                LargeImage = large,
                ShowImage = (s.Large ? large : small) != null,
                Size = s.Large ? RibbonItemSize.Large : RibbonItemSize.Standard,
                // A large button has its text under the image, a small one beside it.
                Orientation = s.Large ? Orientation.Vertical : Orientation.Horizontal,
                CommandParameter = text,
                CommandHandler = new RunCommand(text),
                ToolTip = hasTip
                    ? new RibbonToolTip { Title = s.ToolTipTitle ?? s.Text, Content = s.ToolTip, ExpandedContent = s.ToolTipExpanded }
                    : null
            };
        }

        internal static string SectionTitle(Sections section)
        {
            switch (section)
            {
                case Sections.Data: return "Данные";
                default: return section.ToString();
            }
        }

        /// <summary>
        /// The string sent to the command line: two Ctrl+C cancel whatever runs, the "_" asks for
        /// the command by its global name, and the trailing space enters it. "LS" gives
        /// "\x03\x03_LS ".
        /// </summary>
        internal static string CommandText(string command)
        {
            var c = command.Trim();
            if (!c.StartsWith("_", StringComparison.Ordinal)) c = "_" + c;
            return "\x03\x03" + c + " ";
        }

        /// <summary>Runs its command string in the active drawing; with no drawing open it does nothing.</summary>
        private sealed class RunCommand : ICommand
        {
            private readonly string _text;

            public RunCommand(string text) { _text = text; }

            // Always executable, so there is nothing to announce.
            public event EventHandler CanExecuteChanged { add { } remove { } }

            public bool CanExecute(object parameter) { return true; }

            public void Execute(object parameter)
            {
                var doc = HostApplication.DocumentManager.MdiActiveDocument;
                doc?.SendStringToExecute(_text, true, false, false);
            }
        }
    }
}
