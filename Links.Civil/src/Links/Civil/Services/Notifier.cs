using System;
using System.Collections.Generic;
using System.Drawing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;

namespace Links.Civil.Services
{
    /// <summary>Значок в строке состояния и всплывающие уведомления об изменённых исходниках.</summary>
    internal static class Notifier
    {
        /// <summary>Opens the palette; PluginApp sets it before Init.</summary>
        public static Action ShowPalette;
        static TrayItem _tray;

        public static void Init()
        {
            _tray = new TrayItem { ToolTipText = LinksService.Title, Icon = SystemIcons.Information, Visible = true };
            _tray.MouseDown += (s, e) => ShowPalette?.Invoke();
            Application.StatusBar.TrayItems.Add(_tray);
            Application.StatusBar.Update();
        }

        /// <summary>Writes the lines on the drawing's command line and shows them in a bubble whose link opens the palette.</summary>
        public static void Show(Document doc, List<string> lines)
        {
            foreach (string line in lines)
                doc.Editor.WriteMessage("\n" + LinksService.Title + ": " + line);
            if (_tray == null) return;
            var bubble = new TrayItemBubbleWindow
            {
                Title = LinksService.Title,
                Text = string.Join("\n", lines),
                HyperText = "Открыть панель"
            };
            bubble.Closed += (s, e) =>
            {
                if (e.CloseReason == TrayItemBubbleWindowCloseReason.HyperlinkClicked) ShowPalette?.Invoke();
            };
            _tray.ShowBubbleWindow(bubble);
        }
    }
}
