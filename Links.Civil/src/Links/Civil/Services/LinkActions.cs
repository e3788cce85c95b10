using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Links.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Links.Civil.Services
{
    /// <summary>Обновление, удаление и смена источника подключённых объектов — так, как это делает сам AutoCAD.</summary>
    internal static class LinkActions
    {
        /// <summary>Запускает синхронизацию ссылок чертежа средствами Civil 3D.</summary>
        public static void Sync(Document doc)
        {
            LinksService.EnsureLicense();
            // A null or closed document is ignored silently, but only after the license check has
            // passed.
            if (doc == null || doc.IsDisposed) return;
            var dm = Application.DocumentManager;
            // The command string runs in the active document, so the target is activated first.
            // The leading "\x3\x3" cancels any running command. The string is only queued, so this
            // returns before syncing finishes.
            if (!ReferenceEquals(dm.MdiActiveDocument, doc)) dm.MdiActiveDocument = doc;
            // _AeccSynchronizeReferences обновляет все ссылки чертежа; _LS_REFRESH — наш, по списку.
            doc.SendStringToExecute("\x3\x3_AeccSynchronizeReferences\n_LS_REFRESH\n", true, false, false);
        }

        /// <summary>
        /// Меняет чертёж-источник на новое место, когда старого файла уже нет.
        /// </summary>
        public static string Relink(Document doc, SourceGroup g, string newSource)
        {
            LinksService.EnsureLicense();
            if (PathFinder.Same(newSource, doc.Name)) throw new UserException("Нельзя ссылаться на объекты этого же чертежа.");
            // A relink is allowed only when the old file is gone. Pointing an existing source
            // elsewhere needs an unlink and a new link.
            if (g.Exists)
                throw new UserException("Исходный файл «" + Path.GetFileName(g.Path) + "» на месте. Сменить источник можно, когда исходник перенесён или переименован (старого файла нет). Чтобы взять объекты из другого чертежа — отвяжите и подключите заново.");

            // поверхности — первыми: от них зависят трассы, от них — профили
            var items = g.Links.OrderBy(l => l.Item.Kind).Select(l => l.Item.Id).ToList();
            // Every failure is collected, but the status shows only the first one.
            var failed = new List<string>();
            int n = ReferenceService.Repair(doc, items, newSource, failed);
            // The refresh runs before publishing. If the scan or publish throws, Run reports it
            // and the repaired links stay.
            LinkMonitor.Refresh(doc);

            // в исходнике новый путь — иначе при следующей проверке объекты снова уйдут не туда
            Publisher.Write(newSource, SourceScanner.Scan(newSource).Select(i => i.ToPrint()).ToList(), Rooted(doc.Name));

            // Example: "Переназначено 4, не удалось 1: <first message>".
            return failed.Count == 0
                ? $"Источник изменён: {n} ссылок теперь из «{Path.GetFileName(newSource)}»"
                : $"Переназначено {n}, не удалось {failed.Count}: {failed[0]}";
        }

        /// <summary>Стирает объекты-ссылки группы. Подписи, сечения и всё построенное по ним обнулятся — потому панель и спрашивает подтверждение.</summary>
        public static int Unlink(Document doc, SourceGroup g)
        {
            int n = 0;
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Erased in reverse kind order, profiles before alignments before surfaces, so
                // dependents go before what they are built on.
                foreach (var e in g.Links.OrderByDescending(l => l.Item.Kind))
                {
                    if (e.Item.Id.IsErased) continue;
                    // Erased objects are opened too, and the check below skips them, so an object
                    // erased between the two checks does not throw.
                    var o = tr.GetObject(e.Item.Id, OpenMode.ForWrite, false, true);
                    if (o.IsErased) continue;
                    o.Erase();
                    n++;
                }
                // All erasures are in one transaction. An exception before the commit leaves the
                // drawing unchanged.
                tr.Commit();
            }

            // сам чертёж больше не используется этим исходником
            try
            {
                // Removing the subscriber is best effort. An unsaved drawing was never registered
                // by path, so it is skipped.
                var mark = SourceMark.Read(g.Path);
                if (mark != null && Rooted(doc.Name) != null)
                {
                    mark.RemoveSubscriber(doc.Name);
                    mark.TryWrite(g.Path, out _);
                }
            }
            catch (Exception) { }

            LinkMonitor.Refresh(doc);
            return n;
        }

        /// <summary>Открывает исходник — чтобы проверить, что именно там изменилось или найти объект.</summary>
        public static void OpenSource(string path)
        {
            if (!File.Exists(path)) throw new UserException("Файл не найден: " + path);
            var opened = SourceScanner.OpenDocument(path);
            var dm = Application.DocumentManager;
            // A drawing that is already open is activated rather than opened a second time.
            dm.MdiActiveDocument = opened ?? dm.Open(path, false);
        }

        public static string Rooted(string name)
        {
            // Returns null for unsaved drawings, missing files and paths that throw, so callers
            // can treat null as "not on disk".
            try { return Path.IsPathRooted(name) && File.Exists(name) ? name : null; }
            catch (Exception) { return null; }
        }
    }
}
