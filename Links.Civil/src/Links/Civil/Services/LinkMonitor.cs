/*
 * Keeps a snapshot for each open drawing of its reference objects, grouped by source drawing, and
 * gives each link a state by comparing it with the source's object prints. Drawing events and the
 * end of other commands mark documents dirty. File watcher events and a periodic poll of cached
 * files mark sources dirty with a due time. A 2-second UI timer, started by Init, turns due
 * sources into dirty documents and rebuilds each one through Refresh. Refresh reads sources
 * through a cache, raises Changed and posts a notice once per file version, with Describe building
 * the notice text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Links.Core;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Timer = System.Windows.Forms.Timer;
using LinkState = Links.Core.LinkState;

namespace Links.Civil.Services
{
    /// <summary>
    /// Снимок объектов-ссылок по источникам (SourceGroup) и фоновое слежение за источниками.
    /// Два входа: (1) FileSystemWatcher-ы по папкам источников; (2) опрос каждые ~2 с.
    /// Палитру не трогает — она читает снимок через Get/Refresh.
    /// </summary>
    internal static class LinkMonitor
    {
        /// <summary>
        /// Delay after a watcher event before the source is read; each new event for the same file
        /// pushes the due time forward.
        /// </summary>
        static TimeSpan Debounce = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Counts ticks that got past the busy and command checks; drives the WatchCheckPeriod
        /// poll.
        /// </summary>
        static int Ticks;
        /// <summary>
        /// Maps a source path to its last read result; an entry is dropped when its source comes
        /// due, so the next Refresh reads the file again.
        /// </summary>
        static readonly Dictionary<string, SourceCache> Cache = new Dictionary<string, SourceCache>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Latest snapshot per document, replaced whole by Refresh and removed when the document is
        /// about to be destroyed.
        /// </summary>
        static readonly Dictionary<Document, List<SourceGroup>> States = new Dictionary<Document, List<SourceGroup>>();
        /// <summary>
        /// One watcher per directory; entries are only ever added.
        /// </summary>
        static readonly Dictionary<string, FileSystemWatcher> Watchers = new Dictionary<string, FileSystemWatcher>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a source path to the UTC time from which it may be read; written by watcher events
        /// as well as by the timer.
        /// </summary>
        static readonly ConcurrentDictionary<string, DateTime> DirtySources = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Documents to rebuild on the next tick that gets through.
        /// </summary>
        static readonly HashSet<Document> DirtyDocs = new HashSet<Document>();
        /// <summary>
        /// Every source path Refresh has grouped; OnFile reacts only to these, and the byte values
        /// are unused.
        /// </summary>
        static readonly ConcurrentDictionary<string, byte> Watched = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys of notices already shown; never cleared, so a notice repeats only for a new file
        /// version or another drawing.
        /// </summary>
        static readonly HashSet<string> Notified = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static Timer _timer;
        /// <summary>
        /// Set while a tick runs, so a tick starting before the previous one ends returns at once.
        /// </summary>
        static bool _busy;
        /// <summary>
        /// Every 15th tick, about 30 seconds at the 2000 ms interval, all cached sources are
        /// polled.
        /// </summary>
        const int WatchCheckPeriod = 15;

        public static event Action<Document> Changed;

        public static void Init()
        {
            DocumentCollection dm = Application.DocumentManager;
            // чертежи, уже открытые к этому заходу, событие открытия не встречали — учесть их тоже
            // и следить за их сессией сразу
            foreach (Document doc in dm)
            {
                // Already open drawings are rebuilt on the first tick and get command handlers,
                // just like newly created ones.
                DirtyDocs.Add(doc);
                AttachDoc(doc);
            }
            dm.DocumentCreated += (s, e) => { DirtyDocs.Add(e.Document); AttachDoc(e.Document); };
            dm.DocumentActivated += (s, e) => { if (e.Document != null) DirtyDocs.Add(e.Document); };
            // Dropping the snapshot and the dirty mark here keeps Tick from refreshing a document
            // that is going away.
            dm.DocumentToBeDestroyed += (s, e) => { States.Remove(e.Document); DirtyDocs.Remove(e.Document); };
            // A Windows Forms timer, so Tick runs on the UI thread.
            _timer = new Timer { Interval = 2000 };
            _timer.Tick += (s, e) => Tick();
            _timer.Start();
        }

        /// <summary>Подписка на завершение команд чертежа: после чужой команды проверяется,
        /// не изменился ли набор объектов-ссылок.</summary>
        static void AttachDoc(Document d)
        {
            if (d == null)
                return;
            // Ended, cancelled and failed commands all go through the same check.
            d.CommandEnded += OnCommandDone;
            d.CommandCancelled += OnCommandDone;
            d.CommandFailed += OnCommandDone;
        }

        static void OnCommandDone(object sender, CommandEventArgs e)
        {
            // Ignores senders that are not live documents and commands whose global name starts
            // with LS_; a null name counts as empty.
            if (!(sender is Document doc) || doc.IsDisposed || (e.GlobalCommandName ?? "").StartsWith("LS_", StringComparison.OrdinalIgnoreCase))
                return;
            try
            {
                // Ids of reference objects in the stored snapshot, or an empty set if the document
                // was never surveyed, in which case any reference object found marks it dirty.
                HashSet<ObjectId> was = new HashSet<ObjectId>((Get(doc) ?? new List<SourceGroup>()).SelectMany(g => g.Links).Select(l => l.Item.Id));
                HashSet<ObjectId> now = new HashSet<ObjectId>();
                using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (CivilItem it in CivilObjects.Collect(doc.Database, tr, false))
                        if (it.IsReference)
                            now.Add(it.Id);
                    tr.Commit();
                }
                // Only the sets of ids are compared, so an edit that keeps the same reference
                // objects does not mark the document here; any exception marks it, leaving the
                // rebuild to Tick.
                if (!now.SetEquals(was))
                    DirtyDocs.Add(doc);
            }
            catch (Exception) { DirtyDocs.Add(doc); }
        }

        /// <summary>Группы ссылок чертежа из памяти, null если чертёж не обследован.</summary>
        public static List<SourceGroup> Get(Document doc) =>
            doc != null && States.TryGetValue(doc, out var list) ? list : null;

        /// <summary>Пометить чертёж на пересчёт при ближайшем тике.</summary>
        public static void Request(Document doc)
        {
            if (doc != null)
                DirtyDocs.Add(doc);
        }

        /// <summary>Отметить источник на чтение, когда придёт срок. <c>delaySec == 0</c> — читать на ближайшем тике.</summary>
        static void MarkSource(string path, double delaySec) => DirtySources[path] = DateTime.UtcNow.AddSeconds(delaySec);

        static void Tick()
        {
            if (_busy)
                return;
            Document curr = Application.DocumentManager.MdiActiveDocument;
            // While the active document runs a command, the whole tick is skipped and the dirty
            // marks wait; if reading the command state throws, the tick goes on.
            try { if (curr != null && !string.IsNullOrEmpty(curr.CommandInProgress)) return; } catch (Exception) { }
            _busy = true;
            try
            {
                if (++Ticks % WatchCheckPeriod == 0)
                    foreach (var cv in Cache.ToList())
                    {
                        FileInfo fi = new FileInfo(cv.Key);
                        bool ex = fi.Exists;
                        // A cached entry stands for an existing file when it has Prints or Error;
                        // the empty entry stored for a missing file has neither. So a missing file
                        // that appears gives true against false and is marked, and so does an
                        // existing file whose write time or length differs from the cache.
                        if (ex != (cv.Value.Prints != null || cv.Value.Error != null) || ex && (fi.LastWriteTimeUtc != cv.Value.Write || fi.Length != cv.Value.Length))
                            MarkSource(cv.Key, 0);
                    }
                DateTime now = DateTime.UtcNow;
                foreach (KeyValuePair<string, DateTime> kv in DirtySources.ToList())
                {
                    // A source waits until its due time has passed and the file opens for reading.
                    if (kv.Value > now || !Ready(kv.Key))
                        continue;
                    DirtySources.TryRemove(kv.Key, out var _);
                    // Dropping the cache entry makes Source read the mark or scan again instead of
                    // reusing old prints.
                    Cache.Remove(kv.Key);
                    // Every document whose snapshot has a group for this path is queued, with
                    // PathFinder.Same deciding the match.
                    foreach (KeyValuePair<Document, List<SourceGroup>> st in States.ToList())
                        if (st.Value.Any(g => PathFinder.Same(g.Path, kv.Key)))
                            DirtyDocs.Add(st.Key);
                }
                foreach (Document doc in DirtyDocs.ToList())
                {
                    // The mark is cleared before Refresh, so a document whose Refresh throws is
                    // not retried until something marks it again.
                    DirtyDocs.Remove(doc);
                    try { Refresh(doc, true); }
                    catch (Exception) { }
                }
            }
            finally { _busy = false; }
        }

        /// <summary>Файл можно открыть на чтение, то есть сохранение завершено.</summary>
        static bool Ready(string path)
        {
            // A missing file counts as ready, so a deletion is processed at once.
            if (!File.Exists(path))
                return true;
            // An IOException, such as a file still being saved, defers the read to the next tick;
            // other errors such as denied access let the read go ahead.
            try { using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) return true; }
            catch (IOException) { return false; } // занят или ещё сохраняется — повтор на следующем тике
            catch (Exception) { return true; } // доступа нет — читать всё равно
        }

        public static List<SourceGroup> Refresh(Document doc, bool feedback = false)
        {
            if (doc == null || doc.IsDisposed)
                return null;
            List<CivilItem> refObjs;
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                // Only reference objects with a non-empty Source take part.
                refObjs = CivilObjects.Collect(doc.Database, tr, true)
                    .Where(i => i.IsReference && !string.IsNullOrEmpty(i.Source)).ToList();
                tr.Commit();
            }

            var groups = new List<SourceGroup>();
            // Sources are grouped case-insensitively by full path, so different spellings of one
            // file share a group; if GetFullPath throws, the raw string is the key.
            foreach (var bySource in refObjs.GroupBy(r => Normalize(r.Source), StringComparer.OrdinalIgnoreCase))
            {
                // The group keeps the first object's raw Source as its path, and Cache, Watched
                // and the watcher all use that spelling.
                string path = bySource.First().Source;
                var g = new SourceGroup { Path = path, Exists = File.Exists(path) };
                SourceCache src = g.Exists ? Source(path) : null;
                if (src != null)
                {
                    g.SavedBy = src.By;
                    g.SavedAt = src.At;
                    g.Error = src.Error;
                }
                // Without prints, because the file is missing or the read failed, there is no
                // comparison.
                var compared = src?.Prints != null ? PrintCompare.Compare(src.Prints, bySource.Select(r => r.ToPrint())) : null;

                // Links are sorted by kind, parent and name. A missing source makes every link
                // SourceMissing; otherwise a link takes the state PrintCompare gave its Key, or
                // Unknown when there is none.
                foreach (CivilItem r in bySource.OrderBy(r => r.Kind).ThenBy(r => r.Parent).ThenBy(r => r.Name))
                    g.Links.Add(new LinkEntry
                    {
                        Item = r,
                        State = !g.Exists ? LinkState.SourceMissing : compared != null && compared.TryGetValue(r.Key, out var s) ? s : LinkState.Unknown
                    });
                groups.Add(g);

                // Registers the path for OnFile and starts a watcher on its directory if that
                // directory has none yet.
                Watched[path] = 0; Watch(path);
                if (!g.Exists)
                    Cache[path] = new SourceCache(); // отсутствие файла тоже запоминается — опрос заметит его появление
            }
            // Groups are ordered by file name only.
            groups = groups.OrderBy(g => Path.GetFileName(g.Path)).ToList();
            States[doc] = groups;
            // The snapshot is stored before Changed fires, so handlers that call Get see the new
            // groups.
            Changed?.Invoke(doc);
            if (feedback)
                NotifyNew(doc, groups);
            return groups;
        }

        static string Normalize(string p) { try { return Path.GetFullPath(p); } catch (Exception) { return p; } }

        sealed class SourceCache
        {
            public DateTime Write;
            public long Length;
            /// <summary>null — объекты не удалось считать или файла нет.</summary>
            public List<ObjectPrint> Prints;
            public string By;
            public DateTime? At;
            public string Error;
        }

        static SourceCache Source(string path)
        {
            var fi = new FileInfo(path);
            // A cache entry is reused only when it has prints and both write time and length still
            // match; entries holding an error or a missing file are read again on every call.
            if (Cache.TryGetValue(path, out var c) && c.Prints != null && c.Write == fi.LastWriteTimeUtc && c.Length == fi.Length)
                return c;
            c = new SourceCache { Write = fi.LastWriteTimeUtc, Length = fi.Length };
            var mark = SourceMark.Read(path);
            // When the mark matches the drawing's write time, its stored objects, saver and save
            // time are used without scanning the drawing.
            if (mark != null && mark.Matches(fi.LastWriteTimeUtc))
            {
                c.Prints = mark.Objects;
                c.By = mark.SavedBy;
                c.At = mark.SavedAtUtc.ToLocalTime();
            }
            else
            {
                try
                {
                    // Otherwise the drawing itself is scanned, and the save time comes from the
                    // file's local last write time.
                    c.Prints = SourceScanner.Scan(path).Select(i => i.ToPrint()).ToList();
                    c.By = mark?.SavedBy != null && mark.Matches(fi.LastWriteTimeUtc)
                        ? mark.SavedBy
                        : null;
                    c.At = fi.LastWriteTime;
                }
                catch (Exception ex) { c.Error = ex.Message; }
            }
            // Failed reads are cached too: Error holds the message and Prints stays null, so the
            // group shows the error and its links stay Unknown.
            Cache[path] = c;
            return c;
        }

        static void Watch(string path)
        {
            string dir = Path.GetDirectoryName(path);
            // One watcher serves every source in a directory; an empty or missing directory gets
            // none and relies on the poll.
            if (string.IsNullOrEmpty(dir) || Watchers.ContainsKey(dir) || !Directory.Exists(dir))
                return;
            try
            {
                var w = new FileSystemWatcher(dir)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    IncludeSubdirectories = false
                };
                FileSystemEventHandler h = (s, e) => OnFile(e.FullPath);
                w.Changed += h; w.Created += h; w.Deleted += h;
                // Both the new and the old name are checked, so renaming a file onto or away from
                // a source path marks it.
                w.Renamed += (s, e) => { OnFile(e.FullPath); OnFile(e.OldFullPath); };
                w.EnableRaisingEvents = true;
                Watchers[dir] = w;
            }
            catch (Exception) { /* прав нет — останется тиковый опрос */ }
        }

        static void OnFile(string full)
        {
            if (string.IsNullOrEmpty(full))
                return;
            // файл с суффиксом .prilarel относится к чертежу с тем же именем без суффикса
            string name = full.EndsWith(SourceMark.Extension, StringComparison.OrdinalIgnoreCase) ? full.Substring(0, full.Length - SourceMark.Extension.Length) : full;
            // After the mark suffix is stripped, only .dwg paths count, so a change to a mark file
            // marks its drawing.
            if (!name.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
                return;
            // Watcher events arrive on thread-pool threads, and this path touches only the
            // concurrent Watched and DirtySources; matching against registered paths is
            // case-insensitive.
            foreach (string path in Watched.Keys)
                if (string.Equals(path, name, StringComparison.OrdinalIgnoreCase))
                {
                    // For example, events at 0 s and 1 s leave the source due at 4 s.
                    MarkSource(path, Debounce.TotalSeconds);
                    return;
                }
        }

        /// <summary>Сообщить о расхождениях — по каждому источнику чертежа один раз на версию файла.</summary>
        static void NotifyNew(Document doc, List<SourceGroup> groups)
        {
            var fresh = new List<string>();
            foreach (SourceGroup g in groups)
            {
                // The key ties a notice to the document, the source path and its write time in
                // ticks, or "missing", so a newly saved version or a deletion can raise a new
                // notice.
                string stamp = g.Exists ? File.GetLastWriteTimeUtc(g.Path).Ticks.ToString() : "missing";
                string key = doc.Name + "|" + g.Path + "|" + stamp;
                // Only SourceMissing, Changed and Removed produce a notice.
                if (g.Worst != LinkState.UpToDate && g.Worst != LinkState.Unknown && !Notified.Contains(key))
                {
                    Notified.Add(key);
                    fresh.Add(Describe(g));
                }
            }
            // All new notices for one document go out in a single Notifier.Show call.
            if (fresh.Count > 0)
                Notifier.Show(doc, fresh);
        }

        public static string Describe(SourceGroup g)
        {
            string name = "«" + Path.GetFileName(g.Path) + "»";
            if (!g.Exists)
                return name + ": файл не найден — укажите новое место («Сменить источник»)";
            // Changed links are listed by lowercased kind text and name, removed ones by name
            // only.
            var changed = g.Links.Where(l => l.State == LinkState.Changed).Select(l => CivilObjects.KindText(l.Item.Kind).ToLowerInvariant() + " «" + l.Item.Name + "»").ToList();
            var missing = g.Links.Where(l => l.State == LinkState.Removed).Select(l => "«" + l.Item.Name + "»").ToList();
            var tail = new List<string>();
            if (changed.Count > 0)
                tail.Add("изменено: " + string.Join(", ", changed));
            if (missing.Count > 0)
                tail.Add("нет в исходнике: " + string.Join(", ", missing));
            // With a saver, the stamp reads like " (user, 14:05)"; without one but with a time, it
            // shows day, month and time; otherwise it is empty.
            string stamp = g.SavedBy != null ? string.Format(" ({0}, {1:HH:mm})", g.SavedBy, g.SavedAt)
                : g.SavedAt.HasValue ? string.Format(" ({0:dd.MM HH:mm})", g.SavedAt) : "";
            return name + stamp + ": " + string.Join("; ", tail);
        }
    }
}
