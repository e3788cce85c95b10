// Stand-in for the host CAD program itself: loads a plug-in (its IExtensionApplication and
// CommandMethod commands), runs command lines in the active drawing, runs what drawings queued with
// SendStringToExecute, and has a few commands of its own (OPEN, SAVE, CLOSE, SWITCH, LIST,
// AECCSYNCHRONIZEREFERENCES).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace HostStub
{
    public static class Host
    {
        static readonly Dictionary<string, Action<string>> Commands = new Dictionary<string, Action<string>>(StringComparer.OrdinalIgnoreCase)
        {
            { "OPEN", arg => AcadApp.DocumentManager.Open(arg, false) },
            { "SAVE", _ => Save(Active) },
            { "CLOSE", _ => Active.CloseAndDiscard() },
            { "SWITCH", arg => AcadApp.DocumentManager.MdiActiveDocument = AcadApp.DocumentManager.Cast<Document>()
                .FirstOrDefault(d => d.Name.EndsWith(arg, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("Not open: " + arg) },
            { "LIST", _ => List(Active) },
            { "AECCSYNCHRONIZEREFERENCES", _ => Active.Editor.WriteMessage("\nReferences synchronized: " + Drawing.Synchronize(Active.Database)) },
        };

        static Document Active { get { return AcadApp.DocumentManager.MdiActiveDocument ?? throw new InvalidOperationException("No drawing is open"); } }

        /// <summary>Registers the assembly's commands, then calls Initialize of its extension applications.</summary>
        public static void Load(Assembly plugin)
        {
            Type[] types;
            try { types = plugin.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            var apps = new List<IExtensionApplication>();
            foreach (var type in types)
            {
                // Types and methods built on a UI library this machine lacks (WPF under Mono) are passed over.
                try
                {
                    if (typeof(IExtensionApplication).IsAssignableFrom(type) && !type.IsAbstract)
                        apps.Add((IExtensionApplication)Activator.CreateInstance(type));
                    object instance = null;
                    foreach (var m in type.GetMethods())
                    {
                        var a = m.GetCustomAttribute<CommandMethodAttribute>();
                        if (a == null) continue;
                        if (!m.IsStatic && instance == null) instance = Activator.CreateInstance(type);
                        var target = m.IsStatic ? null : instance;
                        Commands[a.GlobalName] = _ => m.Invoke(target, null);
                    }
                }
                catch (System.Exception) { }
            }
            foreach (var app in apps) app.Initialize();
        }

        /// <summary>
        /// Runs one command line ("NAME argument") in the active drawing: CommandInProgress is set
        /// while it runs, then CommandEnded or CommandFailed is raised with its global name.
        /// </summary>
        public static void Run(string line)
        {
            line = line.Trim();
            if (line.StartsWith("_")) line = line.Substring(1);
            if (line.Length == 0) return;
            int space = line.IndexOf(' ');
            string name = (space < 0 ? line : line.Substring(0, space)).ToUpperInvariant();
            string arg = space < 0 ? "" : line.Substring(space + 1).Trim();
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            Console.Write("\nCommand: " + line);
            if (!Commands.TryGetValue(name, out var command)) { Console.Write("\nUnknown command \"" + name + "\"."); return; }
            bool failed = false;
            if (doc != null) doc.CommandInProgress = name;
            try { command(arg); }
            catch (System.Exception ex)
            {
                failed = true;
                var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Console.Write("\n" + name + " failed: " + inner.GetType().Name + ": " + inner.Message);
            }
            finally { if (doc != null) doc.CommandInProgress = ""; }
            if (doc != null && !doc.IsDisposed) doc.RaiseCommandDone(name, failed);
        }

        /// <summary>Runs the command strings the drawings have queued; "\x3" cancels, lines split them.</summary>
        public static void Pump()
        {
            Document doc;
            while ((doc = AcadApp.DocumentManager.Cast<Document>().FirstOrDefault(d => d.Pending.Count > 0)) != null)
            {
                AcadApp.DocumentManager.MdiActiveDocument = doc;
                foreach (var line in doc.Pending.Dequeue().Replace("\x3", "").Split('\n')) Run(line);
            }
        }

        static void Save(Document doc)
        {
            Drawing.Write(doc.Database, doc.Name);
            doc.Editor.WriteMessage("\nSaved " + doc.Name);
            doc.Database.RaiseSaveComplete(doc.Name);
        }

        static void List(Document doc)
        {
            doc.Editor.WriteMessage("\n" + doc.Name + (doc.Database.ProjectId == "" ? "" : " (shortcut project " + doc.Database.ProjectId + ")"));
            foreach (var o in Drawing.Live(doc.Database))
                doc.Editor.WriteMessage("\n  " + o.GetType().Name + " " + (Drawing.ParentName(o) is string p ? p + " / " : "") + o.Name + ": "
                    + string.Join(", ", o.Values.Select(v => v.Key + "=" + v.Value))
                    + (o.IsReferenceObject ? " <- " + o.ReferenceSourcePath + (File.Exists(o.ReferenceSourcePath) ? "" : " (missing)") : ""));
        }
    }
}
