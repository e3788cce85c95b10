using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Links.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Links.Civil.Services
{
    /// <summary>
    /// Пишет отметку исходника (.prilarel): отпечатки его объектов, кто и когда сохранил, подписчики.
    /// Works without a licence, so colleagues always see what a source's save changed.
    /// </summary>
    internal static class Publisher
    {
        /// <summary>Raised with the source's path after its mark was written.</summary>
        public static event Action<string> Published;

        public static void Init()
        {
            DocumentCollection dm = Application.DocumentManager;
            foreach (Document doc in dm)
                doc.Database.SaveComplete += OnSaved;
            dm.DocumentCreated += (s, e) => e.Document.Database.SaveComplete += OnSaved;
        }

        /// <summary>
        /// A saved drawing that is a source (it has a mark) records its own objects' prints, the
        /// saver and the file's write time; subscribers stay. A drawing without a mark gets none.
        /// </summary>
        static void OnSaved(object sender, DatabaseIOEventArgs e)
        {
            var mark = SourceMark.Read(e.FileName);
            if (mark == null) return;
            var db = (Database)sender;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                mark.Objects = CivilObjects.Collect(db, tr, true).Where(i => !i.IsReference).Select(i => i.ToPrint()).ToList();
                tr.Commit();
            }
            mark.SavedBy = Environment.UserName;
            mark.Machine = Environment.MachineName;
            mark.SavedAtUtc = DateTime.UtcNow;
            mark.DwgWriteTicks = File.GetLastWriteTimeUtc(e.FileName).Ticks;
            if (mark.TryWrite(e.FileName, out _)) Published?.Invoke(e.FileName);
        }

        /// <summary>
        /// Records the source's prints as of its current file, so LinkMonitor reads them from the
        /// mark without opening the drawing; drawing, when given, becomes a subscriber.
        /// </summary>
        public static void Write(string source, List<ObjectPrint> prints, string drawing)
        {
            var mark = SourceMark.Read(source) ?? new SourceMark();
            DateTime written = File.GetLastWriteTimeUtc(source);
            mark.Objects = prints;
            mark.SavedAtUtc = written;
            mark.DwgWriteTicks = written.Ticks;
            if (drawing != null) mark.AddSubscriber(drawing, Environment.UserName, DateTime.UtcNow);
            if (!mark.TryWrite(source, out string error)) throw new UserException("Не удалось записать отметку исходника: " + error);
            Published?.Invoke(source);
        }
    }
}
