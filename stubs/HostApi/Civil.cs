// Stand-in for the civil-engineering API of the host (Autodesk.Civil.*): surfaces, alignments with
// their profiles, data references to other drawings, and data shortcuts (publishing a drawing's
// objects into a shortcut project, creating and repairing references from it).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using HostStub;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using CivilEntity = Autodesk.Civil.DatabaseServices.Entity;
using Surface = Autodesk.Civil.DatabaseServices.Surface;

namespace Autodesk.Civil.ApplicationServices
{
    public sealed class CivilDocument
    {
        readonly Database _db;
        CivilDocument(Database db) { _db = db; }

        public static CivilDocument GetCivilDocument(Database db) { return new CivilDocument(db); }
        public Autodesk.Civil.Settings.SettingsRoot Settings { get { return new Autodesk.Civil.Settings.SettingsRoot(_db); } }
        public ObjectIdCollection GetSurfaceIds() { return Ids<Surface>(); }
        public ObjectIdCollection GetAlignmentIds() { return Ids<Alignment>(); }

        ObjectIdCollection Ids<T>() where T : DBObject { return Drawing.IdsOf(_db.Objects.OfType<T>()); }
    }
}

namespace Autodesk.Civil.Settings
{
    /// <summary>The drawing's civil settings: here only its shortcut-project association (empty: none).</summary>
    public sealed class SettingsRoot
    {
        readonly Database _db;
        internal SettingsRoot(Database db) { _db = db; }

        public string AssociateShortcutProjectId { get { return _db.ProjectId; } set { _db.ProjectId = value ?? ""; } }
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    /// <summary>A civil object; a data reference also names the drawing it comes from.</summary>
    public abstract class Entity : Autodesk.AutoCAD.DatabaseServices.Entity
    {
        /// <summary>The geometry values, as the drawing file holds them.</summary>
        internal Dictionary<string, string> Values = new Dictionary<string, string>();
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsReferenceObject { get { return ReferenceSourcePath != null; } }
        internal string ReferenceSourcePath;

        public DataShortcuts.DataShortcutKey GetReferenceInfo()
        {
            return IsReferenceObject ? new DataShortcuts.DataShortcutKey { SourceDrawing = ReferenceSourcePath } : null;
        }

        internal double Value(string name)
        {
            return Values.TryGetValue(name, out var v) ? double.Parse(v, CultureInfo.InvariantCulture) : double.NaN;
        }
    }

    public sealed class GeneralSurfaceProperties
    {
        public int NumberOfPoints { get; internal set; }
        public double MinimumElevation { get; internal set; }
        public double MaximumElevation { get; internal set; }
    }

    public sealed class Surface : Entity
    {
        /// <summary>
        /// Fills only the point count and the two elevations from the drawing's stored values, with
        /// NaN for a missing elevation. The host's general properties carry more, such as a mean
        /// elevation.
        /// </summary>
        public GeneralSurfaceProperties GetGeneralProperties()
        {
            return new GeneralSurfaceProperties
            {
                NumberOfPoints = (int)Value("points"), MinimumElevation = Value("minElevation"), MaximumElevation = Value("maxElevation")
            };
        }
    }

    public sealed class Alignment : Entity
    {
        internal readonly List<Profile> Profiles = new List<Profile>();
        public double Length { get { return Value("length"); } }
        public double StartingStation { get { return Value("startStation"); } }
        public double EndingStation { get { return Value("endStation"); } }
        public ObjectIdCollection GetProfileIds() { return Drawing.IdsOf(Profiles); }
    }

    public sealed class Profile : Entity
    {
        public double StartingStation { get { return Value("startStation"); } }
        public double EndingStation { get { return Value("endStation"); } }
        public double ElevationMin { get { return Value("minElevation"); } }
        public double ElevationMax { get { return Value("maxElevation"); } }
    }
}

namespace Autodesk.Civil.DataShortcuts
{
    public enum DataShortcutEntityType { Surface, Alignment, Profile }

    /// <summary>What a data reference points at: here only its source drawing.</summary>
    public sealed class DataShortcutKey
    {
        public string SourceDrawing { get; internal set; }
    }

    /// <summary>
    /// A shortcut project is a folder under the working folder with a _Shortcuts folder; the
    /// published records sit in _Shortcuts/Shortcuts.xml. A project's id is its folder's full path.
    /// </summary>
    public static class DataShortcuts
    {
        static string _working, _project;

        public static string GetWorkingFolder() { return _working; }
        public static void SetWorkingFolder(string folder) { _working = folder; }
        public static string GetCurrentProjectFolder() { return _project; }

        public static void SetCurrentProjectFolder(string folder)
        {
            if (!Directory.Exists(Path.Combine(folder, "_Shortcuts"))) throw new ArgumentException("Not a shortcut project: " + folder);
            _project = Path.GetFullPath(folder);
        }

        /// <summary>
        /// useTemplate is ignored, and only the _Shortcuts folder is made under the working folder.
        /// The host can lay out the new project from a template.
        /// </summary>
        public static void CreateProjectFolder(string projectName, bool useTemplate)
        {
            Directory.CreateDirectory(Path.Combine(_working, projectName, "_Shortcuts"));
        }

