/*
 * Holds one drawing object found by CivilObjects: its kind, name, parent, print, description and
 * id, plus its source file and whether it is a reference. ToPrint and Key give PrintCompare what
 * it needs to match objects by kind, parent and name.
 */
using Links.Core;
using Autodesk.AutoCAD.DatabaseServices;

namespace Links.Civil.Services
{
    internal sealed class CivilItem
    {
        public LinkKind Kind;
        public string Name;
        public string Parent;
        public string Print;        // отпечаток объекта для сравнения с источником
        public string Description;
        public ObjectId Id;
        public ObjectPrint ToPrint() => new ObjectPrint { Kind = Kind, Name = Name, Parent = Parent, Print = Print };

        public string Key => ObjectPrint.MakeKey(Kind, Parent, Name);

        public bool IsReference;
        public string Source;
        public bool SourceExists;
    }
}
