/*
 * Describes handled CAD objects by a normalized key and a text print of their rounded geometry,
 * and classifies imported link objects against current source objects by comparing those prints.
 * The key joins kind, name and, for profiles only, parent, trimmed and upper-cased, so matching
 * ignores case and surrounding spaces. Make builds prints that compare exactly as text, and
 * Compare labels every link key as Removed, UpToDate or Changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace Links.Core
{
    /// A geometry-level description of one handled CAD object.
    public sealed class ObjectPrint
    {
        [XmlAttribute] public LinkKind Kind { get; set; }
        [XmlAttribute] public string Name { get; set; }
        /// Alignment a profile belongs to; part of the key of profiles.
        [XmlAttribute] public string Parent { get; set; }
        [XmlAttribute] public string Print { get; set; }

        [XmlIgnore] public string Key { get { return MakeKey(Kind, Parent, Name); } }

        public static string MakeKey(LinkKind kind, string parent, string name)
        {
            // For example, MakeKey(Profile, " a1 ", "p") gives "Profile|A1|P", while a Surface
            // drops the parent and gives "Surface|EG".
            return kind + "|" + (kind == LinkKind.Profile ? (parent ?? "").Trim().ToUpperInvariant() + "|" : "")
                 + (name ?? "").Trim().ToUpperInvariant();
        }

        /// Joins rounded numeric parts with ';'. Numbers go through the invariant
        /// culture so a German decimal comma cannot change the text.
        public static string Make(params object[] parts)
        {
            return string.Join(";", parts.Select(p =>
            {
                // NaN and infinity become "-"; 1.23456 gives "1.235" and 2.0 gives "2".
                if (p is double d) return double.IsNaN(d) || double.IsInfinity(d) ? "-" : Math.Round(d, 3).ToString("0.###", CultureInfo.InvariantCulture);
                if (p is float f) return Math.Round(f, 3).ToString("0.###", CultureInfo.InvariantCulture);
                return (p is IFormattable fm ? fm.ToString(null, CultureInfo.InvariantCulture) : p?.ToString()) ?? "";
            }));
        }

        public override string ToString()
        {
            return string.Format("{0} {1}{2}: {3}", Kind, Parent != null ? Parent + " / " : "", Name, Print);
        }
    }

    public static class PrintCompare
    {
        /// Classifies source objects against an imported LINKS list.
        public static Dictionary<string, LinkState> Compare(IEnumerable<ObjectPrint> source,
                                                            IEnumerable<ObjectPrint> links)
        {
            var src = new Dictionary<string, ObjectPrint>();
            // A later source object with the same key overwrites an earlier one.
            foreach (var p in source) src[p.Key] = p;
            var result = new Dictionary<string, LinkState>();
            foreach (var l in links)
            {
                // Link keys absent from the source become Removed; source objects without a link
                // get no entry at all.
                if (!src.TryGetValue(l.Key, out ObjectPrint s)) { result[l.Key] = LinkState.Removed; continue; }
                result[l.Key] = string.Equals(s.Print, l.Print, StringComparison.Ordinal)
                              ? LinkState.UpToDate : LinkState.Changed;
            }
            return result;
        }
    }
}
