/*
 * Pairs one page of access events with the overall match count, both set once through the internal
 * constructor.
 */
using System.Collections.Generic;

namespace WebBlocker.Persistence
{
    public sealed class AccessEventPage
    {
        internal AccessEventPage(IList<ProxyAccessEvent> events, long totalCount)
        {
            Events = events;
            TotalCount = totalCount;
        }

        public IList<ProxyAccessEvent> Events { get; private set; }
        /// <summary>
        /// Counts every matching event rather than this page's events, so it can exceed
        /// Events.Count.
        /// </summary>
        public long TotalCount { get; private set; }
    }
}
