// Stand-in for the host CAD program: opens the drawings named on its command line (the first is
// active), loads Links.Civil.dll and calls its Initialize, then runs a WinForms message loop while
// each line typed on stdin runs as a command in the active drawing. QUIT or end of input ends it.
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace HostStub
{
    static class Program
    {
        static void Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            Document first = null;
            foreach (var path in args)
            {
                var doc = AcadApp.DocumentManager.Open(path, false);
                first = first ?? doc;
            }
            AcadApp.DocumentManager.MdiActiveDocument = first;
            Host.Load(Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Links.Civil.dll")));
            ComponentManager.CreateRibbon();

            var ui = new Control();
            _ = ui.Handle;
            System.Windows.Forms.Application.Idle += (s, e) => Host.Pump();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null && !line.Trim().Equals("QUIT", StringComparison.OrdinalIgnoreCase))
                    ui.Invoke((Action)(() => { Host.Run(line); Host.Pump(); }));
                ui.BeginInvoke((Action)(() => System.Windows.Forms.Application.Exit()));
            }) { IsBackground = true }.Start();
            System.Windows.Forms.Application.Run();
            Console.WriteLine();
        }
    }
}
