using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DataShortcuts;
using HostStub;
using Links.Civil;
using Links.Civil.Services;
using Links.Core;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Links.Tests
{
    /// <summary>The plug-in loaded once into the host stand-in, as the host program loads it.</summary>
    public sealed class HostFixture
    {
        public readonly string LoadOutput;

        public HostFixture()
        {
            // The load runs with a document open; that document is discarded afterward, and the
            // load's console output is kept for the banner test.
            var doc = Application.DocumentManager.Open(PluginTests.Dwg(PluginTests.NewDir(), "start.dwg", ""), false);
            LoadOutput = PluginTests.Out(() => Host.Load(typeof(PluginApp).Assembly));
            doc.CloseAndDiscard();
        }
    }

    /// <summary>
    /// ICollectionFixture makes xUnit build one HostFixture for every class in the "host"
    /// collection, and classes in the same collection never run in parallel, so the shared host
    /// state is not raced.
    /// </summary>
    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }

    [Collection("host")]
    public sealed class PluginTests : IDisposable
    {
        /// <summary>Surface EG, alignment A1 with profile P1.</summary>
        internal const string Own = "<Surface name='EG' points='10' minElevation='1' maxElevation='2'/>"
            + "<Alignment name='A1' length='100' startStation='0' endStation='100'><Profile name='P1' startStation='0' endStation='100' minElevation='1' maxElevation='3'/></Alignment>";

        readonly HostFixture _host;
        public PluginTests(HostFixture host) { _host = host; }

        public void Dispose()
        {
            // Closing every document keeps one test's drawings from showing up in the next test's
            // document list or monitor.
            foreach (Document d in Application.DocumentManager) d.CloseAndDiscard();
        }

        internal static string NewDir()
        {
            // Each call gets its own Guid folder under a shared "links-tests" parent, so drawings
            // with the same name in different tests never collide.
            var dir = Path.Combine(Path.GetTempPath(), "links-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal static string Dwg(string dir, string name, string body)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, "<Drawing>" + body + "</Drawing>");
            return path;
        }

        internal static string Out(Action action)
        {
            var old = Console.Out;
            var w = new StringWriter();
            Console.SetOut(w);
            try { action(); }
            finally { Console.SetOut(old); }
            return w.ToString();
        }

        static Document Open(string path) { return Application.DocumentManager.Open(path, false); }

        /// <summary>
        /// Returns as soon as done() holds or the time runs out, and never fails by itself, so
        /// callers assert afterward; PumpUntil(() =&gt; false, 3) just pumps for 3 s.
        /// </summary>
        static void PumpUntil(Func<bool> done, int seconds)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < seconds)
            {
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(50);
            }
        }

        [Fact]
        public void Initialize_PrintsBanner_RegistersCommands_StartsMonitor()
        {
            Assert.Contains("Лёгкие ссылки 1.0.0 загружены. Команда: LS, вкладка PrilaRel", _host.LoadOutput);
            var doc = Open(Dwg(NewDir(), "t.dwg", ""));
            // The monitor attaches to a newly opened document after opening rather than at once,
            // so the test pumps up to 6 s before checking.
            PumpUntil(() => LinkMonitor.Get(doc) != null, 6);
            Assert.NotNull(LinkMonitor.Get(doc));
            // The host's unknown-command text must not appear, which proves both commands are
            // registered; the licence denial LS_SYNC prints is allowed.
            Assert.DoesNotContain("Unknown command", Out(() => { Host.Run("LS_REFRESH"); Host.Run("LS_SYNC"); }));
        }

        [Fact]
        public void LsRefresh_ComparesReferencesWithTheirSource_WithoutNotice()
        {
            string dir = NewDir();
            Dwg(dir, "s.dwg", Own);
            var doc = Open(Dwg(dir, "t.dwg", "<Surface name='EG' source='s.dwg' points='10' minElevation='1' maxElevation='2'/>"
                + "<Alignment name='A1' source='s.dwg' length='90' startStation='0' endStation='90'><Profile name='P2' source='s.dwg' startStation='0'/></Alignment>"));
            string output = Out(() => Host.Run("LS_REFRESH"));
            var g = LinkMonitor.Get(doc).Single();
            // EG matches its source (10 points, 1–2) and is UpToDate. A1 has length 90 against the
            // source's 100 and is Changed. P2 does not exist in the source, which has P1, and is
            // Removed. All three point to s.dwg, so they form a single group.
            Assert.Equal(new[] { "EG:UpToDate", "A1:Changed", "P2:Removed" }, g.Links.Select(l => l.Item.Name + ":" + l.State));
            // A refresh updates the states without printing the change notice, which begins with
            // this prefix.
            Assert.DoesNotContain("Лёгкие ссылки: «", output);
        }

        [Fact]
        public void LsSync_WithoutLicence_IsDenied_AndQueuesNothing()
        {
            Open(Dwg(NewDir(), "t.dwg", ""));
            Assert.Contains(LinksService.License.DenyReason(), Out(() => Host.Run("LS_SYNC")));
            // Pumping after the denial prints nothing, which shows no sync work was left queued.
            Assert.Equal("", Out(Host.Pump));
        }

        [Fact]
        public void Link_CreatesSkipsDropsAndFails_AndKeepsTheAssociation()
        {
            string dir = NewDir(), source = Dwg(dir, "s.dwg", Own + "<Surface name='FG' points='20' minElevation='3' maxElevation='4'/>"
                + "<Surface name='HG' points='30' minElevation='5' maxElevation='6'/><Alignment name='A2' length='50' startStation='0' endStation='50'/>");
            var target = Open(Dwg(dir, "t.dwg", "<Surface name='EG' source='s.dwg' points='10' minElevation='1' maxElevation='2'/>"));
            // Sets a project id on the target so the test can check below that linking leaves it
            // unchanged.
            CivilDocument.GetCivilDocument(target.Database).Settings.AssociateShortcutProjectId = "own project";
            var items = SourceScanner.Scan(source);

            // The fake "Gone" item exists in the target list only, to force one failure among the
            // successes.
            var r = ReferenceService.Link(target, source, items.Append(new CivilItem { Kind = LinkKind.Surface, Name = "Gone" }).ToList());

            // FG, HG, A2 and profile P1 are created; EG is skipped because the target already
            // references it, and Gone fails with a reason after the dash.
            Assert.Equal(new[] { "Поверхность «FG»", "Поверхность «HG»", "Трасса «A2»", "Профиль «P1» (трасса «A1»)" }, r.Created);
            Assert.Equal(new[] { "Поверхность «EG» — уже подключён" }, r.Skipped);
            Assert.StartsWith("Поверхность «Gone» — ", r.Failed.Single());
            // Linking must leave the target as the active document.
            Assert.Same(target, Application.DocumentManager.MdiActiveDocument);
            Assert.Equal("own project", DataShortcuts.GetAssociateShortcutProjectIdFromDrawing(target.Database));
            Func<IEnumerable<CivilItem>, IEnumerable<string>> values = l => l.Select(i => i.Kind + " " + i.Name + " " + i.Print).OrderBy(v => v);
            // Every scanned item must end up as a reference to this source in the target with the
            // same kind, name and print.
            Assert.Equal(values(items), values(Collect(target.Database, true).Where(i => i.IsReference && PathFinder.Same(i.Source, source))));
        }

        [Fact]
        public void Repair_RepointsReferencesWhoseSourceIsGone_ReportsTheRest()
        {
            string dir = NewDir(), moved = Dwg(dir, "moved.dwg", Own);
            var doc = Open(Dwg(dir, "t.dwg", "<Surface name='EG' source='old.dwg' points='10' minElevation='1' maxElevation='2'/>"
                + "<Surface name='Gone' source='old.dwg'/>"));
            var errors = new List<string>();

            // Collect without prints is enough to gather the ids of all references.
            int n = ReferenceService.Repair(doc, Collect(doc.Database, false).Select(i => i.Id), moved, errors);

            // old.dwg does not exist, and moved.dwg holds EG but not Gone, so only EG is repointed
            // and Gone is reported as not reassigned.
            Assert.Equal(1, n);
            Assert.EndsWith(": не переназначена", errors.Single());
            Assert.Equal(moved, Collect(doc.Database, false).Single(i => i.Name == "EG").Source);
        }

        [Fact]
        public void Unlink_ErasesTheGroupsReferences_AndDropsTheSubscriber()
        {
            string dir = NewDir(), source = Dwg(dir, "s.dwg", Own);
            string target = Dwg(dir, "t.dwg", "<Surface name='EG' source='s.dwg'/><Alignment name='A1' source='s.dwg'><Profile name='P1' source='s.dwg'/></Alignment>");
            // Writes the source's mark with no prints and the target as subscriber, so Unlink has
            // a subscriber to drop.
            Publisher.Write(source, new List<ObjectPrint>(), target);
            var doc = Open(target);

            int n = LinkActions.Unlink(doc, LinkMonitor.Refresh(doc).Single());

            // The group holds EG, A1 and P1, so three references are erased; the target then has
            // no objects, and the monitor has no groups.
            Assert.Equal(3, n);
            Assert.Empty(Collect(doc.Database, false));
            Assert.Empty(SourceMark.Read(source).Subscribers);
            Assert.Empty(LinkMonitor.Get(doc));
        }

        [Fact]
        public void OpenSource_OpensOrActivates_RefusesAMissingFile()
        {
            string dir = NewDir(), source = Dwg(dir, "s.dwg", Own);
            var other = Open(Dwg(dir, "t.dwg", ""));
            // The source is not yet open, so OpenSource opens it and makes it active.
            LinkActions.OpenSource(source);
            var opened = Application.DocumentManager.MdiActiveDocument;
            Assert.Equal(source, opened.Name);
            Application.DocumentManager.MdiActiveDocument = other;
            LinkActions.OpenSource(source);
            // With another document active, OpenSource activates the copy already open instead of
            // opening it again, so the count stays at 2.
            Assert.Same(opened, Application.DocumentManager.MdiActiveDocument);
            Assert.Equal(2, Application.DocumentManager.Count);
            Assert.StartsWith("Файл не найден", Assert.Throws<UserException>(() => LinkActions.OpenSource(Path.Combine(dir, "no.dwg"))).Message);
        }

        [Fact]
        public void Watch_NoticesAChangedSourceOncePerVersion_AndAMissingOne()
        {
            string dir = NewDir(), source = Dwg(dir, "s.dwg", Own);
            var doc = Open(Dwg(dir, "t.dwg", "<Surface name='EG' source='s.dwg' points='10' minElevation='1' maxElevation='2'/>"));
            // Waits until the monitor has found the one source group before the file changes under
            // it.
            PumpUntil(() => LinkMonitor.Get(doc)?.Count == 1, 6);
            string output = Out(() =>
            {
                // Raising maxElevation from 2 to 5 changes the source surface's print, so the link
                // should become Changed.
                File.WriteAllText(source, File.ReadAllText(source).Replace("maxElevation='2'", "maxElevation='5'"));
                PumpUntil(() => LinkMonitor.Get(doc).Single().Worst == LinkState.Changed, 10);
                // An extra Request and 3 s more pumping give the monitor a chance to repeat
                // itself; the assertion below requires the notice for this version exactly once.
                LinkMonitor.Request(doc);
                PumpUntil(() => false, 3);
            });
            Assert.Single(output.Split('\n'), l => l.StartsWith("Лёгкие ссылки: «s.dwg»") && l.EndsWith("изменено: поверхность «EG»"));

            File.Delete(source);
            // Deleting the source must turn both the group and its single link into SourceMissing.
            PumpUntil(() => LinkMonitor.Get(doc).Single().Worst == LinkState.SourceMissing, 10);
            Assert.Equal(LinkState.SourceMissing, LinkMonitor.Get(doc).Single().Links.Single().State);
        }

        [Fact]
        public void Scan_ListsOwnObjectsOnly_RefusesMissingOrUnreadableFiles()
        {
            string dir = NewDir();
            var items = SourceScanner.Scan(Dwg(dir, "s.dwg", Own + "<Surface name='R' source='other.dwg'/>"));
            // The reference R in the source is skipped, so only the drawing's own EG, A1 and P1
            // are listed, in drawing order.
            Assert.Equal(new[] { "EG", "A1", "P1" }, items.Select(i => i.Name));
            Assert.StartsWith("Файл не найден", Assert.Throws<UserException>(() => SourceScanner.Scan(Path.Combine(dir, "no.dwg"))).Message);
            File.WriteAllText(Path.Combine(dir, "bad.dwg"), "not a drawing");
            // Content that is not a drawing gives a UserException naming the file, rather than an
            // empty list.
            Assert.StartsWith("Не удалось прочитать «bad.dwg»", Assert.Throws<UserException>(() => SourceScanner.Scan(Path.Combine(dir, "bad.dwg"))).Message);
        }

        static List<CivilItem> Collect(Database db, bool prints)
        {
            // The transaction is disposed when Collect returns; the returned items must hold only
            // plain values, not open objects.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                return CivilObjects.Collect(db, tr, prints);
        }

        [Fact]
        public void Collect_ListsKindsParentsAndReferences_PrintsOnlyWhenAsked()
        {
            var db = new Database(false, true);
            db.ReadDwgFile(Dwg(NewDir(), "t.dwg", Own + "<Surface name='R' source='/x/s.dwg' points='10' minElevation='1' maxElevation='2'/>"), FileOpenMode.OpenForReadAndAllShare, true, null);
            var items = Collect(db, true);
            // Format is "Kind Name Parent IsReference Print"; only P1 has a parent, which is why
            // the others show two spaces. Prints are points;min;max for a surface,
            // length;start;end for an alignment, and start;end;min;max for a profile.
            Assert.Equal(new[] { "Surface EG  False 10;1;2", "Surface R  True 10;1;2", "Alignment A1  False 100;0;100", "Profile P1 A1 False 0;100;1;3" },
                items.Select(i => $"{i.Kind} {i.Name} {i.Parent} {i.IsReference} {i.Print}"));
            Assert.Equal("/x/s.dwg", items[1].Source);
            // R's source /x/s.dwg does not exist, so SourceExists is false even though the
            // reference is listed.
            Assert.False(items[1].SourceExists);
            // Without prints requested, Print stays null for every item.
            Assert.All(Collect(db, false), i => Assert.Null(i.Print));
        }

        [Fact]
        public void PublisherWrite_AddsSubscriber_AndTheMonitorTakesPrintsFromTheMark()
        {
            string dir = NewDir(), source = Dwg(dir, "s.dwg", Own), target = Dwg(dir, "t.dwg", "<Surface name='EG' source='s.dwg' points='10' minElevation='1' maxElevation='2'/>");
            // The mark's print for EG differs from the target reference's 10;1;2, even though
            // s.dwg itself still matches it.
            Publisher.Write(source, new List<ObjectPrint> { new ObjectPrint { Kind = LinkKind.Surface, Name = "EG", Print = "from the mark" } }, target);
            Assert.Equal(target, SourceMark.Read(source).Subscribers.Single().Drawing);
            // Changed therefore shows that the monitor compares against the prints in the mark,
            // not against the source file.
            Assert.Equal(LinkState.Changed, LinkMonitor.Refresh(Open(target)).Single().Links.Single().State);
        }

        [Fact]
        public void Save_UpdatesTheMarkOfASource_AndWritesNoneForOthers()
        {
            string dir = NewDir(), source = Dwg(dir, "s.dwg", Own), other = Dwg(dir, "o.dwg", Own);
            // An empty mark makes s.dwg a published source; o.dwg gets none, to show that saving
            // it writes none.
            new SourceMark().TryWrite(source, out _);
            string published = null;
            Action<string> seen = p => published = p;
            Publisher.Published += seen;
            try
            {
                Open(source);
                Host.Run("SAVE");
                Open(other);
                Host.Run("SAVE");
            }
            finally { Publisher.Published -= seen; }
            var mark = SourceMark.Read(source);
            Assert.Equal(source, published);
            Assert.Equal(Environment.UserName, mark.SavedBy);
            // The mark's write ticks must match the saved file's time within Matches' 3 s
            // tolerance.
            Assert.True(mark.Matches(File.GetLastWriteTimeUtc(source)));
            // After the save, the mark holds EG's print read fresh from the drawing.
            Assert.Equal("Surface|EG=10;1;2", mark.Objects[0].Key + "=" + mark.Objects[0].Print);
            Assert.False(File.Exists(SourceMark.PathFor(other)));
        }

        [Fact]
        public void NotifierShow_WritesTheLinesOnTheCommandLine()
        {
            var doc = Open(Dwg(NewDir(), "t.dwg", ""));
            string output = Out(() => Notifier.Show(doc, new List<string> { "first", "second" }));
            // Each line is printed on its own command-line line, behind the product prefix.
            Assert.Contains("\nЛёгкие ссылки: first\nЛёгкие ссылки: second", output);
        }

        static LinkEntry Entry(LinkState state, LinkKind kind = LinkKind.Surface, string name = "EG")
        {
            return new LinkEntry { State = state, Item = new CivilItem { Kind = kind, Name = name } };
        }

        [Theory]
        [InlineData(false, "SourceMissing,Changed", "SourceMissing", true)]
        [InlineData(true, "Removed,Changed,UpToDate", "Changed", true)]
        [InlineData(true, "Removed,UpToDate", "Removed", true)]
        [InlineData(true, "UpToDate,UpToDate", "UpToDate", false)]
        [InlineData(true, "UpToDate,Unknown", "Unknown", false)]
        [InlineData(true, "", "UpToDate", false)]
        public void SourceGroup_WorstAndNeedsUpdate(bool exists, string states, string worst, bool needsUpdate)
        {
            var g = new SourceGroup { Exists = exists };
            // Splitting "" with RemoveEmptyEntries gives a group with no links.
            g.Links.AddRange(states.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => Entry((LinkState)Enum.Parse(typeof(LinkState), s))));
            // A missing source gives SourceMissing whatever the links say. Otherwise Changed
            // outranks Removed, Removed outranks UpToDate, and Unknown outranks UpToDate but needs
            // no update. A group with no links is UpToDate.
            Assert.Equal(worst, g.Worst.ToString());
            Assert.Equal(needsUpdate, g.NeedsUpdate);
        }

        [Fact]
        public void Describe_NamesTheMissingFile_OrTheChangedAndRemovedObjectsWithTheSave()
        {
            var at = new DateTime(2026, 11, 3, 14, 5, 0);
            Assert.Equal("«s.dwg»: файл не найден — укажите новое место («Сменить источник»)",
                LinkMonitor.Describe(new SourceGroup { Path = "/d/s.dwg", Exists = false }));
            var g = new SourceGroup { Path = "/d/s.dwg", Exists = true, SavedBy = "Иван", SavedAt = at };
            g.Links.AddRange(new[] { Entry(LinkState.Changed, LinkKind.Alignment, "A1"), Entry(LinkState.Removed, LinkKind.Profile, "P1"), Entry(LinkState.UpToDate) });
            // Only the file name is shown. The saver and the time are put in brackets, and changed
            // objects are named with their kind and removed ones by name only. UpToDate links are
            // left out.
            Assert.Equal("«s.dwg» (Иван, 14:05): изменено: трасса «A1»; нет в исходнике: «P1»", LinkMonitor.Describe(g));
            g.SavedBy = null;
            // Without a saver, the day and month go before the time.
            Assert.StartsWith("«s.dwg» (03.11 14:05): ", LinkMonitor.Describe(g));
        }
    }
}
