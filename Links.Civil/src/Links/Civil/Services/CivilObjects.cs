/*
 * Lists the drawing's Civil 3D surfaces, alignments and the alignments' profiles as CivilItem
 * records, each optionally with a print of its geometry values. Collect walks the surface ids,
 * then each alignment followed at once by its profiles, opening every object read-only in the
 * caller's transaction, which must stay open while Collect runs. Item fills the shared fields and
 * the reference data, and calls the print delegate only when prints is true. KindText turns a kind
 * into its Russian display label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Links.Core;
using Entity = Autodesk.Civil.DatabaseServices.Entity;
using Surface = Autodesk.Civil.DatabaseServices.Surface;

namespace Links.Civil.Services
{
    /// <summary>Поверхности, трассы и профили чертежа с их отпечатками.</summary>
    internal static class CivilObjects
    {
        /// <summary>
        /// Every surface, every alignment and each profile of an alignment (its Parent is the
        /// alignment's name). The print is made only when asked, from the object's geometry values,
        /// so a reference and its source print alike while their values agree.
        /// </summary>
        public static List<CivilItem> Collect(Database db, Transaction tr, bool prints)
        {
            var items = new List<CivilItem>();
            CivilDocument civil = CivilDocument.GetCivilDocument(db);
            foreach (ObjectId id in civil.GetSurfaceIds())
            {
                var s = (Surface)tr.GetObject(id, OpenMode.ForRead);
                // Item invokes this lambda before Collect moves on, so s still refers to this
                // surface when the print is taken.
                items.Add(Item(LinkKind.Surface, s, null, prints, () =>
                {
                    GeneralSurfaceProperties p = s.GetGeneralProperties();
                    return ObjectPrint.Make(p.NumberOfPoints, p.MinimumElevation, p.MaximumElevation);
                }));
            }
            foreach (ObjectId id in civil.GetAlignmentIds())
            {
                var a = (Alignment)tr.GetObject(id, OpenMode.ForRead);
                items.Add(Item(LinkKind.Alignment, a, null, prints, () => ObjectPrint.Make(a.Length, a.StartingStation, a.EndingStation)));
                foreach (ObjectId pid in a.GetProfileIds())
                {
                    var p = (Profile)tr.GetObject(pid, OpenMode.ForRead);
                    items.Add(Item(LinkKind.Profile, p, a.Name, prints, () => ObjectPrint.Make(p.StartingStation, p.EndingStation, p.ElevationMin, p.ElevationMax)));
                }
            }
            return items;
        }

        /// <summary>
        /// The print delegate runs here or not at all, so with prints false no geometry values are
        /// read.
        /// </summary>
        static CivilItem Item(LinkKind kind, Entity e, string parent, bool prints, Func<string> print)
        {
            // For a data-shortcut reference, Source is the source drawing's path from the
            // reference info, and SourceExists checks that path on disk, so a moved or deleted
            // source gives false; a non-reference gets null and false.
            string source = e.IsReferenceObject ? e.GetReferenceInfo().SourceDrawing : null;
            return new CivilItem
            {
                Kind = kind, Name = e.Name, Parent = parent, Description = e.Description, Id = e.ObjectId,
                Print = prints ? print() : null,
                IsReference = e.IsReferenceObject, Source = source, SourceExists = source != null && File.Exists(source)
            };
        }

        public static string KindText(LinkKind kind)
        {
            switch (kind)
            {
                case LinkKind.Surface: return "Поверхность";
                case LinkKind.Alignment: return "Трасса";
                // Any kind other than Surface and Alignment falls to this label, Profile included.
                default: return "Профиль";
            }
        }
    }
}
