// Stands in for the host program's ribbon API (namespace Autodesk.Windows), which no package
// registry serves. It declares only the members that PrilaRel.Shared.Ribbon.PrilaRelRibbon uses:
// plain properties and collections with no behaviour, except ComponentManager.CreateRibbon, which plays
// the host's part of creating the ribbon and announcing it through ItemInitialized.
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        /// <summary>The host's ribbon; null until the host has created it.</summary>
        public static RibbonControl Ribbon { get; private set; }

        /// <summary>Raised by the host when it has created a ribbon item, the ribbon itself included.</summary>
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;

        /// <summary>Host side: creates the ribbon (once) and raises ItemInitialized.</summary>
        public static void CreateRibbon()
        {
            if (Ribbon == null) Ribbon = new RibbonControl();
            ItemInitialized?.Invoke(Ribbon, new RibbonItemEventArgs());
        }
    }

    public class RibbonItemEventArgs : EventArgs { }

    public class RibbonControl
    {
        public ObservableCollection<RibbonTab> Tabs { get; } = new ObservableCollection<RibbonTab>();
    }

    public class RibbonTab
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public ObservableCollection<RibbonPanel> Panels { get; } = new ObservableCollection<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public class RibbonItemCollection : ObservableCollection<RibbonItem> { }

    public enum RibbonItemSize
    {
        Standard,
        Large
    }

    /// <summary>Anything a panel holds; the caller finds its buttons by Id.</summary>
    public class RibbonItem
    {
        public string Id { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public Orientation Orientation { get; set; }
        public object CommandParameter { get; set; }
        public ICommand CommandHandler { get; set; }
        public object ToolTip { get; set; }
    }

    public class RibbonToolTip
    {
        public string Title { get; set; }
        public object Content { get; set; }
        public object ExpandedContent { get; set; }
    }
}
