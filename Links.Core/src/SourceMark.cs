using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace Links.Core
{
    /// Side file "<drawing>.prilarel" next to a drawing that has handed its objects
    /// out: who last saved it and which object prints it holds. Hidden, written
    /// atomically.
    [XmlRoot("PrilaRelLinks")]
    public sealed class SourceMark
    {
        public const string Extension = ".prilarel";
        [XmlAttribute] public int Version { get; set; } = 1;
        [XmlAttribute] public string SavedBy { get; set; }
        [XmlAttribute] public string Machine { get; set; }
        [XmlAttribute] public DateTime SavedAtUtc { get; set; }
        [XmlAttribute] public long DwgWriteTicks { get; set; }
        [XmlArray("Objects"), XmlArrayItem("Object")] public List<ObjectPrint> Objects { get; set; } = new List<ObjectPrint>();

        /// Drawings holding objects of this file
        [XmlArray("Subscribers"), XmlArrayItem("Drawing")] public List<Subscriber> Subscribers { get; set; } = new List<Subscriber>();

        static readonly XmlSerializer Serializer = new XmlSerializer(typeof(SourceMark));

        public static string PathFor(string dwg) { return dwg + Extension; }

        /// True when the drawing's write time lies within 3 seconds of the recorded
        /// one; otherwise the mark is stale.
        public bool Matches(DateTime dwgWriteUtc)
        {
            // Three seconds is 30,000,000 ticks. A gap of exactly 3 s already counts as stale.
            return Math.Abs(dwgWriteUtc.Ticks - DwgWriteTicks) < TimeSpan.FromSeconds(3).Ticks;
        }

        /// Records a drawing that holds objects of this file, replacing an
        /// earlier entry for the same drawing.
        public void AddSubscriber(string drawing, string user, DateTime nowUtc)
        {
            // Paths are matched as text, ignoring case only. Two spellings of the same drawing
            // stay as separate entries.
            Subscribers.RemoveAll(s => string.Equals(s.Drawing, drawing, StringComparison.OrdinalIgnoreCase));
            Subscribers.Add(new Subscriber { Drawing = drawing, User = user, LinkedAtUtc = nowUtc });
        }

        public void RemoveSubscriber(string drawing)
        {
            Subscribers.RemoveAll(s => string.Equals(s.Drawing, drawing, StringComparison.OrdinalIgnoreCase));
        }

        /// Subscribers whose drawing still exists (a vanished drawing cannot matter).
        public IEnumerable<Subscriber> LiveSubscribers()
        {
            // This is evaluated lazily, so each enumeration checks the disk again.
            return Subscribers.Where(s => { try { return File.Exists(s.Drawing); } catch (Exception) { return false; } });
        }

        /// Null when the file does not exist or is unreadable, busy, foreign.
        public static SourceMark Read(string dwg)
        {
            string path = PathFor(dwg);
            if (!File.Exists(path)) return null;
            // Up to three tries for a busy file, with 150 ms after each failure: about 450 ms
            // before giving up.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    // These share flags let another process write, replace or delete the file
                    // while it is being read.
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                                   FileShare.Read | FileShare.Write | FileShare.Delete))
                    using (var xr = XmlReader.Create(fs, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                        return (SourceMark)Serializer.Deserialize(xr);
                }
                catch (IOException) { Thread.Sleep(150); }
                catch (UnauthorizedAccessException) { return null; }
                catch (InvalidOperationException) { return null; }
            }
            return null;
        }

        /// Atomic: write a temp file, then rename. Keeps it hidden.
        public bool TryWrite(string dwg, out string error)
        {
            error = null;
            string path = PathFor(dwg);
            // A random suffix keeps concurrent writers apart. CreateNew fails rather than
            // overwrite an existing temp file.
            string tmp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 6) + ".tmp";
            try
            {
                // UTF-8 without a byte-order mark.
                var ws = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
                using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write))
                using (var xw = XmlWriter.Create(fs, ws))
                    Serializer.Serialize(xw, this);

                if (File.Exists(path))
                {
                    // Attributes are cleared before the swap, and Hidden is set again afterwards.
                    File.SetAttributes(path, FileAttributes.Normal);
                    // The temp file sits in the same folder, so the swap stays on one volume. No
                    // backup is kept.
                    File.Replace(tmp, path, null, true);
                }
                else File.Move(tmp, path);

                // Failing to hide the file does not fail the write.
                try { File.SetAttributes(path, FileAttributes.Hidden); } catch (Exception) { }
                return true;
            }
            catch (Exception e)
            {
                error = e.Message;
                // Removes the temp file on failure. Cleanup errors are ignored so the original
                // error is reported.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { }
                return false;
            }
        }
    }

    /// A drawing that holds objects of a source file.
    public sealed class Subscriber
    {
        [XmlAttribute] public string Drawing { get; set; }
        [XmlAttribute] public string User { get; set; }
        [XmlAttribute] public DateTime LinkedAtUtc { get; set; }
    }
}
