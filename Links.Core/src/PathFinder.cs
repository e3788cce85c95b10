using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Links.Core
{
    /// Plans source relocation.
    public static class PathFinder
    {
        /// The old relative position first, then the file name next to the new
        /// drawing. The old path itself is left out.
        public static IEnumerable<string> Candidates(
            string oldSource, string oldDrawing, string newDrawing)
        {
            var list = new List<string>();
            // Returns an empty list when the old source or the new drawing is missing.
            if (string.IsNullOrEmpty(oldSource) || string.IsNullOrEmpty(newDrawing)) return list;

            string newDir = Path.GetDirectoryName(newDrawing);

            // same relative position if it was relative to the old drawing
            if (!string.IsNullOrEmpty(oldDrawing))
            {
                // Example: old drawing C:\A\d.dwg and source C:\A\src\s.dwg give "src\s.dwg". With
                // new drawing D:\B\d.dwg this becomes D:\B\src\s.dwg. GetFullPath folds any ".."
                // segments.
                var rel = Relative(Path.GetDirectoryName(oldDrawing), oldSource);
                if (rel != null) list.Add(Path.GetFullPath(Path.Combine(newDir, rel)));
            }

            // same file name next to the new drawing
            list.Add(Path.Combine(newDir, Path.GetFileName(oldSource)));

            // Only an exact text match with the old source, ignoring case, is dropped. Duplicates
            // are removed the same way.
            return list.Where(p => !string.Equals(p, oldSource, StringComparison.OrdinalIgnoreCase))
                       .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// The path of [file] seen from [fromDir], or null when a relative path
        /// cannot work (different drive, different file server).
        public static string Relative(string fromDir, string file)
        {
            if (string.IsNullOrEmpty(fromDir) || string.IsNullOrEmpty(file)) return null;

            // Without the trailing separator the Uri treats the last folder as a file, and the
            // relative path comes out one level off.
            var baseUri = new Uri(AppendSlash(Path.GetFullPath(fromDir)));
            var fileUri = new Uri(Path.GetFullPath(file));
            // A different scheme, drive or share means no relative path exists, for example C:\
            // against D:\.
            if (!string.Equals(baseUri.Scheme, fileUri.Scheme, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Root(baseUri), Root(fileUri), StringComparison.OrdinalIgnoreCase))
                return null;

            // MakeRelativeUri escapes characters such as spaces as %20 and uses '/'. Both are
            // undone here.
            return Uri.UnescapeDataString(baseUri.MakeRelativeUri(fileUri).ToString())
                      .Replace('/', Path.DirectorySeparatorChar);
        }

        static string Root(Uri u)
        {
            // For UNC paths the root is the host plus the share segment.
            return u.IsUnc ? u.Host + "\\" + u.Segments.ElementAtOrDefault(1) : Path.GetPathRoot(u.LocalPath);
        }

        static string AppendSlash(string p)
        {
            return p.EndsWith(Path.DirectorySeparatorChar.ToString()) ? p : p + Path.DirectorySeparatorChar;
        }

        public static bool Same(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // A trailing backslash is ignored, so "C:\A\" equals "C:\A". If GetFullPath throws,
            // the raw strings are compared.
            try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'),
                                       StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }
    }
}
