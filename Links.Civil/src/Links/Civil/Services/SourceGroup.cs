using System;
using System.Collections.Generic;
using System.Linq;
using Links.Core;

namespace Links.Civil.Services
{
    /// <summary>Объекты-ссылки чертежа на один источник и сведения о его сохранении.</summary>
    internal sealed class SourceGroup
    {
        public string Path;
        public bool Exists;
        public string SavedBy;
        public DateTime? SavedAt;
        public string Error;

        /// <summary>
        /// SourceMissing and Unknown links do not count as needing an update.
        /// </summary>
        public bool NeedsUpdate => Links.Any(l => l.State == LinkState.Changed || l.State == LinkState.Removed);

        /// <summary>
        /// Priority is SourceMissing, then Changed, then Removed. A group with no links reports UpToDate.
        /// </summary>
        public LinkState Worst
        {
            get
            {
                if (!Exists)
                    return LinkState.SourceMissing;
                if (Links.Any(l => l.State == LinkState.Changed))
                    return LinkState.Changed;
                if (Links.Any(l => l.State == LinkState.Removed))
                    return LinkState.Removed;
                return Links.All(l => l.State == LinkState.UpToDate) ? LinkState.UpToDate : LinkState.Unknown;
            }
        }

        public List<LinkEntry> Links = new List<LinkEntry>();
    }
}
