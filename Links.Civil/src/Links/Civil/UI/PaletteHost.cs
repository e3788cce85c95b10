/*
 * Keeps one palette set hosting the links tab, with its view and view model, created on the first
 * Show and held in static fields after that. Show makes the set visible, sizes it only on creation
 * and reloads the view model. Create subscribes once to theme changes, document activation and
 * document destruction, so the tab follows the colour theme and the active drawing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Windows;
using Obbeto.Civil.Infrastructure;
using System.Windows;
using System.Windows.Media;
using Links.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
namespace Links.Civil.UI
{
    /// <summary>Единственный экземпляр вкладки. Создаётся при первом показе.</summary>
    internal static class PaletteHost
    {
        /// <summary>
        /// A fixed GUID lets AutoCAD recognise the same palette set across sessions and restore its
        /// saved placement.
        /// </summary>
        private static readonly Guid PaletteGuid = new Guid("7C1D4E2A-5B3F-4A69-9E0D-3F6B2A8C51D7");
        private static PaletteSet _set;
        private static MainPalette _view;
        private static MainViewModel _vm;

        public static bool Dark
        {
            get
            {
                // COLORTHEME 0 is the dark theme; if the variable can't be read, dark is assumed.
                try { return Convert.ToInt32(Application.GetSystemVariable("COLORTHEME")) == 0; }
                catch { return true; }
            }
        }

        public static void Show()
        {
            var created = _set == null;
            if (created) Create();
            _set.Visible = true;
            // Sizing runs once, after the set is shown, so later resizing by the user is kept.
            if (created) EnsureSize();
            _vm.Reload();
        }

        /// <summary>Разумный размер: высота — почти весь край экрана, ширина — не уже содержимого.</summary>
        private static void EnsureSize()
        {
            try
            {
                var area = Screen.PrimaryScreen.WorkingArea;
                const int minW = 360;
                // Example: a working area 1040 pixels high gives wantH 840. A floating set
                // narrower than 360 or lower than 588 becomes 840 high and at least 360 wide,
                // placed 40 px from the right edge and 80 px below the top. A docked set only gets
                // its width raised to 360.
                var wantH = Math.Max(560, area.Height - 200);
                if (_set.Dock == DockSides.None)
                {
                    if (_set.Size.Width < minW || _set.Size.Height < wantH * 0.70)
                    {
                        var w = Math.Max(_set.Size.Width, minW);
                        _set.Size = new System.Drawing.Size(w, wantH);
                        _set.Location = new System.Drawing.Point(area.Right - w - 40, area.Top + 80);
                    }
                }
                else if (_set.Size.Width < minW)
                    _set.Size = new System.Drawing.Size(minW, _set.Size.Height);
            }
            catch (Exception) { }
        }

        private static void Create()
        {
            _vm = new MainViewModel();
            _view = new MainPalette(_vm);
            _set = new PaletteSet("Лёгкие ссылки", PaletteGuid)
            {
                Style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowCloseButton,
                MinimumSize = new System.Drawing.Size(300, 360),
                DockEnabled = DockSides.Top | DockSides.Right
            };
            _set.AddVisual("Лёгкие ссылки", _view);
            _view.ApplyTheme(Dark);

            Application.SystemVariableChanged += (s, e) =>
            {
                if (string.Equals(e.Name, "COLORTHEME", StringComparison.OrdinalIgnoreCase)) _view.ApplyTheme(Dark);
            };
            // вкладка живёт вместе с чертежом
            Application.DocumentManager.DocumentActivated += (s, e) => { if (_set.Visible) _vm.Reload(); };
            // Reloads when the last document closes, so the tab shows that no drawing is open.
            Application.DocumentManager.DocumentDestroyed += (s, e) => { if (Application.DocumentManager.Count == 0) _vm.Reload(); };
        }
    }
}
