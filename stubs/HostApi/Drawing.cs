// Stand-in for the host's drawing files: here a ".dwg" is a small XML text file.
//   <Drawing project="shortcut project id">
//     <Surface name="EG" description="…" points="…" minElevation="…" maxElevation="…"/>
//     <Alignment name="A1" length="…" startStation="…" endStation="…">
//       <Profile name="A1-EG" startStation="…" endStation="…" minElevation="…" maxElevation="…"/>
//     </Alignment>
//   </Drawing>
// A data reference carries source="path of its source drawing" (relative to the drawing's folder or
// full) and a copy of the source object's values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DataShortcuts;
using CivilEntity = Autodesk.Civil.DatabaseServices.Entity;
using Surface = Autodesk.Civil.DatabaseServices.Surface;

namespace HostStub
{
    internal static class Drawing
    {
        public static void Read(Database db, string path)
        {
            var root = XDocument.Load(path).Root;
            if (root.Name != "Drawing") throw new InvalidDataException("Not a drawing: " + path);
            db.ProjectId = (string)root.Attribute("project") ?? "";
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            foreach (var e in root.Elements())
            {
                var o = Read(db, e, dir);
                if (o is Alignment a)
                    foreach (var p in e.Elements("Profile")) a.Profiles.Add((Profile)Read(db, p, dir));
            }
        }

        static CivilEntity Read(Database db, XElement e, string dir)
        {
            // Only Surface, Alignment and Profile elements can be read, and any other element name
            // throws InvalidDataException. A stub drawing therefore holds just these three kinds
            // of Civil object, unlike a real DWG, which can hold any kind of entity.
            CivilEntity o = e.Name == "Surface" ? new Surface() : e.Name == "Alignment" ? new Alignment()
                : e.Name == "Profile" ? (CivilEntity)new Profile() : throw new InvalidDataException("Unknown object " + e.Name);
            foreach (var a in e.Attributes())
            {
                if (a.Name == "name") o.Name = a.Value;
                else if (a.Name == "description") o.Description = a.Value;
                else if (a.Name == "source") o.ReferenceSourcePath = Path.GetFullPath(Path.Combine(dir, a.Value));
                else o.Values[a.Name.LocalName] = a.Value;
            }
            return db.Add(o);
        }

        public static void Write(Database db, string path)
        {
            var root = new XElement("Drawing", new XAttribute("project", db.ProjectId ?? ""));
            foreach (var o in Live(db).Where(o => !(o is Profile)))
            {
                var x = Element(o);
                if (o is Alignment a) foreach (var p in a.Profiles.Where(p => !p.IsErased)) x.Add(Element(p));
                root.Add(x);
            }
            new XDocument(root).Save(path);
        }

        static XElement Element(CivilEntity o)
        {
            return new XElement(o.GetType().Name, new XAttribute("name", o.Name),
                o.Description == null ? null : new XAttribute("description", o.Description),
                o.ReferenceSourcePath == null ? null : new XAttribute("source", o.ReferenceSourcePath),
                o.Values.Select(v => new XAttribute(v.Key, v.Value)));
        }

        public static Database Load(string path)
        {
            var db = new Database(false, true);
            db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, null);
            return db;
        }

        public static IEnumerable<CivilEntity> Live(Database db) { return db.Objects.OfType<CivilEntity>().Where(o => !o.IsErased); }

        public static ObjectIdCollection IdsOf(IEnumerable<DBObject> objects)
        {
            var ids = new ObjectIdCollection();
            foreach (var o in objects.Where(o => !o.IsErased)) ids.Add(o.ObjectId);
            return ids;
        }

        public static DataShortcutEntityType TypeOf(CivilEntity o) { return (DataShortcutEntityType)Enum.Parse(typeof(DataShortcutEntityType), o.GetType().Name); }

        public static string ParentName(CivilEntity o)
        {
            return o is Profile p ? o.Database.Objects.OfType<Alignment>().First(a => a.Profiles.Contains(p)).Name : null;
        }

        /// <summary>The drawing's own object (source null) or its reference to source, by kind, parent (empty: none) and name.</summary>
        public static CivilEntity Find(Database db, DataShortcutEntityType type, string parent, string name, string source = null)
        {
            return Live(db).FirstOrDefault(o => TypeOf(o) == type && o.Name == name && (string.IsNullOrEmpty(parent) || ParentName(o) == parent)
                && (source == null ? !o.IsReferenceObject : o.IsReferenceObject && SamePath(o.ReferenceSourcePath, source)));
        }

        public static CivilEntity Reference(Database db, CivilEntity original, string source, Alignment under)
        {
            var r = (CivilEntity)Activator.CreateInstance(original.GetType());
            r.Name = original.Name;
            r.Description = original.Description;
            r.Values = new Dictionary<string, string>(original.Values);
            r.ReferenceSourcePath = Path.GetFullPath(source);
            db.Add(r);
            under?.Profiles.Add((Profile)r);
            return r;
        }

        /// <summary>Copies each reference's current values from its source file; returns how many were updated.</summary>
        public static int Synchronize(Database db)
        {
            int n = 0;
            var sources = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in Live(db).Where(o => o.IsReferenceObject && File.Exists(o.ReferenceSourcePath)).ToList())
            {
                if (!sources.TryGetValue(r.ReferenceSourcePath, out var src)) sources[r.ReferenceSourcePath] = src = Load(r.ReferenceSourcePath);
                var found = Find(src, TypeOf(r), ParentName(r), r.Name);
                if (found == null || found.Values.Count == r.Values.Count && !found.Values.Except(r.Values).Any()) continue;
                r.Values = new Dictionary<string, string>(found.Values);
                n++;
            }
            return n;
        }

        public static bool SamePath(string a, string b)
        {
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }
    }
}
