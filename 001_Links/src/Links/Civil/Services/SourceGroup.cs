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
        /// NotFound and Unknown links do not count as needing an update.
        /// </summary>
        public bool NeedsUpdate => Links.Any(l => l.State == LinkState.Changed || l.State == LinkState.Missing);

        /// <summary>
        /// Priority is NotFound, then Changed, then Missing. A group with no links reports Actual.
        /// </summary>
        public LinkState Worst
        {
            get
            {
                if (!Exists)
                    return LinkState.NotFound;
                if (Links.Any(l => l.State == LinkState.Changed))
                    return LinkState.Changed;
                if (Links.Any(l => l.State == LinkState.Missing))
                    return LinkState.Missing;
                return Links.All(l => l.State == LinkState.Actual) ? LinkState.Actual : LinkState.Unknown;
            }
        }

        public List<LinkEntry> Links = new List<LinkEntry>();
    }
}
