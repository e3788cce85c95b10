/*
 * Drives the links tab for the active drawing: one list shows each source drawing with its linked
 * objects and their states, the other shows the drawings that use this drawing as a source. Reload
 * rebuilds both lists from LinkMonitor and the drawing's source mark. It runs on
 * LinkMonitor.Changed for the active document and on every Publisher.Published. Command actions go
 * through Run, which turns exceptions into an error status, and the slower ones set IsBusy so
 * command availability is checked again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using PrilaRel.Shared.Licensing;
using Obbeto.Civil.Infrastructure;
using Links.Civil.Services;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Input;
using Links.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
namespace Links.Civil.UI
{
    /// <summary>Модель вкладки панели: список чертежей, с которых взяты ссылки.</summary>
    public sealed class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Icons per object kind; ToVM gives every kind other than surface or alignment the profile
        /// glyph.
        /// </summary>
        private const string GlyphSurface = "\uE81E";
        private const string GlyphAlignment = "\uE8AB";
        private const string GlyphProfile = "\uE9D9";

        public ObservableCollection<SourceVM> Sources { get; } = new ObservableCollection<SourceVM>();
        /// <summary>
        /// One line per live subscriber in this drawing's source mark, as file name then folder;
        /// empty for a drawing not saved on disk.
        /// </summary>
        public ObservableCollection<string> UsedBy { get; } = new ObservableCollection<string>();
        private string _status, _documentName, _usedByTitle;
        /// <summary>
        /// _busy backs IsBusy; every CanExecute predicate except OpenSourceCommand's refuses to run
        /// while it is true.
        /// </summary>
        private bool _statusIsError, _busy;

        /// <summary>Панель активации.</summary>
        internal LicensePanel License { get; }

        public MainViewModel()
        {
            License = new LicensePanel(LinksService.License, "Лёгкие ссылки",
                msg => SetStatus(msg),
                "Подключённые ссылки остаются обычными ссылками Civil 3D. Подключать чертежи, "
                + "обновлять и менять источник — с лицензией. Сохранение исходников для коллег работает и без лицензии.");
            // A license change forces WPF to check CanExecute again, so license-gated buttons
            // update without waiting for WPF's own triggers.
            License.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(LicensePanel.LicenseOk)) CommandManager.InvalidateRequerySuggested();
            };

            // Add, SyncAll, Sync, AddMore and Relink need a valid license; Check, Unlink and
            // OpenSource work without one. Passing null makes Add show a file dialog.
            AddCommand = new RelayCommand(() => Add(null), () => HasDocument && !IsBusy && License.LicenseOk);
            // Enabled only when some group reports NeedsUpdate; SyncCommand syncs the same active
            // drawing without that condition.
            SyncAllCommand = new RelayCommand(() => Run(() =>
            {
                LinkActions.Sync(Application.DocumentManager.MdiActiveDocument);
            }), () => !IsBusy && License.LicenseOk && Sources.Any(s => s.NeedsUpdate));
            CheckCommand = new RelayCommand(Check, () => HasDocument && !IsBusy);
            SyncCommand = new RelayCommand(_ => Run(() => LinkActions.Sync(Application.DocumentManager.MdiActiveDocument)),
                _ => !IsBusy && License.LicenseOk);
            // Passes the group's path, so Add skips the dialog and offers only objects from that
            // file that are not yet linked; disabled when the file is missing.
            AddMoreCommand = new RelayCommand(p => { if (p is SourceVM sv) Add(sv.FullPath); },
                p => p is SourceVM sv2 && !sv2.Missing && !IsBusy && License.LicenseOk);
            RelinkCommand = new RelayCommand(p => { if (p is SourceVM sv) Relink(sv); },
                _ => !IsBusy && License.LicenseOk);
            UnlinkCommand = new RelayCommand(p => { if (p is SourceVM sv) Unlink(sv); }, _ => !IsBusy);
            OpenSourceCommand = new RelayCommand(p => { if (p is SourceVM sv) Run(() => LinkActions.OpenSource(sv.FullPath)); },
                p => p is SourceVM sv && !sv.Missing);

            // Only the active document's changes rebuild the tab; other documents reload when they
            // are activated while the palette is visible.
            LinkMonitor.Changed += d =>
            {
                if (ReferenceEquals(d, Application.DocumentManager.MdiActiveDocument)) Reload();
            };
            Publisher.Published += _ => Reload();
        }

        public object LicenseView => License;
        /// <summary>
        /// An assembly version a.b.c.d shows as "va.b.c".
        /// </summary>
        public string Version => "v" + typeof(MainViewModel).Assembly.GetName().Version.ToString(3);

        public bool HasSources => Sources.Count > 0;
        public bool HasUsedBy => UsedBy.Count > 0;
        public string UsedByTitle { get => _usedByTitle; private set => Set(ref _usedByTitle, value); }
        public bool AnyUpdate => Sources.Any(s => s.NeedsUpdate);

        /// <summary>
        /// Null when there are no sources. Changed objects are rows whose Tone is "warn", that is
        /// LinkState.Changed. Example: 5 objects from 2 drawings, 1 of them changed, gives "5
        /// ссылок из 2 чертежей · изменились в исходнике: 1".
        /// </summary>
        public string Summary
        {
            get
            {
                if (Sources.Count == 0) return null;
                var n = Sources.Sum(s => s.Objects.Count);
                var ch = Sources.Sum(s => s.Objects.Count(o => o.Tone == "warn"));
                var bad = Sources.Count(s => s.Missing);
                var t = $"{n} {Plural(n, "ссылка", "ссылки", "ссылок")} из {Sources.Count} {Plural(Sources.Count, "чертежа", "чертежей", "чертежей")}";
                if (ch > 0) t += $" · изменились в исходнике: {ch}";
                if (bad > 0) t += $" · не найдено файлов: {bad}";
                return t;
            }
        }

        public bool HasDocument => Application.DocumentManager.MdiActiveDocument != null;
        public string DocumentName { get => _documentName; private set => Set(ref _documentName, value); }
        public string Status { get => _status; private set => Set(ref _status, value); }
        public bool StatusIsError { get => _statusIsError; private set => Set(ref _statusIsError, value); }
        /// <summary>
        /// Checks commands again only when Set reports an actual change.
        /// </summary>
        public bool IsBusy { get => _busy; private set { if (Set(ref _busy, value)) CommandManager.InvalidateRequerySuggested(); } }

        public ICommand AddCommand { get; }
        public ICommand SyncAllCommand { get; }
        public ICommand CheckCommand { get; }
        public ICommand SyncCommand { get; }
        public ICommand AddMoreCommand { get; }
        public ICommand RelinkCommand { get; }
        public ICommand UnlinkCommand { get; }
        public ICommand OpenSourceCommand { get; }

        private void SetStatus(string text, bool error = false) { Status = text; StatusIsError = error; }

        public void Reload()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            Sources.Clear(); UsedBy.Clear();
            if (doc == null)
            {
                DocumentName = "Нет открытого чертежа";
                RaiseAll(); return;
            }
            DocumentName = Path.GetFileName(doc.Name);

            var groups = LinkMonitor.Get(doc);
            // When LinkMonitor.Get returns null, Request is called and the list stays empty for
            // now; a later Changed event for the active document reloads it.
            if (groups == null) { LinkMonitor.Request(doc); groups = new List<SourceGroup>(); }
            foreach (var g in groups) Sources.Add(ToVM(g));

            // с чем этот чертёж связан в других чертежах
            var file = LinkActions.Rooted(doc.Name);
            // Rooted is null for an unsaved drawing or for a path that isn't an existing file;
            // then no mark is read and UsedBy stays empty.
            var mark = file == null ? null : SourceMark.Read(file);
            if (mark != null)
                foreach (var s in mark.LiveSubscribers().OrderBy(x => x.Drawing))
                    UsedBy.Add(Path.GetFileName(s.Drawing) + "  ·  " + Path.GetDirectoryName(s.Drawing));
            UsedByTitle = UsedBy.Count == 0 ? null
                : $"Этот чертёж — исходник для {UsedBy.Count} {Plural(UsedBy.Count, "чертежа", "чертежей", "чертежей")}. " +
                  "При сохранении коллеги сразу получат уведомление об изменениях.";
            RaiseAll();
        }

        /// <summary>
        /// The computed properties above have no setters, so their change notifications are raised
        /// here; checking commands again covers those that depend on Sources or HasDocument.
        /// </summary>
        private void RaiseAll()
        {
            foreach (var p in new[] { nameof(HasSources), nameof(HasUsedBy), nameof(AnyUpdate), nameof(Summary), nameof(HasDocument) }) OnPropertyChanged(p);
            CommandManager.InvalidateRequerySuggested();
        }

        private static SourceVM ToVM(SourceGroup g)
        {
            var vm = new SourceVM
            {
                Group = g, FullPath = g.Path, FileName = Path.GetFileName(g.Path),
                Folder = Path.GetDirectoryName(g.Path),
                NeedsUpdate = g.NeedsUpdate, Missing = !g.Exists
            };
            vm.Objects = g.Links.Select(l => new ObjectVM
            {
                Entry = l,
                Glyph = l.Item.Kind == LinkKind.Surface ? GlyphSurface
                      : l.Item.Kind == LinkKind.Alignment ? GlyphAlignment : GlyphProfile,
                Text = l.Item.Name,
                Hint = l.Item.Kind == LinkKind.Profile ? "профиль · трасса «" + l.Item.Parent + "»" : CivilObjects.KindText(l.Item.Kind).ToLowerInvariant(),
                StateText = StateText(l.State), Tone = Tone(l.State)
            }).ToList();

            // The group row follows its worst state; any state outside the four named ones shows
            // the error text if Error is set, else "checking".
            var worst = g.Worst;
            vm.Tone = Tone(worst);
            // Suffix: author and time when SavedBy is set, time alone when only SavedAt is set,
            // nothing otherwise.
            var when = g.SavedBy != null ? $" · {g.SavedBy}, {g.SavedAt:dd.MM HH:mm}" : g.SavedAt.HasValue ? $" · {g.SavedAt:dd.MM HH:mm}" : "";
            vm.StateText = worst == LinkState.SourceMissing ? "Файл не найден — укажите новое место"
                         : worst == LinkState.Removed ? "Часть объектов удалена в исходнике" + when
                         : worst == LinkState.Changed ? "Исходник изменён" + when
                         : worst == LinkState.UpToDate ? "Актуально" + when
                         : (g.Error != null ? "Не удалось проверить: " + g.Error : "Проверяется…");
            return vm;
        }

        private static string StateText(LinkState s)
        {
            switch (s)
            {
                case LinkState.UpToDate: return "актуально";
                case LinkState.Changed: return "изменён — обновите";
                case LinkState.Removed: return "нет в исходнике";
                case LinkState.SourceMissing: return "нет файла";
                default: return "";
            }
        }
        /// <summary>
        /// Summary also matches "warn"; Removed and SourceMissing share "bad".
        /// </summary>
        private static string Tone(LinkState s)
        {
            switch (s)
            {
                case LinkState.UpToDate: return "ok";
                case LinkState.Changed: return "warn";
                case LinkState.Removed: case LinkState.SourceMissing: return "bad";
                default: return "unknown";
            }
        }
        /// <summary>
        /// Russian plural chosen by the last two digits: 1, 21 and 101 take one; 2–4 and 22–24 take
        /// few; 0, 5–20 and 25 take many. Example: 12 has m10 = 2 but m100 = 12, so it takes many.
        /// </summary>
        private static string Plural(int n, string one, string few, string many)
        {
            var m10 = n % 10; var m100 = n % 100;
            if (m10 == 1 && m100 != 11) return one;
            if (m10 >= 2 && m10 <= 4 && (m100 < 12 || m100 > 14)) return few;
            return many;
        }

        /// <summary>
        /// User and license errors are shown as they are, anything else is prefixed with "Ошибка:
        /// "; nothing is rethrown, so a failed action leaves the panel usable.
        /// </summary>
        private void Run(Action a)
        {
            try { a(); }
            catch (UserException ex) { SetStatus(ex.Message, true); }
            catch (LicenseException ex) { SetStatus(ex.Message, true); }
            catch (Exception ex) { SetStatus("Ошибка: " + ex.Message, true); }
        }

        /// <summary>
        /// finally clears IsBusy even if the refresh throws, and Run then reports the exception;
        /// the status reads Summary from Sources as they stand afterwards.
        /// </summary>
        private void Check()
        {
            Run(() =>
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                IsBusy = true;
                try { LinkMonitor.Refresh(doc); }
                finally { IsBusy = false; }
                SetStatus(Sources.Count == 0 ? "В чертеже нет ссылок на другие чертежи" : "Проверено: " + Summary);
            });
        }

        /// <summary>
        /// Steps: pick or take the source, refuse the current drawing, scan the source, let the
        /// user choose among objects not yet linked from that file, link them, publish the scan to
        /// the source and refresh the monitor.
        /// </summary>
        private void Add(string source)
        {
            Run(() =>
            {
                LinksService.EnsureLicense();
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // The dialog starts in the current drawing's folder only when that drawing exists
                // on disk.
                if (source == null)
                {
                    var dlg = new OpenFileDialog
                    {
                        Title = "Чертёж с поверхностями, трассами и профилями",
                        Filter = "Чертежи AutoCAD (*.dwg)|*.dwg",
                        InitialDirectory = LinkActions.Rooted(doc.Name) != null ? Path.GetDirectoryName(doc.Name) : null
                    };
                    if (dlg.ShowDialog() != true) return;
                    source = dlg.FileName;
                }
                if (PathFinder.Same(source, doc.Name))
                    throw new UserException("Это текущий чертёж — выберите другой.");

                List<CivilItem> found;
                // finally clears IsBusy even when Scan throws; Run then reports the error.
                IsBusy = true;
                try
                {
                    SetStatus("Чтение «" + Path.GetFileName(source) + "»…");
                    found = SourceScanner.Scan(source);
                }
                finally { IsBusy = false; }

                if (found.Count == 0)
                    throw new UserException("В «" + Path.GetFileName(source) + "» нет поверхностей и трасс.");

                // уже подключённые из этого файла — чтобы не предлагать повторно
                var linked = new HashSet<string>((LinkMonitor.Get(doc) ?? new List<SourceGroup>())
                    .Where(g => PathFinder.Same(g.Path, source)).SelectMany(g => g.Links).Select(l => l.Item.Key));

                // Keys already linked from this file, taken from every group with a matching path,
                // let the picker leave those objects out.
                var pick = new AddWindow(source, found, linked);
                pick.ApplyTheme(PaletteHost.Dark);
                if (Application.ShowModalWindow(pick) != true || pick.Selected.Count == 0)
                {
                    SetStatus(null);
                    return;
                }

                IsBusy = true;
                ReferenceService.Result res;
                try
                {
                    SetStatus("Подключение…");
                    res = ReferenceService.Link(doc, source, pick.Selected);
                }
                finally { IsBusy = false; }

                // Passes this drawing's rooted path, or doc.Name as it is when the drawing is
                // unsaved; a failure here is swallowed, so the link result is still reported.
                try { Publisher.Write(source, found.Select(i => i.ToPrint()).ToList(), LinkActions.Rooted(doc.Name) ?? doc.Name); }
                catch (Exception) { }
                LinkMonitor.Refresh(doc);

                var parts = new List<string>();
                if (res.Created.Count > 0) parts.Add("Подключено: " + string.Join(", ", res.Created));
                if (res.Skipped.Count > 0) parts.Add(string.Join(", ", res.Skipped));
                if (res.Failed.Count > 0) parts.Add("Не удалось: " + string.Join("; ", res.Failed));
                // Error styling applies only when something failed and nothing was created: 2
                // created and 1 failed gives a normal status.
                SetStatus(string.Join(". ", parts), res.Failed.Count > 0 && res.Created.Count == 0);
            });
        }

        /// <summary>Меняет источник группы.</summary>
        private void Relink(SourceVM s)
        {
            Run(() =>
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                // Starts in the old folder if it still exists, else in the current drawing's
                // folder when that drawing is saved on disk, with the old file name filled in.
                var dlg = new OpenFileDialog
                {
                    Title = "Новое место «" + s.FileName + "»",
                    Filter = "Чертежи AutoCAD (*.dwg)|*.dwg",
                    FileName = s.FileName,
                    InitialDirectory = Directory.Exists(s.Folder) ? s.Folder : LinkActions.Rooted(doc.Name) != null ? Path.GetDirectoryName(doc.Name) : null
                };
                if (dlg.ShowDialog() != true) return;
                IsBusy = true;
                // Relink's UserException, for a source that still exists or for the current
                // drawing, reaches Run as an error status.
                try { SetStatus(LinkActions.Relink(doc, s.Group, dlg.FileName)); }
                finally { IsBusy = false; }
            });
        }

        /// <summary>Удаляет объекты-ссылки этой группы из чертежа. Подписи и сечения, построенные по ним, обнулятся.</summary>
        private void Unlink(SourceVM s)
        {
            // Confirmation comes before Run, so Cancel changes nothing; the count in the prompt is
            // the group's row count.
            if (MessageBox.Show($"Удалить из чертежа ссылки на объекты «{s.FileName}» ({s.Objects.Count})?\n\n" +
                                "Объекты-ссылки будут удалены из чертежа. Подписи, сечения и другие объекты, "
                              + "построенные по ним, могут потерять основу.",
                "Лёгкие ссылки", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) != MessageBoxResult.OK) return;
            Run(() =>
            {
                // Unlink skips objects that are already erased, so this count can be lower than
                // the one in the prompt.
                var n = LinkActions.Unlink(Application.DocumentManager.MdiActiveDocument, s.Group);
                SetStatus($"Удалено ссылок: {n}");
            });
        }
    }
}
