/*
 * Loads as an AutoCAD extension and registers the plugin's commands. On start it writes the
 * assembly version to the active editor. Outside the console host it then starts the change
 * publisher, the source monitor with its notifier, and the ribbon button. Each of those starts in
 * its own try block, so one failure only prints a message and the rest still run. Commands opens
 * the palette with LS, re-checks the active drawing's links silently with LS_REFRESH, and syncs
 * links with LS_SYNC.
 */
using System;
using System.Windows.Media;
using System.Runtime.CompilerServices;
using Links.Civil.Services;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
namespace Links.Civil
{
    public sealed class PluginApp : Autodesk.AutoCAD.Runtime.IExtensionApplication
    {
        public void Initialize()
        {
            // With no document open at load time ed is null, and every WriteMessage call uses ?.
            // so the message is skipped instead of throwing.
            var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            try
            {
                var v = typeof(PluginApp).Assembly.GetName().Version;
                ed?.WriteMessage("\nЛёгкие ссылки " + v.ToString(3) + " загружены. Команда: LS, вкладка PrilaRel");
            }
            catch (Exception) { }
            // In the console host only the load message is written; publishing, monitoring, the
            // palette and the ribbon are all skipped.
            if (IsConsole()) return;
            try
            {
                Services.Publisher.Init();
            }
            catch (Exception ex)
            {
                ed?.WriteMessage("\nЛёгкие ссылки: публикация изменений недоступна — " + ex.Message);
            }
            try
            {
                // The palette's Show is assigned as a delegate before Notifier.Init, so it is
                // already set when the notifier initializes.
                Services.Notifier.ShowPalette = UI.PaletteHost.Show;
                Services.LinkMonitor.Init();
                Services.Notifier.Init();
            }
            catch (Exception ex)
            {
                ed?.WriteMessage("\nЛёгкие ссылки: слежение за исходниками недоступно — " + ex.Message);
            }
            try
            {
                RegisterRibbon();
            }
            catch (Exception ex)
            {
                ed?.WriteMessage("\nPrilaRel: кнопки на ленте недоступны — " + ex.Message);
            }
        }
        public void Terminate() { }
        /// <summary>
        /// NoInlining keeps the ribbon library's types inside this method, so a failure to load
        /// them surfaces when it is compiled at call time and is caught by Initialize's try block.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void RegisterRibbon()
        {
            PrilaRel.Shared.Ribbon.PrilaRelRibbon.Register(
                PrilaRel.Shared.Ribbon.PrilaRelRibbon.Sections.Data,
                new PrilaRel.Shared.Ribbon.PrilaRelRibbon.ButtonSpec[]
                {
                    new PrilaRel.Shared.Ribbon.PrilaRelRibbon.ButtonSpec
                    {
                        Id = "PRILAREL_LS",
                        Text = "Лёгкие ссылки",
                        Command = "LS",
                        ToolTipTitle = "Лёгкие ссылки",
                        ToolTip = "Поверхности, трассы и профили из другого чертежа — без проекта быстрых ссылок. Уведомление, когда в исходнике что-то изменилось.",
                        ToolTipExpanded = "Выберите DWG и отметьте объекты — плагин создаст обычные ссылки Civil 3D. Когда коллега сохранит исходник, вы сразу увидите, какой объект изменился, кто и когда его сохранил, и обновите ссылки одной кнопкой.",
                        Image16 = Icon(16), Image32 = Icon(32),
                        Large = true
                    }
                });
        }

        /// <summary>
        /// Builds an s-by-s vector icon of two rounded outlines drawn with pens 0.12·s wide; for s
        /// = 32 the pen is 3.84 and the rectangles span x 2.56–18.56 and 13.44–29.44, overlapping
        /// in the middle.
        /// </summary>
        static ImageSource Icon(double s)
        {
            // The transparent full-size rectangle fixes the drawing bounds at 0..s; without it the
            // bounds would shrink to the outlines and the image would be scaled.
            var g = new DrawingGroup { Children = { new GeometryDrawing(Brushes.Transparent, null,
                new RectangleGeometry(new System.Windows.Rect(0, 0, s, s))) } };
            var line = new Pen(new SolidColorBrush(Color.FromRgb(79, 143, 216)), s * 0.12)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            var line2 = new Pen(new SolidColorBrush(Color.FromRgb(196, 83, 45)), s * 0.12)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            g.Children.Add(new GeometryDrawing(null, line,
                new RectangleGeometry(new System.Windows.Rect(s * 0.08, s * 0.32, s * 0.50, s * 0.36), s * 0.18, s * 0.18)));
            g.Children.Add(new GeometryDrawing(null, line2,
                new RectangleGeometry(new System.Windows.Rect(s * 0.42, s * 0.32, s * 0.50, s * 0.36), s * 0.18, s * 0.18)));
            var img = new DrawingImage(g);
            // Freezing makes the image read-only, so WPF can share it across threads without
            // change tracking.
            img.Freeze();
            return img;
        }

        /// <summary>
        /// Matches the process name prefix case-insensitively; if the process cannot be queried it
        /// returns false and the session is treated as interactive.
        /// </summary>
        internal static bool IsConsole()
        {
            try
            {
                return System.Diagnostics.Process.GetCurrentProcess().ProcessName
                    .StartsWith("accoreconsole", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }
    }
    public sealed class Commands
    {
        [Autodesk.AutoCAD.Runtime.CommandMethod("PRILAREL_LINKS", "LS", Autodesk.AutoCAD.Runtime.CommandFlags.Modal)]
        public void Palette() { UI.PaletteHost.Show(); }
        /// <summary>
        /// NoHistory keeps this refresh command out of the command history; feedback is false so
        /// nothing is reported to the user.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("PRILAREL_LINKS", "LS_REFRESH", Autodesk.AutoCAD.Runtime.CommandFlags.NoHistory)]
        public void Refresh()
        {
            LinkMonitor.Refresh(Application.DocumentManager.MdiActiveDocument, feedback: false);
        }
        [Autodesk.AutoCAD.Runtime.CommandMethod("PRILAREL_LINKS", "LS_SYNC", Autodesk.AutoCAD.Runtime.CommandFlags.Modal)]
        public void Sync()
        {
            // Only UserException is turned into an editor message; any other exception propagates
            // to AutoCAD.
            try { LinkActions.Sync(Application.DocumentManager.MdiActiveDocument); }
            catch (UserException ex) { Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n" + ex.Message); }
        }
    }
}