        public static string GetAssociateShortcutProjectIdFromDrawing(Database db) { return db.ProjectId; }

        /// <summary>Lists the active drawing's own surfaces, alignments and profiles.</summary>
        public static DataShortcutManager CreateDataShortcutManager(ref bool isValid)
        {
            var db = AcadApp.DocumentManager.MdiActiveDocument?.Database;
            isValid = db != null && File.Exists(db.Filename) && _project != null;
            if (!isValid) return null;
            var m = new DataShortcutManager { Source = db.Filename };
            var records = Records().ToList();
            foreach (var o in db.Objects.OfType<CivilEntity>().Where(o => !o.IsErased && !o.IsReferenceObject))
            {
                var item = new DataShortcutManager.ExportableItem { Name = o.Name, DSEntityType = Drawing.TypeOf(o) };
                if (o is Profile p) item.ParentItem = m.Items.First(i => i.DSEntityType == DataShortcutEntityType.Alignment && i.Name == Drawing.ParentName(p));
                item.Published = records.Any(r => Matches(r, item.DSEntityType, item.ParentItem?.Name, item.Name, m.Source));
                m.Items.Add(item);
            }
            return m;
        }

        /// <summary>Writes the selected items as records into the current project.</summary>
        public static bool SaveDataShortcutManager(ref DataShortcutManager manager)
        {
            // The result here is always true, and failures surface only as exceptions from loading
            // or saving the records file.
            string file = RecordsFile();
            var doc = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("Shortcuts"));
            foreach (var i in manager.Items.Where(i => i.Selected))
                doc.Root.Add(new XElement("Record", new XAttribute("type", i.DSEntityType), new XAttribute("name", i.Name),
                    new XAttribute("parent", i.ParentItem?.Name ?? ""), new XAttribute("source", manager.Source)));
            doc.Save(file);
            return true;
        }

        /// <summary>
        /// A reference in db to a published object of the source, with the source's current values;
        /// a profile brings its alignment when db has no reference to it yet. db becomes associated
        /// with the current project.
        /// </summary>
        public static ObjectIdCollection CreateReference(Database db, string sourceFile, string name, DataShortcutEntityType type)
        {
            var record = Records().FirstOrDefault(r => Matches(r, type, null, name, sourceFile))
                ?? throw new InvalidOperationException("No data shortcut for " + type + " " + name + " of " + sourceFile);
            string parent = (string)record.Attribute("parent");
            var src = Drawing.Load(sourceFile);
            var original = Drawing.Find(src, type, parent, name)
                ?? throw new InvalidOperationException(type + " " + name + " is not in " + sourceFile);
            var ids = new ObjectIdCollection();
            Alignment under = null;
            if (original is Profile)
            {
                under = (Alignment)Drawing.Find(db, DataShortcutEntityType.Alignment, null, parent, sourceFile);
                if (under == null)
                {
                    under = (Alignment)Drawing.Reference(db, Drawing.Find(src, DataShortcutEntityType.Alignment, null, parent), sourceFile, null);
                    ids.Add(under.ObjectId);
                }
            }
            ids.Add(Drawing.Reference(db, original, sourceFile, under).ObjectId);
            db.ProjectId = _project;
            return ids;
        }

        /// <summary>Re-points a reference whose source file is gone to newSource when that holds the object.</summary>
        public static bool RepairBrokenDRef(ObjectId id, string newSource)
        {
            if (!(id.Object is CivilEntity e) || !e.IsReferenceObject || File.Exists(e.ReferenceSourcePath) || !File.Exists(newSource)) return false;
            var found = Drawing.Find(Drawing.Load(newSource), Drawing.TypeOf(e), Drawing.ParentName(e), e.Name);
            if (found == null) return false;
            e.ReferenceSourcePath = newSource;
            e.Values = new Dictionary<string, string>(found.Values);
            return true;
        }

        static string RecordsFile()
        {
            if (_project == null) throw new InvalidOperationException("No current shortcut project");
            return Path.Combine(_project, "_Shortcuts", "Shortcuts.xml");
        }

        static IEnumerable<XElement> Records()
        {
            string file = RecordsFile();
            return File.Exists(file) ? XDocument.Load(file).Root.Elements("Record") : Enumerable.Empty<XElement>();
        }

        static bool Matches(XElement r, DataShortcutEntityType type, string parent, string name, string source)
        {
            return (string)r.Attribute("type") == type.ToString() && (string)r.Attribute("name") == name
                && (parent == null || (string)r.Attribute("parent") == parent)
                && Drawing.SamePath((string)r.Attribute("source"), source);
        }

        public sealed class DataShortcutManager
        {
            internal readonly List<ExportableItem> Items = new List<ExportableItem>();
            internal string Source;

            public int GetExportableItemsCount() { return Items.Count; }
            public ExportableItem GetExportableItemAt(int index) { return Items[index]; }
            public bool IsItemAtIndexAlreadyPublished(int index) { return Items[index].Published; }
            public void SetSelectItemAtIndex(int index, bool select) { Items[index].Selected = select; }

            public sealed class ExportableItem
            {
                internal bool Published, Selected;
                public string Name { get; internal set; }
                public DataShortcutEntityType DSEntityType { get; internal set; }
                public ExportableItem ParentItem { get; internal set; }
            }
        }
    }
}
