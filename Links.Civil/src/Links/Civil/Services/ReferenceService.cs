/*
 * Creates Civil 3D data shortcut references in a target drawing to surfaces, alignments and
 * profiles of a source drawing. Link first drops items already referenced from that source, and
 * alignments covered by a selected profile. It then points the shortcut working folder at a local
 * project, publishes the wanted objects from the source drawing, and creates references in the
 * target in dependency order. The shortcut folder settings and the drawing's project association
 * are captured beforehand and put back afterwards, whatever happens. Repair re-points broken
 * references to a new source, and both public entry points check Available before calling
 * NoInlining cores that touch the shortcut API.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Links.Core;

namespace Links.Civil.Services
{
    /// <summary>
    /// Прямая привязка данных Civil 3D к чертежу через Autodesk.Civil.DataShortcuts.
    ///
    /// Методы, которым нужны типы Autodesk.Civil.DataShortcuts, вынесены во вспомогательные методы
    /// со [MethodImpl(NoInlining)] и вызываются только после проверки Probe.
    /// </summary>
    internal static class ReferenceService
    {
        /// <summary>
        /// Name of the shortcut project under ServiceRoot; PrepareProject creates it by this name
        /// and ProjectDir is built from it, so both must agree.
        /// </summary>
        private const string ProjectName = "Links";

        /// <summary>Рабочая папка быстрых ссылок.</summary>
        public static string ServiceRoot
        {
            // A folder under the per-user local application data, so each Windows user gets a
            // separate shortcut project.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrilaRel", "EasyLinks"); }
        }

        private static string ProjectDir
        {
            get { return Path.Combine(ServiceRoot, ProjectName); }
        }

        /// <summary>
        /// true, если в этой версии Civil 3D есть API быстрых ссылок. Если типа нет — Probe упадёт
        /// уже при загрузке метода.
        /// </summary>
        public static bool Available
        {
            // Evaluated afresh on every read; any exception from loading or running Probe yields
            // false, so callers never see the load failure itself.
            get
            {
                try { return Probe(); }
                catch (Exception) { return false; }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool Probe()
        {
            return typeof(Autodesk.Civil.DataShortcuts.DataShortcuts) != null;
        }

        /// <summary>
        /// Entry point for linking: a missing shortcut API becomes a UserException before LinkCore,
        /// whose body names those types, is ever compiled.
        /// </summary>
        public static Result Link(Document target, string source, IList<CivilItem> items)
        {
            if (!Available)
            {
                throw new UserException("В этой версии Civil 3D нет программного доступа к быстрым ссылкам — подключение недоступно.");
            }
            return LinkCore(target, source, items);
        }

        /// <summary>
        /// Kept out of line for the same reason as Probe, so the JIT loads the shortcut types only
        /// once Link has confirmed Available.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Result LinkCore(Document target, string source, IList<CivilItem> items)
        {
            // Linking a drawing to itself is refused before any file or database work.
            if (PathFinder.Same(target.Name, source))
            {
                throw new UserException("Нельзя ссылаться на объекты этого же чертежа.");
            }
            if (!File.Exists(source))
            {
                throw new UserException("Файл не найден: " + source);
            }

            Result result = new Result();
            // Keys of references the target already holds to this very source; references to other
            // drawings don't count, so an object of the same name from another file is still
            // linked.
            HashSet<string> present = new HashSet<string>();
            using (OpenCloseTransaction tr = target.Database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (CivilItem it in CivilObjects.Collect(target.Database, tr, false))
                {
                    if (it.IsReference && PathFinder.Same(it.Source, source))
                    {
                        present.Add(it.Key);
                    }
                }
                tr.Commit();
            }

            List<CivilItem> targetable = new List<CivilItem>();
            foreach (CivilItem it in items)
            {
                if (present.Contains(it.Key))
                {
                    result.Skipped.Add(Caption(it) + " — уже подключён");
                }
                else
                {
                    targetable.Add(it);
                }
            }

            // Keys of the alignments that selected profiles sit on, built in the key form an
            // alignment uses. Example: selecting alignment A and profile P on A gives
            // {key(Alignment, A)}, so A is dropped on the next line and only P is created; A is
            // still published because Publish adds the parents of profiles, and A appears in none
            // of the result lists.
            HashSet<string> profileParents = new HashSet<string>(
                targetable.Where(t => t.Kind == LinkKind.Profile).Select(t => ObjectPrint.MakeKey(LinkKind.Alignment, null, t.Parent)));
            targetable = targetable.Where(t => t.Kind != LinkKind.Alignment || !profileParents.Contains(t.Key)).ToList();
            // Nothing left to create, either because every item was skipped or the input was
            // empty: return before touching any shortcut settings, documents or the source
            // drawing.
            if (targetable.Count == 0)
            {
                return result;
            }

            // The current shortcut settings are captured so the finally block can restore them; a
            // getter that throws leaves its value null, and null folder values are not written
            // back.
            string previousWorking = null;
            string previousProject = null;
            string previousAssociated = null;
            try { previousWorking = Autodesk.Civil.DataShortcuts.DataShortcuts.GetWorkingFolder(); } catch (Exception) { }
            try { previousProject = Autodesk.Civil.DataShortcuts.DataShortcuts.GetCurrentProjectFolder(); } catch (Exception) { }
            try { previousAssociated = Autodesk.Civil.DataShortcuts.DataShortcuts.GetAssociateShortcutProjectIdFromDrawing(target.Database); } catch (Exception) { }

            DocumentCollection documents = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            // Suspend returns a handle that is disposed in the finally block, so the suspension
            // ends even when publishing or creation throws.
            IDisposable suspended = ProjectAssociation.Suspend();
            try
            {
                // PrepareProject runs first so that the shortcuts Publish saves land in the
                // project that CreateReference then reads from.
                PrepareProject();
                Publish(source, targetable);

                // Publish made the source drawing active, so the target is made active again
                // before it is locked and written.
                documents.MdiActiveDocument = target;
                using (target.LockDocument())
                {
                    // Each item is tried on its own: an exception or an empty id collection is
                    // recorded under Failed and the loop goes on, so one bad object does not stop
                    // the rest.
                    foreach (CivilItem it in OrderForCreate(targetable))
                    {
                        try
                        {
                            Autodesk.AutoCAD.DatabaseServices.ObjectIdCollection ids = Autodesk.Civil.DataShortcuts.DataShortcuts.CreateReference(
                                target.Database, source, it.Name, TypeOf(it.Kind));
                            if (ids != null && ids.Count > 0)
                            {
                                result.Created.Add(Caption(it));
                            }
                            else
                            {
                                result.Failed.Add(Caption(it) + " — Civil 3D не создал ссылку");
                            }
                        }
                        catch (Exception ex)
                        {
                            result.Failed.Add(Caption(it) + " — " + ex.Message);
                        }
                    }
                }
            }
            finally
            {
                try { if (!string.IsNullOrEmpty(previousWorking)) Autodesk.Civil.DataShortcuts.DataShortcuts.SetWorkingFolder(previousWorking); } catch (Exception) { }
                try { if (!string.IsNullOrEmpty(previousProject)) Autodesk.Civil.DataShortcuts.DataShortcuts.SetCurrentProjectFolder(Path.Combine(previousWorking ?? "", previousProject)); } catch (Exception) { }
                // The suspension ends before Restore, and the target is reactivated last so the
                // user is left on the starting drawing even when Publish or creation failed.
                suspended.Dispose();
                // Возвращаем прежнюю привязку чертежа к проекту быстрых ссылок.
                ProjectAssociation.Restore(target, previousAssociated);
                if (documents.MdiActiveDocument != target)
                { try { documents.MdiActiveDocument = target; } catch (Exception) { } }
            }
            return result;
        }

        /// <summary>
        /// Готовит рабочую папку и проект быстрых ссылок.
        /// </summary>
        private static void PrepareProject()
        {
            // CreateDirectory does nothing when the folder already exists, so this step can be
            // repeated.
            Directory.CreateDirectory(ServiceRoot);
            Autodesk.Civil.DataShortcuts.DataShortcuts.SetWorkingFolder(ServiceRoot);
            // The project is created only while its _Shortcuts folder is missing; later runs reuse
            // the existing project.
            if (!Directory.Exists(Path.Combine(ProjectDir, "_Shortcuts")))
            {
                Autodesk.Civil.DataShortcuts.DataShortcuts.CreateProjectFolder(ProjectName, false);
            }
            Autodesk.Civil.DataShortcuts.DataShortcuts.SetCurrentProjectFolder(ProjectDir);
        }

        /// <summary>
        /// Publishes the selected objects, plus the alignments under selected profiles, as data
        /// shortcuts of the source drawing. An already open source document is used in place;
        /// otherwise the file is opened read-only for the duration.
        /// </summary>
        private static void Publish(string source, List<CivilItem> items)
        {
            DocumentCollection documents = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            Document opened = SourceScanner.OpenDocument(source);
            // Only a document opened here is closed in the finally block; one the user already had
            // open stays open.
            Document src = opened ?? documents.Open(source, true);
            try
            {
                documents.MdiActiveDocument = src;
                using (src.LockDocument())
                {
                    bool saved = false;
                    Autodesk.Civil.DataShortcuts.DataShortcuts.DataShortcutManager ds =
                        Autodesk.Civil.DataShortcuts.DataShortcuts.CreateDataShortcutManager(ref saved);
                    // A false saved flag or a null manager aborts publishing; the cast to object
                    // compares references rather than using any operator overload.
                    if (!saved || (object)ds == null)
                    {
                        throw new UserException("Civil 3D не смог подготовить быстрые ссылки исходника.");
                    }

                    // Keys use the same form built below from export items: profiles carry their
                    // alignment name as parent, other kinds null. Example: profile P on alignment
                    // A gives key(Profile, A, P), and the loop after this adds key(Alignment,
                    // null, A), so A is published too.
                    HashSet<string> wanted = new HashSet<string>(
                        items.Select(i => ObjectPrint.MakeKey(i.Kind, i.Kind == LinkKind.Profile ? i.Parent : null, i.Name)));
                    foreach (CivilItem p in items.Where(i => i.Kind == LinkKind.Profile))
                    {
                        wanted.Add(ObjectPrint.MakeKey(LinkKind.Alignment, null, p.Parent));
                    }

                    int total = ds.GetExportableItemsCount();
                    int selectedNow = 0;
                    int toPublish = 0;
                    for (int i = 0; i < total; i++)
                    {
                        Autodesk.Civil.DataShortcuts.DataShortcuts.DataShortcutManager.ExportableItem e = ds.GetExportableItemAt(i);
                        // Entity types other than alignment, profile and surface map to null and
                        // are ignored.
                        LinkKind? kind = KindOf(e.DSEntityType);
                        if (!kind.HasValue)
                        {
                            continue;
                        }
                        // The parent name is taken only for profiles, and a missing ParentItem
                        // yields null, matching how wanted was keyed.
                        string parent = kind.Value == LinkKind.Profile ? (e.ParentItem?.Name) : null;
                        if (!wanted.Contains(ObjectPrint.MakeKey(kind.Value, parent, e.Name)))
                        {
                            continue;
                        }
                        // Counts every wanted match, published or not; toPublish counts only those
                        // newly selected for export.
                        selectedNow++;
                        bool published = false;
                        // If the published check throws, the item is treated as unpublished and
                        // selected again.
                        try { published = ds.IsItemAtIndexAlreadyPublished(i); } catch (Exception) { }
                        if (!published)
                        {
                            ds.SetSelectItemAtIndex(i, true);
                            toPublish++;
                        }
                    }
                    // No wanted object matched by name at all, so the source has changed since the
                    // list was built.
                    if (selectedNow == 0)
                    {
                        throw new UserException("Выбранные объекты не найдены в исходнике — возможно, их переименовали. Откройте список заново.");
                    }
                    // When every match was already published, the manager is not saved, which
                    // leaves the existing shortcuts untouched.
                    if (toPublish > 0 && !Autodesk.Civil.DataShortcuts.DataShortcuts.SaveDataShortcutManager(ref ds))
                    {
                        throw new UserException("Civil 3D не сохранил быстрые ссылки исходника.");
                    }
                }
            }
            finally
            {
                if (opened == null)
                {
                    // Close errors are swallowed so they cannot hide an exception thrown from the
                    // try block.
                    try { src.CloseAndDiscard(); } catch (Exception) { }
                }
            }
        }

        // Сначала поверхности, потом трассы, потом профили: профиль опирается на трассу.
        private static IEnumerable<CivilItem> OrderForCreate(IEnumerable<CivilItem> items)
        {
            // OrderBy is stable, so items of one kind keep their input order; any kind other than
            // surface or alignment sorts at 2 with the profiles.
            return items.OrderBy(i => i.Kind == LinkKind.Surface ? 0
                                    : i.Kind == LinkKind.Alignment ? 1 : 2);
        }

        /// <summary>
        /// Every kind other than Alignment and Surface, not only Profile, maps to the Profile
        /// shortcut type.
        /// </summary>
        private static Autodesk.Civil.DataShortcuts.DataShortcutEntityType TypeOf(LinkKind k)
        {
            switch (k)
            {
                case LinkKind.Alignment: return Autodesk.Civil.DataShortcuts.DataShortcutEntityType.Alignment;
                case LinkKind.Surface: return Autodesk.Civil.DataShortcuts.DataShortcutEntityType.Surface;
                default: return Autodesk.Civil.DataShortcuts.DataShortcutEntityType.Profile;
            }
        }

        /// <summary>
        /// Inverse of TypeOf for export items; null tells Publish to skip the entry.
        /// </summary>
        private static LinkKind? KindOf(Autodesk.Civil.DataShortcuts.DataShortcutEntityType t)
        {
            switch (t)
            {
                case Autodesk.Civil.DataShortcuts.DataShortcutEntityType.Alignment: return LinkKind.Alignment;
                case Autodesk.Civil.DataShortcuts.DataShortcutEntityType.Profile: return LinkKind.Profile;
                case Autodesk.Civil.DataShortcuts.DataShortcutEntityType.Surface: return LinkKind.Surface;
                default: return null;
            }
        }

        /// <summary>
        /// Label used in every result line. For example, profile P on alignment A reads as the kind
        /// text, «P», then (трасса «A»); the parent part is left out for other kinds or when the
        /// parent is null.
        /// </summary>
        private static string Caption(CivilItem it)
        {
            return CivilObjects.KindText(it.Kind) + " «" + it.Name + "»"
                + (it.Kind == LinkKind.Profile && it.Parent != null ? " (трасса «" + it.Parent + "»)" : "");
        }

        /// <summary>
        /// Outcome of Link as display lines, one for each item created, skipped as already linked,
        /// or failed with its reason.
        /// </summary>
        public sealed class Result
        {
            public List<string> Created = new List<string>();
            public List<string> Skipped = new List<string>();
            public List<string> Failed = new List<string>();
        }

        /// <summary>Переназначает испорченные привязки. Ошибки по отдельным объектам — в errors.</summary>
        public static int Repair(Document doc, IEnumerable<ObjectId> ids, string newSource, List<string> errors)
        {
            if (!Available)
            {
                throw new UserException("В этой версии Civil 3D нет программного доступа к быстрым ссылкам.");
            }
            return RepairCore(doc, ids, newSource, errors);
        }

        /// <summary>
        /// Out of line so the shortcut types load only after Repair has checked Available. Returns
        /// how many references were re-pointed, and each id is tried on its own.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int RepairCore(Document doc, IEnumerable<ObjectId> ids, string newSource, List<string> errors)
        {
            int done = 0;
            // The document lock is released before the suspension is disposed, the reverse of the
            // order in which they were taken.
            using (ProjectAssociation.Suspend())
            using (doc.LockDocument())
            {
                foreach (ObjectId id in ids)
                {
                    try
                    {
                        if (Autodesk.Civil.DataShortcuts.DataShortcuts.RepairBrokenDRef(id, newSource))
                        {
                            done++;
                        }
                        else
                        {
                            // A false result is reported by object handle; an exception is
                            // reported by its message alone, without the handle.
                            errors.Add(id.Handle.ToString() + ": не переназначена");
                        }
                    }
                    catch (Exception ex)
                    {
                        errors.Add(ex.Message);
                    }
                }
            }
            return done;
        }
    }
}
