// Stand-in for the host CAD program's application API (Autodesk.AutoCAD.ApplicationServices,
// .EditorInput, .Runtime, .Windows): documents and their events, the command line (stdout),
// command queueing, system variables, palette sets and the status-bar tray.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class CommandEventArgs : EventArgs
    {
        public string GlobalCommandName { get; internal set; }
    }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public sealed class DocumentCollectionEventArgs : EventArgs
    {
        public Document Document { get; internal set; }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public sealed class SystemVariableChangedEventArgs : EventArgs
    {
        public string Name { get; internal set; }
    }

    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public sealed class DocumentLock : IDisposable
    {
        /// <summary>
        /// Disposing does nothing and LockDocument locks nothing in this stub, unlike AutoCAD,
        /// where the lock blocks other access until it is disposed.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class Document
    {
        /// <summary>Command strings waiting to run (see HostStub.Host.Pump).</summary>
        internal readonly Queue<string> Pending = new Queue<string>();

        internal Document(string fileName)
        {
            Database = new Database(false, false);
            Database.ReadDwgFile(fileName, FileOpenMode.OpenForReadAndAllShare, true, null);
            Name = fileName;
            Editor = new Editor();
        }

        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; }
        public bool IsDisposed { get; internal set; }
        public string CommandInProgress { get; internal set; } = "";

        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandCancelled;
        public event CommandEventHandler CommandFailed;

        /// <summary>Queues the commands; they run after the current one, in this drawing.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            // The activate, wrapUpInactiveDoc and echoCommand arguments are ignored in this stub,
            // unlike AutoCAD, which acts on them.
            Pending.Enqueue(command);
        }

        public DocumentLock LockDocument() { return new DocumentLock(); }

        public void CloseAndDiscard() { Core.Application.DocumentManager.Close(this); }

        internal void RaiseCommandDone(string name, bool failed)
        {
            var e = new CommandEventArgs { GlobalCommandName = name };
            (failed ? CommandFailed : CommandEnded)?.Invoke(this, e);
        }
    }

    public sealed class DocumentCollection : IEnumerable
    {
        readonly List<Document> _docs = new List<Document>();
        Document _active;

        public int Count { get { return _docs.Count; } }

        public Document MdiActiveDocument
        {
            get { return _active; }
            set
            {
                if (ReferenceEquals(_active, value)) return;
                _active = value;
                DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs { Document = value });
            }
        }

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;
        public event DocumentCollectionEventHandler DocumentDestroyed;

        public Document Open(string fileName, bool forReadOnly)
        {
            // forReadOnly is ignored: every drawing is read with shared read access, unlike
            // AutoCAD, which honours the flag.
            var doc = new Document(System.IO.Path.GetFullPath(fileName));
            _docs.Add(doc);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs { Document = doc });
            MdiActiveDocument = doc;
            return doc;
        }

        internal void Close(Document doc)
        {
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs { Document = doc });
            _docs.Remove(doc);
            doc.IsDisposed = true;
            if (ReferenceEquals(_active, doc)) MdiActiveDocument = _docs.LastOrDefault();
            DocumentDestroyed?.Invoke(this, new DocumentCollectionEventArgs { Document = doc });
        }

        public IEnumerator GetEnumerator() { return _docs.ToList().GetEnumerator(); }
    }

    /// <summary>The parts of the application that live outside the core: the status bar.</summary>
    public static class Application
    {
        public static StatusBar StatusBar { get; } = new StatusBar();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        static readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "COLORTHEME", 0 }
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static event SystemVariableChangedEventHandler SystemVariableChanged;

        public static object GetSystemVariable(string name)
        {
            // Only COLORTHEME is known here, fixed at 0, and any other name throws, unlike
            // AutoCAD, which answers for its full set of system variables.
            return Variables.TryGetValue(name, out var v) ? v : throw new ArgumentException("Unknown variable " + name);
        }

        public static bool? ShowModalWindow(System.Windows.Window window) { return window.ShowDialog(); }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>The command line: stdout.</summary>
    public sealed class Editor
    {
        public void WriteMessage(string message) { Console.Write(message); }
    }
}

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [Flags]
    public enum CommandFlags { Modal = 0, NoHistory = 0x40000 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) { GlobalName = globalName; }

        public string GlobalName { get; }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum DockSides { None = 0, Left = 1, Right = 2, Top = 4, Bottom = 8 }

    [Flags]
    public enum PaletteSetStyles { ShowPropertiesMenu = 1, ShowAutoHideButton = 2, ShowCloseButton = 4 }

    /// <summary>A dockable window of the host holding the plug-in's WPF content.</summary>
    public sealed class PaletteSet
    {
        readonly List<System.Windows.UIElement> _visuals = new List<System.Windows.UIElement>();

        public PaletteSet(string name, Guid id) { }

        public PaletteSetStyles Style { get; set; }
        public System.Drawing.Size MinimumSize { get; set; }
        public System.Drawing.Size Size { get; set; }
        public System.Drawing.Point Location { get; set; }
        public DockSides DockEnabled { get; set; }
        public DockSides Dock { get; set; }
        public bool Visible { get; set; }

        public void AddVisual(string name, System.Windows.UIElement visual) { _visuals.Add(visual); }
    }

    public sealed class StatusBar
    {
        public List<TrayItem> TrayItems { get; } = new List<TrayItem>();

        /// <summary>Redraws the tray; here there is nothing to draw.</summary>
        public void Update() { }
    }

    public sealed class TrayItem
    {
        public string ToolTipText { get; set; }
        public System.Drawing.Icon Icon { get; set; }
        public bool Visible { get; set; }
        public event EventHandler MouseDown;

        /// <summary>The bubble shows on the command line.</summary>
        public void ShowBubbleWindow(TrayItemBubbleWindow bubble)
        {
            // The bubble is only printed and Closed is never raised, so a hyperlink click cannot
            // occur in this stub, unlike AutoCAD, which shows a bubble and raises Closed when it
            // closes.
            Console.Write("\n[" + bubble.Title + "] " + bubble.Text + (bubble.HyperText == null ? "" : " <" + bubble.HyperText + ">"));
        }
    }

    public enum TrayItemBubbleWindowCloseReason { ClosedByUser, HyperlinkClicked }

    public sealed class TrayItemBubbleWindowClosedEventArgs : EventArgs
    {
        public TrayItemBubbleWindowCloseReason CloseReason { get; internal set; }
    }

    public delegate void TrayItemBubbleWindowClosedEventHandler(object sender, TrayItemBubbleWindowClosedEventArgs e);

    public sealed class TrayItemBubbleWindow
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public string HyperText { get; set; }
        public string HyperLink { get; set; }
        public event TrayItemBubbleWindowClosedEventHandler Closed;
    }
}
