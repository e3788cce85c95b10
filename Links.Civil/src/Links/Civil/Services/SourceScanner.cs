/*
 * Lists the Civil 3D objects a source drawing owns without opening it in the editor. Scan reads
 * the file into a side database and makes it the working database while CivilObjects.Collect walks
 * it, then restores the previous one and drops references to other drawings. OpenDocument finds a
 * drawing already open in this session by path, so publishing can reuse it instead of opening a
 * second copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Links.Core;
using Autodesk.AutoCAD.Runtime;

namespace Links.Civil.Services
{
    /// <summary>
    /// Читает объекты Civil 3D исходного чертежа.
    ///
    /// Чертёж читается в память (Database(false, true)) и на время чтения становится рабочей базой.
    /// </summary>
    internal static class SourceScanner
    {
        public static List<CivilItem> Scan(string path)
        {
            if (!File.Exists(path))
            {
                throw new UserException("Файл не найден: " + path);
            }

            // Built with no default drawing content and no document; the database is disposed at
            // the end of the using block.
            using (Database src = new Database(false, true))
            {
                try
                {
                    src.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, null);
                }
                catch (System.Exception ex)
                {
                    throw new UserException("Не удалось прочитать «" + System.IO.Path.GetFileName(path) + "»: " + ex.Message);
                }
                // Loads the whole file into memory and releases it, so the file is not held while
                // scanning.
                src.CloseInput(true);

                Database previous = HostApplicationServices.WorkingDatabase;
                HostApplicationServices.WorkingDatabase = src;
                try
                {
                    using (OpenCloseTransaction tr = src.TransactionManager.StartOpenCloseTransaction())
                    {
                        // References are dropped so that only objects the source itself owns are
                        // offered for linking.
                        List<CivilItem> items = CivilObjects.Collect(src, tr, true)
                            .Where(i => !i.IsReference).ToList();
                        tr.Commit();
                        return items;
                    }
                }
                finally
                {
                    // Restored even if collection throws, so the working database is never left
                    // pointing at a disposed database.
                    HostApplicationServices.WorkingDatabase = previous;
                }
            }
        }

        /// <summary>Открытый в этом сеансе исходник или null.</summary>
        public static Document OpenDocument(string path)
        {
            // Returns the first document whose name matches; a document whose comparison throws is
            // skipped.
            foreach (Document doc in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
            {
                try
                {
                    if (PathFinder.Same(doc.Name, path))
                    {
                        return doc;
                    }
                }
                catch (System.Exception) { }
            }
            return null;
        }
    }
}
