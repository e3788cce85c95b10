/*
 * Pairs a linked Civil object with its state against the source drawing; MainViewModel reads both
 * to build its rows.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Links.Core;

namespace Links.Civil.Services
{
    /// <summary>Подключённый объект и его состояние относительно исходника.</summary>
    internal sealed class LinkEntry
    {
        public CivilItem Item;
        public LinkState State;
    }
}
