/*
 * Plain data rows bound by the palette: one per source drawing with its state and object list, one
 * per linked object. The properties raise no change notifications, so the view only sees new
 * values when the instances or lists are replaced.
 */
using System.Collections.Generic;
using System.Windows.Threading;
using Links.Civil.Services;
using Links.Core;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Links.Civil.UI
{
    public sealed class SourceVM
    {
        /// <summary>
        /// Keeps the service-side group behind this row, so palette actions can reach it from the
        /// bound item.
        /// </summary>
        internal SourceGroup Group;
        public string FileName { get; set; }
        public string Folder { get; set; }
        public string FullPath { get; set; }
        public string StateText { get; set; }
        public string Tone { get; set; }
        public bool NeedsUpdate { get; set; }
        public bool Missing { get; set; }
        public List<ObjectVM> Objects { get; set; }
    }

    public sealed class ObjectVM
    {
        internal LinkEntry Entry;
        public string Glyph { get; set; }
        public string Text { get; set; }
        public string Hint { get; set; }
        public string StateText { get; set; }
        public string Tone { get; set; }
    }
}
