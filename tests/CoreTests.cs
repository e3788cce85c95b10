/*
 * Unit tests for the host-free Links.Core parts: how PrintCompare.Compare sorts links against
 * source prints, the text ObjectPrint.Make produces, SourceMark's write/read round trip, staleness
 * check and subscriber list, and PathFinder's candidate, relative-path and sameness rules. xUnit
 * builds a new instance for each test, so each test gets a fresh temp folder made in the
 * constructor and removed in Dispose, and mark files never leak between tests. P maps
 * slash-separated relative paths into that folder, so InlineData stays the same on any platform.
 * InGerman runs a call under de-DE to show that formatting ignores the current culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Links.Core;
using Xunit;

namespace Links.Tests
{
    public class CoreTests : IDisposable
    {
        /// <summary>
        /// The Guid in "N" form (no hyphens) gives every instance its own folder, so repeated or
        /// parallel runs never share files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "LinksTests_" + Guid.NewGuid().ToString("N"));
        public CoreTests() { Directory.CreateDirectory(dir); }
        /// <summary>
        /// Errors while deleting are swallowed, so a file still held open cannot turn cleanup into
        /// a failure of a test that passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        // "A/b.dwg" -> <temp>/A/b.dwg; null and "" pass through.
        string P(string rel) => string.IsNullOrEmpty(rel) ? rel : Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar));

        /// <summary>
        /// Parent is optional; only the profile tests pass one, because a profile's parent becomes
        /// part of its compare key.
        /// </summary>
        static ObjectPrint Obj(LinkKind kind, string name, string print, string parent = null) =>
            new ObjectPrint { Kind = kind, Name = name, Parent = parent, Print = print };

        [Fact]
        public void Compare_ClassifiesUpToDateChangedRemoved()
        {
            const LinkKind S = LinkKind.Surface;
            var src = new[] { Obj(S, "S1", "1;2"), Obj(S, "S2", "1;2"), Obj(S, "Unlinked", "x") };
            var links = new[] { Obj(S, "S1", "1;2"), Obj(S, "S2", "1;3"), Obj(S, "Gone", "1;2") };
            // Compare returns a map keyed "Kind|NAME". S1 has equal prints and gives UpToDate. S2
            // has "1;2" against "1;3" and gives Changed. Gone has no source object and gives
            // Removed, keyed "Surface|GONE", which shows that names are upper-cased in the key.
            var r = PrintCompare.Compare(src, links);
            // A source object no link names gets no entry.
            Assert.Equal("Surface|GONE=Removed Surface|S1=UpToDate Surface|S2=Changed", string.Join(" ", r.OrderBy(x => x.Key).Select(x => x.Key + "=" + x.Value)));
        }

        [Fact]
        public void Compare_KeyIgnoresCaseAndOuterSpaces()
        {
            // "  aXIS 1 " is trimmed and upper-cased to the same key as "Axis 1", so the two meet
            // and their equal prints give UpToDate.
            var r = PrintCompare.Compare(new[] { Obj(LinkKind.Alignment, "Axis 1", "p") }, new[] { Obj(LinkKind.Alignment, "  aXIS 1 ", "p") });
            Assert.Equal(new[] { "Alignment|AXIS 1" }, r.Keys);
            Assert.Equal(LinkState.UpToDate, r.Values.Single());
        }

        [Fact]
        public void Compare_ProfileParentIsPartOfKey()
        {
            const LinkKind Pr = LinkKind.Profile;
            var src = new[] { Obj(Pr, "EG", "a", "A1"), Obj(Pr, "EG", "b", "A2") };
            // Profile keys read "Profile|PARENT|NAME". " a1 " folds to A1 and matches with print
            // a, giving UpToDate. A2 has print b in the source against a in the link, giving
            // Changed. A3 has no source object, giving Removed. The two EG profiles stay apart
            // because their parents differ.
            var links = new[] { Obj(Pr, "eg", "a", " a1 "), Obj(Pr, "EG", "a", "A2"), Obj(Pr, "EG", "a", "A3") };
            var r = PrintCompare.Compare(src, links);
            Assert.Equal(LinkState.UpToDate, r["Profile|A1|EG"]);
            Assert.Equal(LinkState.Changed, r["Profile|A2|EG"]);
            Assert.Equal(LinkState.Removed, r["Profile|A3|EG"]);
        }

        static string InGerman(Func<string> f)
        {
            // de-DE uses a comma as its decimal separator; the culture is put back in finally, so
            // a throwing call cannot leave later tests on this thread in German.
            var old = CultureInfo.CurrentCulture; CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { return f(); } finally { CultureInfo.CurrentCulture = old; }
        }

        [Fact]
        public void Make_UsesInvariantCulture() =>
            Assert.Equal("1.5;0.25;1234.5;1234567;x", InGerman(() => ObjectPrint.Make(1.5, 0.25f, 1234.5m, 1234567, "x")));

        /// <summary>
        /// 2.50 prints as "2.5" because the trailing zero is dropped; 1.23456 prints as "1.235"
        /// because it is rounded at the third decimal.
        /// </summary>
        [Theory]
        [InlineData(2.50, "2.5")]
        [InlineData(1.23456, "1.235")]
        public void Make_RoundsToThreeDecimalsDroppingZeros(double value, string expected) =>
            Assert.Equal(expected, InGerman(() => ObjectPrint.Make(value)));

        [Fact]
        public void Make_NaNAndInfinityPrintAsDash() =>
            Assert.Equal("-;-;-", ObjectPrint.Make(double.NaN, double.PositiveInfinity, double.NegativeInfinity));

        /// <summary>
        /// A null field leaves an empty slot between separators ("a;;1"), and a trailing empty
        /// string leaves a trailing ';'.
        /// </summary>
        [Fact]
        public void Make_NullIsEmptyField() => Assert.Equal("a;;1|a;", ObjectPrint.Make("a", null, 1.0) + "|" + ObjectPrint.Make("a", ""));

        [Fact]
        public void Mark_WriteThenRead_GivesSameContent()
        {
            string dwg = P("site.dwg");
            var when = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            var m = new SourceMark { SavedBy = "anna", Machine = "PC1", SavedAtUtc = when, DwgWriteTicks = 1234567 };
            m.Objects.Add(Obj(LinkKind.Profile, "EG", "1.5;-", "A1"));
            m.AddSubscriber(P("other.dwg"), "bob", when);
            // TryWrite puts its failure text in err, which becomes the assertion message if the
            // write fails.
            Assert.True(m.TryWrite(dwg, out string err), err);
            m.SavedBy = "carl"; // the second write replaces the mark
            Assert.True(m.TryWrite(dwg, out err), err);
            // The drawing itself is never created, so the folder must hold only the mark at
            // PathFor(dwg), with no temp file left behind.
            Assert.Equal(new[] { SourceMark.PathFor(dwg) }, Directory.GetFiles(dir)); // no temp file left

            var r = SourceMark.Read(dwg);
            // Read must return the values of the second write, with the UTC time and the tick
            // count intact.
            Assert.Equal(("carl", "PC1", when, 1234567L), (r.SavedBy, r.Machine, r.SavedAtUtc, r.DwgWriteTicks));
            Assert.Equal((LinkKind.Profile, "A1", "EG", "1.5;-"), r.Objects.Select(o => (o.Kind, o.Parent, o.Name, o.Print)).Single());
            Assert.Equal((P("other.dwg"), "bob", when), r.Subscribers.Select(s => (s.Drawing, s.User, s.LinkedAtUtc)).Single());
        }

        /// <summary>
        /// Read yields null rather than throwing when the mark file is absent, is not XML, or is
        /// well-formed XML with a different root element.
        /// </summary>
        [Theory]
        [InlineData(null)] // no mark at all
        [InlineData("not xml <")]
        [InlineData("<?xml version=\"1.0\"?><OtherTool Version=\"1\" />")]
        public void Mark_MissingForeignOrBrokenFile_ReadsAsNull(string content)
        {
            string dwg = P("site.dwg");
            if (content != null) File.WriteAllText(SourceMark.PathFor(dwg), content);
            Assert.Null(SourceMark.Read(dwg));
        }

        [Theory]
        [InlineData(29999999, true)]
        [InlineData(30000000, false)] // exactly 3 s is stale
        [InlineData(-30000000, false)]
        public void Mark_Matches_Within3Seconds(long offsetTicks, bool expected)
        {
            var at = new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            // Ticks count 100 ns, so 30,000,000 ticks is 3 s. An offset of 29,999,999 ticks still
            // matches; +3 s and −3 s exactly do not, so the tolerance holds in both directions.
            Assert.Equal(expected, new SourceMark { DwgWriteTicks = at.Ticks }.Matches(at.AddTicks(offsetTicks)));
        }

        [Fact]
        public void Mark_AddSubscriber_ReplacesSameDrawingIgnoringCase()
        {
            var m = new SourceMark(); var t = DateTime.UtcNow;
            m.AddSubscriber(P("A/Plan.dwg"), "bob", t);
            m.AddSubscriber(P("A/Other.dwg"), "bob", t);
            // This path differs from the first only in case, so it replaces that entry, leaving 2
            // entries, and the kept entry takes the newer spelling and user.
            m.AddSubscriber(P("A/PLAN.DWG"), "anna", t);
            Assert.Equal(2, m.Subscribers.Count);
            Assert.Equal("anna", m.Subscribers.Single(s => s.Drawing == P("A/PLAN.DWG")).User);
        }

        [Fact]
        public void Mark_LiveSubscribers_DropsVanishedDrawing()
        {
            var m = new SourceMark(); var t = DateTime.UtcNow;
            // Only live.dwg exists on disk; never.dwg is filtered out.
            File.WriteAllText(P("live.dwg"), "");
            m.AddSubscriber(P("live.dwg"), "bob", t);
            m.AddSubscriber(P("never.dwg"), "bob", t);
            // live is kept and enumerated twice below, before and after the file is deleted.
            var live = m.LiveSubscribers();
            Assert.Equal(new[] { P("live.dwg") }, live.Select(s => s.Drawing));
            File.Delete(P("live.dwg"));
            Assert.Empty(live); // checked again on each enumeration
        }

        /// <summary>
        /// Row one: s.dwg sits at src/s.dwg relative to the old drawing folder A, which applied to
        /// B gives B/src/s.dwg; B/s.dwg, beside the new drawing, comes next. Row three: the
        /// relative candidate is the old path itself, so it is dropped. Row four: both rules give
        /// B/s.dwg, which is listed once. A null old drawing leaves only the beside-candidate, and
        /// a null source gives none.
        /// </summary>
        [Theory]
        [InlineData("A/src/s.dwg", "A/d.dwg", "B/d.dwg", "B/src/s.dwg|B/s.dwg")]
        [InlineData("lib/s.dwg", "A/d.dwg", "B/C/d.dwg", "B/lib/s.dwg|B/C/s.dwg")] // ".." folded
        [InlineData("A/src/s.dwg", "A/d.dwg", "A/e.dwg", "A/s.dwg")]             // old path dropped
        [InlineData("A/s.dwg", "A/d.dwg", "B/d.dwg", "B/s.dwg")]                 // duplicate once
        [InlineData("A/s.dwg", "A/d.dwg", "A/e.dwg", "")]
        [InlineData("A/s.dwg", null, "B/d.dwg", "B/s.dwg")]
        [InlineData(null, "A/d.dwg", "B/d.dwg", "")]
        public void Candidates_RelativeFirstThenBesideNewDrawing(string oldSource, string oldDrawing, string newDrawing, string expected)
        {
            // Splitting with RemoveEmptyEntries turns "" into an empty expectation, and each part
            // is mapped through P.
            var want = expected.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(P);
            Assert.Equal(want, PathFinder.Candidates(P(oldSource), P(oldDrawing), P(newDrawing)));
        }

        /// <summary>
        /// Relative goes from the folder to the file with platform separators. A trailing separator
        /// on the folder changes nothing, A/B to C/s.dwg climbs twice, and a null folder gives
        /// null.
        /// </summary>
        [Theory]
        [InlineData("A", "A/src/s t.dwg", "src/s t.dwg")] // %20 undone
        [InlineData("A/", "A/s.dwg", "s.dwg")]
        [InlineData("A/B", "C/s.dwg", "../../C/s.dwg")]
        [InlineData(null, "A/s.dwg", null)]
        public void Relative_OnSameRoot(string fromDir, string file, string expected) =>
            Assert.Equal(expected?.Replace('/', Path.DirectorySeparatorChar), PathFinder.Relative(P(fromDir), P(file)));

        [Fact]
        public void Relative_NullAcrossRoots()
        {
            // Unix has one root (Mono folds "//srv/share" to "/srv/share"), so this runs on Windows only.
            if (Path.DirectorySeparatorChar != '\\') return;
            // Different drive letters, or UNC paths on different servers, share no root, so no
            // relative path exists.
            Assert.Null(PathFinder.Relative(@"C:\A", @"D:\B\s.dwg"));
            Assert.Null(PathFinder.Relative(@"\\srv1\share\A", @"\\srv2\share\s.dwg"));
        }

        /// <summary>
        /// Same compares normalized paths without regard to case, so a "." segment is folded away;
        /// null is never the same as a path.
        /// </summary>
        [Theory]
        [InlineData("A/x.dwg", "a/X.DWG", true)]
        [InlineData("A/./x.dwg", "A/x.dwg", true)]
        [InlineData("A/x.dwg", "A/y.dwg", false)]
        [InlineData(null, "A/x.dwg", false)]
        public void Same_IgnoresCase(string a, string b, bool expected) => Assert.Equal(expected, PathFinder.Same(P(a), P(b)));
    }
}
