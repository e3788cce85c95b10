using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DataShortcuts;

namespace Links.Civil.Services
{
    /// <summary>
    /// Привязка чертежа к проекту быстрых ссылок. Linking and repairing go through the plug-in's own
    /// shortcut project; the drawing keeps the association it had.
    /// </summary>
    internal static class ProjectAssociation
    {
        /// <summary>Takes the active drawing's association away; disposing the handle puts it back.</summary>
        public static IDisposable Suspend()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            string projectId = doc == null ? null : DataShortcuts.GetAssociateShortcutProjectIdFromDrawing(doc.Database);
            if (doc != null) Restore(doc, null);
            return new Handle(() => { if (doc != null && !doc.IsDisposed) Restore(doc, projectId); });
        }

        /// <summary>Sets the drawing's association back to projectId; none when it is empty.</summary>
        public static void Restore(Document doc, string projectId)
        {
            using (doc.LockDocument())
                CivilDocument.GetCivilDocument(doc.Database).Settings.AssociateShortcutProjectId = projectId ?? "";
        }

        sealed class Handle : IDisposable
        {
            readonly Action _dispose;
            public Handle(Action dispose) { _dispose = dispose; }
            public void Dispose() { _dispose(); }
        }
    }
}
